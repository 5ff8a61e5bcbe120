/*
 * The server end of the agent's message-mode named pipe, open to every signed-in user of the
 * machine. Its accept loop runs in the background and keeps an instance waiting for the next
 * client; each client gets a connection id and a PipeReader that hands its messages on. Messages
 * go out to one client by its id. Failures are reported through Error.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace GarmeBex.NamedPipeServer
{
    internal class PipeServer
    {
        private readonly string _pipeName;
        private readonly Action<byte[], string> _messageHandler;
        private readonly Action<string> _onDisconnected;
        private readonly ConcurrentDictionary<string, NamedPipeServerStream> _clients = new ConcurrentDictionary<string, NamedPipeServerStream>();

        public event EventHandler<NamedPipeErrorEventArgs> Error;

        public PipeServer(string pipeName, Action<byte[], string> messageHandler, Action<string> onDisconnected)
        {
            _pipeName = pipeName;
            _messageHandler = messageHandler;
            _onDisconnected = onDisconnected;
        }

        public void Start(CancellationToken token)
        {
            Task.Run(async () =>
            {
                try
                {
                    var security = new PipeSecurity();
                    security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
                    security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
                    while (!token.IsCancellationRequested)
                    {
                        var stream = NamedPipeServerStreamAcl.Create(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                            PipeTransmissionMode.Message, PipeOptions.Asynchronous, 0, 0, security);
                        try
                        {
                            await stream.WaitForConnectionAsync(token);
                        }
                        catch (IOException e)
                        {
                            // A client that connects and drops at once; go on accepting.
                            OnError(e);
                            stream.Dispose();
                            continue;
                        }
                        var connectionId = Guid.NewGuid().ToString();
                        _clients[connectionId] = stream;
                        var reader = new PipeReader(stream, connectionId, _messageHandler, OnDisconnected, OnError);
                        _ = reader.ReadLoop();
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception e)
                {
                    OnError(e);
                }
            });
        }

        public async Task Send(string connectionId, byte[] message)
        {
            try
            {
                if (_clients.TryGetValue(connectionId, out var stream))
                {
                    await stream.WriteAsync(message, 0, message.Length);
                }
            }
            catch (Exception e)
            {
                OnError(e);
            }
        }

        private void OnDisconnected(string connectionId)
        {
            if (_clients.TryRemove(connectionId, out var stream))
            {
                stream.Dispose();
            }
            _onDisconnected(connectionId);
        }

        private void OnError(Exception e)
        {
            Error?.Invoke(this, new NamedPipeErrorEventArgs(e));
        }
    }
}
