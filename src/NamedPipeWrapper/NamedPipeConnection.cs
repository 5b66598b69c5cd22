using NamedPipeWrapper.Threading;
using Newtonsoft.Json;
using System;
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;

namespace NamedPipeWrapper
{
    /// <summary>
    /// One client connected to the server. Each message travels as a 4-byte big-endian length,
    /// then that many bytes of UTF-8 JSON.
    /// </summary>
    public class NamedPipeConnection<TRead, TWrite>
        where TRead : class
        where TWrite : class
    {
        public readonly string Name;

        public bool IsConnected
        {
            get { return _stream.IsConnected; }
        }

        /// <summary>
        /// Raised when reading the client's messages fails.
        /// </summary>
        public event ConnectionExceptionEventHandler<TRead, TWrite> Error;

        internal event ConnectionMessageEventHandler<TRead, TWrite> ReceiveMessage;

        private readonly PipeStream _stream;

        internal NamedPipeConnection(string name, PipeStream stream)
        {
            Name = name;
            _stream = stream;
        }

        /// <summary>
        /// Starts reading the client's messages on a background thread.
        /// </summary>
        internal void Open()
        {
            Worker worker = new Worker();
            worker.Succeeded += () => _stream.Dispose();
            worker.Error += e =>
            {
                _stream.Dispose();
                Error?.Invoke(this, e);
            };
            worker.DoWork(ReadMessages);
        }

        public void PushMessage(TWrite message)
        {
            byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            byte[] frame = new byte[4 + data.Length];
            BinaryPrimitives.WriteInt32BigEndian(frame, data.Length);
            data.CopyTo(frame, 4);
            lock (_stream)
            {
                _stream.Write(frame, 0, frame.Length);
                _stream.Flush();
            }
        }

        private void ReadMessages()
        {
            byte[] header = new byte[4];
            // A client that closes its end between two messages ends the loop.
            while (_stream.ReadAtLeast(header, 4, false) == 4)
            {
                byte[] data = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
                _stream.ReadExactly(data);
                TRead message = JsonConvert.DeserializeObject<TRead>(Encoding.UTF8.GetString(data));
                ReceiveMessage?.Invoke(this, message);
            }
        }
    }
}
