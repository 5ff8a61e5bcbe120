/*
 * Command hub registered as CommandService, whose subjects carry upload commands, integer cancel
 * and replay commands, and HTTP requests and answers.
 */
using CutwiseAgentCommon.Models;
using System.Reactive.Subjects;

namespace GarmeBex
{
    public interface IUploaderCommand
    {
        Subject<UploadCommandParam> UploadCommandsStream { get; }
        Subject<int> CancelCommandsStream { get; }
        Subject<int> ReplayCommandsStream { get; }
        Subject<HttpRequestParam> HttpRequestStream { get; }
        Subject<HttpAnswerParam> HttpAnswerStream { get; }
    }
}
