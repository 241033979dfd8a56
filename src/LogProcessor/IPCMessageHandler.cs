/*
 * Listens on a local IPC port for control messages from other processes and answers stop and ping
 * requests. The constructor picks a port through IPCProcessInfo, records it in a text file, and
 * then starts an IPCServer whose callback is OnIPCMessage. A stop request signals the shared exit
 * event that the constructor reset, which is how the owner of that event learns it should shut
 * down.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using AlmeZo.CALLEDOR.Utilities.IPC;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    public class IPCMessageHandler
    {
        const string LOG_PROCESSOR_PORT_FILE = "LogProcessorPort.txt";

        IPCServer m_ipcServer;
        ManualResetEvent m_exitEvent;

        #region public interface
        /// <summary>
        /// If no port can be found, no server is created and the exit event is left in whatever
        /// state the caller passed in.
        /// </summary>
        public IPCMessageHandler(ManualResetEvent exitEvent)
        {
            int listenPort = 0;
            m_exitEvent = exitEvent;
            if (GetListenPort(out listenPort) == true)
            {
                m_ipcServer = new IPCServer(listenPort);
                m_ipcServer.IPCResponseHandler += new IPCResponseHandler(OnIPCMessage);
                exitEvent.Reset();
            }
        }
        #endregion

        #region protected method
        /// <summary>
        /// The first Int16 of the request selects the action, and codes other than stop and ping
        /// add nothing to the response. A ping reply holds the reply code, this process's id and a
        /// status that is always 0.
        /// </summary>
        protected void OnIPCMessage(IPCBufferReader request, ref StreamBuffer response)
        {
            SystemInternalMessage r = (SystemInternalMessage)request.PopInt16();
            switch (r)
            {
                case SystemInternalMessage.IPC_STOP:
                    m_exitEvent.Set();
                    response.AddInt16((short)SystemInternalMessage.IPC_STOP_RESPONSE);
                    break;
                case SystemInternalMessage.IPC_PING:
                    UInt32 status = 0;
                    UInt32 pid = 0;
                    pid = (uint)Process.GetCurrentProcess().Id;
                    response.AddUInt16((UInt16)SystemInternalMessage.IPC_PING_RESP);
                    response.AddUInt32(pid);
                    response.AddUInt32(status);
                    break;
            }
        }
        #endregion

        #region private method
        /// <summary>
        /// Returns true only when finding a port and reading it back both succeed; otherwise port
        /// stays 0.
        /// </summary>
        private bool GetListenPort(out int port)
        {
            bool bRet = false;
            bool bResult = false;
            port = 0;
            IPCProcessInfo oProInfo = new IPCProcessInfo();
            bResult = oProInfo.CreatebyFindingValidPort("ID_LOG_PROCESSOR_NET", 21001);
            if (bResult == true)
            {
                if (oProInfo.GetListenPort(ref port) == true)
                {
                    savePortToFile(port);
                    bRet = true;
                }
            }
            return bRet;
        }

        private void savePortToFile(int port)
        {
            // The relative path resolves against the current working directory, and passing false
            // overwrites any previously saved port number.
            TextWriter tw = new StreamWriter(LOG_PROCESSOR_PORT_FILE,false);
            tw.WriteLine(port);
            tw.Close();
        }
        #endregion
    }
}
