/*
 * Carries requests and answers between local processes over loopback TCP. IPCProcessInfo finds a
 * free port and IPCServer listens on it, handing each accepted connection to the thread pool.
 * There one length-prefixed request is read, the IPCResponseHandler subscriber reads its values
 * through IPCBufferReader and writes values into a StreamBuffer, and that buffer goes back
 * length-prefixed. All integers, the framing included, are big-endian.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using log4net;

namespace AlmeZo.CALLEDOR.Utilities.IPC
{
    /// <summary>Requests and answers between the product's processes.</summary>
    public enum SystemInternalMessage : short
    {
        IPC_STOP = 1,
        IPC_STOP_RESPONSE = 2,
        IPC_PING = 3,
        IPC_PING_RESP = 4,
    }

    /// <summary>
    /// The response is passed by ref, so a handler may put a new buffer in its place; Serve sends
    /// whichever buffer it holds afterwards.
    /// </summary>
    public delegate void IPCResponseHandler(IPCBufferReader request, ref StreamBuffer response);

    /// <summary>Reads the values of a request, in network byte order.</summary>
    public class IPCBufferReader
    {
        private readonly byte[] m_buffer;
        private int m_position;

        public IPCBufferReader(byte[] buffer)
        {
            m_buffer = buffer;
        }

        public short PopInt16()
        {
            // Reading past the end of the request throws EndOfStreamException, which Serve logs.
            if (m_position + 2 > m_buffer.Length) throw new EndOfStreamException("The IPC request has no more values.");
            // Most significant byte first: bytes 0x01 0x02 give 258, and 0xFF 0xFE give -2 after
            // the cast to short.
            short value = (short)((m_buffer[m_position] << 8) | m_buffer[m_position + 1]);
            m_position += 2;
            return value;
        }
    }

    /// <summary>Collects the values of an answer, in network byte order.</summary>
    public class StreamBuffer
    {
        private readonly List<byte> m_bytes = new List<byte>();

        /// <summary>
        /// Casting through ushort stops a negative value from sign-extending to 64 bits; -2 is
        /// written as 0xFF 0xFE.
        /// </summary>
        public void AddInt16(short v) { Add((ulong)(ushort)v, 2); }
        public void AddUInt16(ushort v) { Add(v, 2); }
        public void AddUInt32(uint v) { Add(v, 4); }

        public byte[] ToArray() { return m_bytes.ToArray(); }

        private void Add(ulong value, int size)
        {
            // Appends from the highest byte down: AddUInt32(0x01020304) adds 01 02 03 04.
            for (int i = size - 1; i >= 0; i--) m_bytes.Add((byte)(value >> (8 * i)));
        }
    }

    /// <summary>The listen port of a process: the first free loopback port from a start port.</summary>
    public class IPCProcessInfo
    {
        private int m_port;

        public bool CreatebyFindingValidPort(string processId, int startPort)
        {
            // Tries at most 1000 ports from startPort and never goes past 65535; returns false
            // when none can be bound.
            for (int port = startPort; port < startPort + 1000 && port <= IPEndPoint.MaxPort; port++)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, port);
                try
                {
                    probe.Start();
                    m_port = port;
                    return true;
                }
                catch (SocketException)
                {
                    continue;
                }
                finally
                {
                    // The probe always stops, so a port that bound is free again for the IPCServer
                    // that will listen on it.
                    probe.Stop();
                }
            }
            return false;
        }

        public bool GetListenPort(ref int port)
        {
            port = m_port;
            // port is written even when it returns false; m_port stays 0 until a search has
            // succeeded.
            return m_port > 0;
        }
    }

    /// <summary>
    /// Serves IPC requests on a loopback TCP port. A message, both ways, is a 4-byte big-endian length and
    /// that many bytes; each request is answered through IPCResponseHandler.
    /// </summary>
    public class IPCServer
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(IPCServer));
        private readonly TcpListener m_listener;

        public event IPCResponseHandler IPCResponseHandler;

        public IPCServer(int listenPort)
        {
            m_listener = new TcpListener(IPAddress.Loopback, listenPort);
            m_listener.Start();
            // The accept loop runs on a background thread, so it does not keep the process alive.
            new Thread(Accept) { IsBackground = true, Name = "IPCServer" }.Start();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = m_listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // The loop ends only when AcceptTcpClient throws, for example after the
                    // listener stops.
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte[] length = ReadExactly(stream, 4);
                    // The 4-byte length is read big-endian: 00 00 01 00 asks for 256 bytes. A zero
                    // length gives an empty request.
                    byte[] request = ReadExactly(stream, (length[0] << 24) | (length[1] << 16) | (length[2] << 8) | length[3]);
                    StreamBuffer response = new StreamBuffer();
                    // Copying the event to a local avoids a race with unsubscribing. With no
                    // subscriber the answer is empty, sent as four zero bytes.
                    IPCResponseHandler handler = IPCResponseHandler;
                    if (handler != null) handler(new IPCBufferReader(request), ref response);
                    byte[] answer = response.ToArray();
                    stream.Write(new[] { (byte)(answer.Length >> 24), (byte)(answer.Length >> 16), (byte)(answer.Length >> 8), (byte)answer.Length }, 0, 4);
                    stream.Write(answer, 0, answer.Length);
                }
                catch (Exception e)
                {
                    // Any failure, such as a peer closing early or a handler throwing, is only
                    // logged; the using blocks still close the connection.
                    m_log.Warn("Unable to serve an IPC request", e);
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                // Read returns 0 only when the peer has closed; without this check the loop would
                // never end.
                if (n == 0) throw new EndOfStreamException("The IPC connection closed.");
                read += n;
            }
            return buffer;
        }
    }
}
