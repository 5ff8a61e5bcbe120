/*
 * Event arguments that carry the exception behind a named pipe error, exposed read-only.
 */
using System;

namespace GarmeBex.NamedPipeServer
{
    public class NamedPipeErrorEventArgs : EventArgs
    {
        public Exception Error { get; }
        public NamedPipeErrorEventArgs(Exception error)
        {
            Error = error;
        }
    }
}
