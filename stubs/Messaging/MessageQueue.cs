// Stand-in for System.Messaging (MSMQ cannot be had here; Mono's own never raises ReceiveCompleted
// and lacks GetAllMessages). Queues are folders shared between processes: ".\private$\Name" is
// the folder "name" under $CALLEDOR_MSMQ_ROOT (default: MSMQ beside the program). A message is one
// file (label and body), written under a temporary name and renamed into place; Receive claims
// the oldest by moving it away. See README "Stand-ins".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace System.Messaging
{
    public class Message : IDisposable
    {
        public Message()
        {
            BodyStream = new MemoryStream();
            Label = string.Empty;
        }

        public string Label { get; set; }
        public Stream BodyStream { get; set; }
        public DateTime ArrivedTime { get; internal set; }

        public void Dispose()
        {
            BodyStream.Dispose();
        }

        internal byte[] Serialize()
        {
            byte[] label = Encoding.UTF8.GetBytes(Label ?? string.Empty);
            MemoryStream file = new MemoryStream();
            file.Write(BitConverter.GetBytes(label.Length), 0, 4);
            file.Write(label, 0, label.Length);
            long position = BodyStream.CanSeek ? BodyStream.Position : 0;
            if (BodyStream.CanSeek) BodyStream.Position = 0;
            BodyStream.CopyTo(file);
            if (BodyStream.CanSeek) BodyStream.Position = position;
            return file.ToArray();
        }

        internal static Message Deserialize(byte[] file, DateTime arrivedTime)
        {
            int labelLength = BitConverter.ToInt32(file, 0);
            return new Message
            {
                Label = Encoding.UTF8.GetString(file, 4, labelLength),
                BodyStream = new MemoryStream(file, 4 + labelLength, file.Length - 4 - labelLength, false),
                ArrivedTime = arrivedTime,
            };
        }
    }

    public enum MessageQueueErrorCode
    {
        IOTimeout = -1072824293,
        QueueNotFound = -1072824317,
    }

    public class MessageQueueException : Exception
    {
        internal MessageQueueException(MessageQueueErrorCode code, string message) : base(message)
        {
            MessageQueueErrorCode = code;
        }

        public MessageQueueErrorCode MessageQueueErrorCode { get; private set; }
    }

    public class ReceiveCompletedEventArgs : EventArgs
    {
        internal ReceiveCompletedEventArgs(IAsyncResult asyncResult)
        {
            AsyncResult = asyncResult;
        }

        public IAsyncResult AsyncResult { get; private set; }
    }

    public delegate void ReceiveCompletedEventHandler(object sender, ReceiveCompletedEventArgs e);

    public class MessageQueue : IDisposable
    {
        private const string Suffix = ".msg";
        private static long s_sequence;
        private readonly string m_folder;

        public MessageQueue(string path)
        {
            Path = path;
            m_folder = FolderOf(path);
        }

        public string Path { get; private set; }

        public event ReceiveCompletedEventHandler ReceiveCompleted;

        public static bool Exists(string path)
        {
            return Directory.Exists(FolderOf(path));
        }

        public static MessageQueue Create(string path)
        {
            Directory.CreateDirectory(FolderOf(path));
            return new MessageQueue(path);
        }

        public void Send(Message message)
        {
            if (!Directory.Exists(m_folder)) throw new MessageQueueException(MessageQueueErrorCode.QueueNotFound, "Queue not found: " + Path);
            // The name sorts by send time: ticks, then a per-process sequence and the process id.
            string name = string.Format("{0:D19}-{1:D10}-{2}", DateTime.UtcNow.Ticks, Interlocked.Increment(ref s_sequence),
                System.Diagnostics.Process.GetCurrentProcess().Id);
            string temporary = System.IO.Path.Combine(m_folder, name + ".tmp");
            File.WriteAllBytes(temporary, message.Serialize());
            File.Move(temporary, System.IO.Path.Combine(m_folder, name + Suffix));
        }

        /// <summary>The messages in the queue, oldest first, without removing them.</summary>
        public Message[] GetAllMessages()
        {
            List<Message> messages = new List<Message>();
            foreach (string file in Pending())
            {
                try
                {
                    messages.Add(Message.Deserialize(File.ReadAllBytes(file), File.GetLastWriteTime(file)));
                }
                catch (IOException)
                {
                    // received meanwhile
                }
            }
            return messages.ToArray();
        }

        /// <summary>Removes and returns the oldest message, waiting up to timeout for one.</summary>
        public Message Receive(TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                Message message = TryReceive();
                if (message != null) return message;
                if (DateTime.UtcNow >= deadline) throw new MessageQueueException(MessageQueueErrorCode.IOTimeout, "Timeout for the requested operation has expired.");
                Thread.Sleep(TimeSpan.FromMilliseconds(Math.Min(50, Math.Max(1, (deadline - DateTime.UtcNow).TotalMilliseconds))));
            }
        }

        /// <summary>Waits on a background thread for the next message, then raises ReceiveCompleted.</summary>
        public IAsyncResult BeginReceive()
        {
            TaskCompletionSource<Message> received = new TaskCompletionSource<Message>();
            Thread waiter = new Thread(() =>
            {
                Message message;
                while ((message = TryReceive()) == null) Thread.Sleep(50);
                received.SetResult(message);
                ReceiveCompletedEventHandler handler = ReceiveCompleted;
                if (handler != null) handler(this, new ReceiveCompletedEventArgs(received.Task));
            });
            waiter.IsBackground = true;
            waiter.Start();
            return received.Task;
        }

        public Message EndReceive(IAsyncResult asyncResult)
        {
            return ((Task<Message>)asyncResult).Result;
        }

        /// <summary>
        /// Does nothing in this stub; in System.Messaging, Dispose closes the queue and releases
        /// its handles.
        /// </summary>
        public void Dispose() { }

        private IEnumerable<string> Pending()
        {
            if (!Directory.Exists(m_folder)) throw new MessageQueueException(MessageQueueErrorCode.QueueNotFound, "Queue not found: " + Path);
            return Directory.GetFiles(m_folder, "*" + Suffix).OrderBy(f => f, StringComparer.Ordinal);
        }

        private Message TryReceive()
        {
            foreach (string file in Pending())
            {
                string claimed = file + "." + Guid.NewGuid().ToString("N");
                try
                {
                    File.Move(file, claimed);
                }
                catch (IOException)
                {
                    continue; // another receiver claimed it first
                }
                DateTime arrived = File.GetLastWriteTime(claimed);
                byte[] content = File.ReadAllBytes(claimed);
                File.Delete(claimed);
                return Message.Deserialize(content, arrived);
            }
            return null;
        }

        private static string FolderOf(string path)
        {
            string root = Environment.GetEnvironmentVariable("CALLEDOR_MSMQ_ROOT");
            if (string.IsNullOrEmpty(root)) root = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MSMQ");
            // Only the last path segment becomes the folder name, so the machine part and private$
            // are ignored here; System.Messaging addresses the queue on the named machine and
            // tells private queues from public ones.
            string name = path.Replace('/', '\\').Split('\\').Last().ToLowerInvariant();
            return System.IO.Path.Combine(root, name);
        }
    }
}
