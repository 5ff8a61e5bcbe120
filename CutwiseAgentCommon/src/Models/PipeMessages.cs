/*
 * The messages that the service and its client apps exchange over the pipe. Each one travels as
 * the Param of an UploaderCommand, serialized as JSON.
 */
namespace CutwiseAgentCommon.Models
{
    public class UploaderCommand
    {
        public string CommandName { get; set; }
        public object Param { get; set; }
    }

    public class ClientBonjourParam
    {
        public string AppName { get; set; }
        public string AppVersion { get; set; }
        // true: the client hears about every task, not only its own
        public bool Multicast { get; set; }
    }

    public class LoginCommandParam
    {
        public string Login { get; set; }
        public string Password { get; set; }
    }

    public class UploadTaskActionParam
    {
        public int TaskId { get; set; }
    }

    public class UploadCommandParam
    {
        public string FilePath { get; set; }
        public bool NoCopy { get; set; }
        public bool DeleteAfterUpload { get; set; }
        public string AuthToken { get; set; }
        public string UserData { get; set; }
        public string JsonMetaData { get; set; }
        public bool Estimate { get; set; }
        public SaveOptions SaveOption { get; set; }
        public string SavePath { get; set; }
        public bool SaveLink { get; set; }
        public string Tag { get; set; }
        public ClientBonjourParam ClientAppInfo { get; set; }
    }

    public class HttpRequestParam
    {
        public string Id { get; set; }
        public string Path { get; set; }
        public bool Download { get; set; }
    }

    public class HttpAnswerParam
    {
        public string Id { get; set; }
        public string Answer { get; set; }
        public string Error { get; set; }
    }

    public class StatusNotify
    {
        public int TaskId { get; set; }
        public int FileEventId { get; set; }
        public string FilePath { get; set; }
        public Link Link { get; set; }
    }

    public class CutwiseUserInfo
    {
        // negative when nobody is logged in
        public int Id { get; set; }
        public string Username { get; set; }
        public string Error { get; set; }
    }
}
