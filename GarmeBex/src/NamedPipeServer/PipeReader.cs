/*
 * Reads whole messages from a message-mode pipe stream and passes each one, with its connection
 * id, to a handler while the pipe stays connected. Other errors go to the optional error callback.
 * The disconnect callback runs whenever the loop ends, including after an error.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;

namespace GarmeBex.NamedPipeServer
{
	internal class PipeReader
	{
		private readonly PipeStream _pipeStream;
		private readonly Action<byte[], string> _messageHandler;
		private readonly Action<string> _onDisconnected;
		private readonly Action<Exception> _onError;
		private readonly string _connectionId;
		private const int MessageBufferSize = 1024 * 1024; // 1Mb;
		/// <summary>
		/// One reusable 1 MB chunk buffer per reader. Reads are awaited one after another, so it is
		/// never filled by two reads at once.
		/// </summary>
		private readonly byte[] _messageBuffer = new byte[MessageBufferSize];

		public PipeReader(PipeStream pipeStream, string connectionId, Action<byte[], string> messageHandler, Action<string> onDisconnected, Action<Exception> onError = null)
		{
			_pipeStream = pipeStream;
			_messageHandler = messageHandler;
			_onDisconnected = onDisconnected;
			_onError = onError;
			_connectionId = connectionId;
		}

		public async Task ReadLoop()
		{
			try
			{
				while (_pipeStream.IsConnected)
				{
					await Read(_messageHandler).ConfigureAwait(false);
				}
			}
			catch (EndOfPipeException)
			{
				return;
			}
			catch (Exception ex)
			{
				_onError?.Invoke(ex);
			}
			finally
			{
				_onDisconnected?.Invoke(_connectionId);
			}
		}

		private async Task Read(Action<byte[], string> messageHandler)
		{
			var packet = new MemoryStream();
			// A message longer than the buffer arrives in several chunks, and they are appended
			// until IsMessageComplete is true. For example, a 2.5 MB message takes three reads: 1
			// MB, 1 MB and 0.5 MB.
			do
			{
				int bytesRead = await _pipeStream
					.ReadAsync(_messageBuffer, 0, MessageBufferSize)
					.ConfigureAwait(false);
				packet.Write(_messageBuffer, 0, bytesRead);
			} while (!_pipeStream.IsMessageComplete);

			packet.Position = 0;
			// An empty result never reaches the handler.
			if (packet.Length > 0)
			{
				var m = new byte[packet.Length];
				packet.Read(m, 0, m.Length);
				messageHandler(m, _connectionId);
			}
		}
	}
}
