using NamedPipeWrapper.Threading;
using System.IO.Pipes;

namespace NamedPipeWrapper
{
    /// <summary>
    /// A server that reads and writes messages of the same type.
    /// </summary>
    public class NamedPipeServer<TReadWrite> : NamedPipeServer<TReadWrite, TReadWrite>
        where TReadWrite : class
    {
        public NamedPipeServer(string pipeName) : base(pipeName)
        {
        }
    }

    /// <summary>
    /// Takes any number of clients on one pipe name, each as a connection of its own.
    /// </summary>
    public class NamedPipeServer<TRead, TWrite>
        where TRead : class
        where TWrite : class
    {
        public event ConnectionEventHandler<TRead, TWrite> ClientConnected;
        public event ConnectionMessageEventHandler<TRead, TWrite> ClientMessage;

        /// <summary>
        /// Raised when listening for clients fails; the server then takes no more clients.
        /// </summary>
        public event PipeExceptionEventHandler Error;

        private readonly string _pipeName;
        private int _nextConnectionId;

        public NamedPipeServer(string pipeName)
        {
            _pipeName = pipeName;
        }

        public void Start()
        {
            Worker worker = new Worker();
            worker.Error += e => Error?.Invoke(e);
            worker.DoWork(Listen);
        }

        private void Listen()
        {
            while (true)
            {
                NamedPipeServerStream stream = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                stream.WaitForConnection();

                var connection = new NamedPipeConnection<TRead, TWrite>($"Client {++_nextConnectionId}", stream);
                connection.ReceiveMessage += (c, message) => ClientMessage?.Invoke(c, message);
                ClientConnected?.Invoke(connection);
                connection.Open();
            }
        }
    }
}
