/*
 * Exception type for the end of a pipe, which PipeReader's loop catches and returns on without
 * reporting an error.
 */
using System;

namespace GarmeBex.NamedPipeServer
{
	internal class EndOfPipeException : Exception
	{
		public EndOfPipeException()
		{
		}
	}
}
