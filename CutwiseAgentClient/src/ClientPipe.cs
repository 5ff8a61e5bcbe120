/*
 * The client end of the service's message-mode named pipe. Connect keeps trying in the background
 * until the service answers, then raises GotConnectionEvent and reads: each whole message raises
 * ReadDataEvent, and the end of the connection raises PipeClosedEvent unless Close ended it.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace CutwiseAgentClient
{
    /// <summary>
    /// Carries one complete pipe message: m_pData holds the bytes of every read that made it up,
    /// joined in order, and m_nDataLen is always its length.
    /// </summary>
    public class PipeEventArgs : EventArgs
    {
        public byte[] m_pData;
        public int m_nDataLen;
    }

    public class ClientPipe
    {
        private readonly NamedPipeClientStream _pipe;
        private bool _closed;

        public event EventHandler GotConnectionEvent;
        public event EventHandler<PipeEventArgs> ReadDataEvent;
        public event EventHandler PipeClosedEvent;

        public ClientPipe(string serverName, string pipeName)
        {
            // The stream is created once per ClientPipe; PipeOptions.Asynchronous lets
            // ConnectAsync and ReadAsync wait without holding a thread.
            _pipe = new NamedPipeClientStream(serverName, pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        }

        public void Connect()
        {
            Task.Run(async () =>
            {
                try
                {
                    await _pipe.ConnectAsync();
                    // ReadMode can only be set once the pipe is connected. Message mode is what
                    // makes IsMessageComplete report message boundaries below.
                    _pipe.ReadMode = PipeTransmissionMode.Message;
                    GotConnectionEvent?.Invoke(this, EventArgs.Empty);
                    var buffer = new byte[64 * 1024];
                    while (true)
                    {
                        var message = new MemoryStream();
                        do
                        {
                            // A message longer than the 64 KB buffer takes several reads: 102400
                            // bytes arrive as 65536 and then 36864, and IsMessageComplete turns
                            // true only after the second read.
                            int read = await _pipe.ReadAsync(buffer, 0, buffer.Length);
                            // A read of zero bytes means the service closed its end; throwing
                            // sends control to the catch, which raises PipeClosedEvent.
                            if (read == 0)
                                throw new EndOfStreamException();
                            message.Write(buffer, 0, read);
                        } while (!_pipe.IsMessageComplete);
                        ReadDataEvent?.Invoke(this, new PipeEventArgs { m_pData = message.ToArray(), m_nDataLen = (int)message.Length });
                    }
                }
                catch (Exception)
                {
                    // A failed connect and a broken read both land here. Close sets _closed before
                    // disposing the stream, so the exception that disposal causes in the pending
                    // read is not reported as a lost connection.
                    if (!_closed)
                        PipeClosedEvent?.Invoke(this, EventArgs.Empty);
                }
            });
        }

        /// <summary>
        /// The command text is sent as UTF-8 bytes with nothing added. The stream is not connected
        /// before GotConnectionEvent, so the write can only succeed after it.
        /// </summary>
        public Task SendCommandAsync(string command)
        {
            var data = Encoding.UTF8.GetBytes(command);
            return _pipe.WriteAsync(data, 0, data.Length);
        }

        public void Close()
        {
            _closed = true;
            _pipe.Dispose();
        }
    }
}
