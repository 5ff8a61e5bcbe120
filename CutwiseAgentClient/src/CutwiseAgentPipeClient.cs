/*
 * Gives a client program a JSON command channel to a local agent process over a named pipe,
 * through a ClientPipe opened on the local machine. Each outgoing method wraps its argument in an
 * UploaderCommand with a fixed CommandName, serializes it and sends it only while the connection
 * is marked active. Incoming messages arrive through ReadDataEvent, which picks a typed event to
 * raise from the message's CommandName. The connect handler marks the client active and then
 * announces it with Bonjour, and the close handler raises OnDisconnected, builds a fresh pipe and
 * connects again.
 */
using CutwiseAgentCommon;
using CutwiseAgentCommon.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text;
using System.Threading.Tasks;

namespace CutwiseAgentClient
{
    public class CutwiseAgentPipeClient : ICutwiseAgentClient
    {
        /// <summary>
        /// The name, version and multicast flag stored here are resent in Bonjour after every
        /// connection, including each automatic reconnect.
        /// </summary>
        private string appName_;
        private string appVersion_;
        private bool multicast_;
        private ClientPipe pipe_;
        /// <summary>
        /// Set only by the pipe's connect and close handlers; every send method checks it through
        /// IsActive and sends nothing when it is false.
        /// </summary>
        private bool active_;

        public bool IsActive => active_;

        public event Action OnConnected;
        public event Action OnDisconnected;
        public event Action<CutwiseUserInfo> OnLoginResult;
        public event Action<StatusNotify> OnFileStatusNotify;
        public event Action<CutwiseAgentConfig> OnConfig;
        public event Action<HttpAnswerParam> OnHttpAnswer;

        public CutwiseAgentPipeClient(string appName, string appVersion, bool multicast)
        {
            appName_ = appName;
            appVersion_ = appVersion;
            multicast_ = multicast;
            createPipe();
        }

        /// <summary>
        /// Closes any existing pipe before replacing it, so the old pipe stops raising events, then
        /// subscribes the three handlers on the new one; the constructor and the reconnect path
        /// both depend on this.
        /// </summary>
        internal void createPipe()
        {
            if(pipe_!=null)
            {
                pipe_.Close();
            }
            pipe_ = new ClientPipe(".", "GarmeBex");
            pipe_.ReadDataEvent += ReadDataEvent;
            pipe_.PipeClosedEvent += PipeClosedEvent;
            pipe_.GotConnectionEvent += PipeConnectedEvent;
        }

        public void Connect()
        {
            pipe_.Connect();
        }

        /// <summary>
        /// active_ must be set before Bonjour runs, because Bonjour returns without sending while
        /// the client is inactive; its task is not awaited, so the handler returns before the send
        /// completes.
        /// </summary>
        private void PipeConnectedEvent(object sender, EventArgs e)
        {
            active_ = true;

            OnConnected?.Invoke();

            Bonjour(appName_, appVersion_, multicast_);
        }

        /// <summary>
        /// Reconnects right away, with no delay or retry limit.
        /// </summary>
        private void PipeClosedEvent(object sender, EventArgs e)
        {
            active_ = false;

            OnDisconnected?.Invoke();

            createPipe();
            Connect();
        }

        /// <summary>
        /// A true result means only that the command was sent; the login outcome arrives later
        /// through OnLoginResult.
        /// </summary>
        public async Task<bool> Login(string login, string password)
        {
            if (!IsActive)
            {
                return false;
            }

            LoginCommandParam loginCommandParam = new LoginCommandParam
            {
                Login = login,
                Password = password
            };

            // These CommandName strings are what the agent dispatches on, so they must match its
            // names exactly.
            UploaderCommand loginCommand = new UploaderCommand() { CommandName="LoginCommandParam", Param= loginCommandParam };
            await pipe_.SendCommandAsync(JsonConvert.SerializeObject(loginCommand, Formatting.Indented));
            return true;
        }

        public async Task<bool> CheckLogin()
        {
            if (!IsActive)
            {
                return false;
            }

            UploaderCommand checkLoginCommand = new UploaderCommand() { CommandName = "LoginCheck" };
            await pipe_.SendCommandAsync(JsonConvert.SerializeObject(checkLoginCommand, Formatting.Indented));
            return true;
        }

        public async Task<bool> Logout()
        {
            if (!IsActive)
            {
                return false;
            }

            UploaderCommand logoutCommand = new UploaderCommand() { CommandName = "Logout" };
            await pipe_.SendCommandAsync(JsonConvert.SerializeObject(logoutCommand, Formatting.Indented));
            return true;
        }

        public async Task<bool> UploadFile(UploadCommandParam fileUploadParams)
        {
            if (!IsActive)
            {
                return false;
            }

            UploaderCommand uploadFileCommand = new UploaderCommand() { CommandName = "UploadFile", Param = fileUploadParams };
            await pipe_.SendCommandAsync(JsonConvert.SerializeObject(uploadFileCommand, Formatting.Indented));
            return true;
        }

        public async Task<bool> CancelUploadFile(int TaskId)
        {
            if (!IsActive)
            {
                return false;
            }

            // CancelUploadFile and ReplayUploadFile send the same UploadTaskActionParam and differ
            // only in CommandName.
            UploaderCommand cancelCommand = new UploaderCommand() { CommandName = "CancelUploadTaskParam", Param = new UploadTaskActionParam { TaskId= TaskId } };
            await pipe_.SendCommandAsync(JsonConvert.SerializeObject(cancelCommand, Formatting.Indented));
            return true;
        }

        public async Task<bool> ReplayUploadFile(int TaskId)
        {
            if (!IsActive)
            {
                return false;
            }

            UploaderCommand replayCommand = new UploaderCommand() { CommandName= "ReplayUploadTaskParam", Param = new UploadTaskActionParam { TaskId = TaskId } };
            await pipe_.SendCommandAsync(JsonConvert.SerializeObject(replayCommand, Formatting.Indented));
            return true;
        }

        /// <summary>
        /// Unlike the other senders, this returns no flag, so callers cannot tell a skipped send
        /// from a completed one.
        /// </summary>
        public async Task Bonjour(string appName, string appVersion,bool multicast)
        {
            if (!IsActive)
            {
                return;
            }

            ClientBonjourParam bonjourParam = new ClientBonjourParam()
            {
                AppName = appName,
                AppVersion = appVersion,
                Multicast= multicast
            };

            UploaderCommand bonjour = new UploaderCommand() { CommandName="ClientBonjourParam", Param = bonjourParam };
            await pipe_.SendCommandAsync(JsonConvert.SerializeObject(bonjour, Formatting.Indented));
        }

        public async Task SaveConfig(CutwiseAgentConfig config)
        {
            if (!IsActive)
            {
                return;
            }

            UploaderCommand saveConfigCommand = new UploaderCommand() { CommandName = "SaveConfig", Param = config };
            await pipe_.SendCommandAsync(JsonConvert.SerializeObject(saveConfigCommand, Formatting.Indented));
        }

        /// <summary>
        /// Decodes only the first m_nDataLen bytes, since the buffer may be larger than the
        /// message.
        /// </summary>
        private void ReadDataEvent(object sender, PipeEventArgs e)
        {
            string s = Encoding.UTF8.GetString(e.m_pData, 0, e.m_nDataLen);

            try
            {
                JObject o = JObject.Parse(s);

                string commandName = (string)o["CommandName"];

                // Messages with any other CommandName are ignored. "UploadFile" is also an
                // outgoing command name, but here it carries a StatusNotify back from the agent.
                switch (commandName)
                {
                    case "CutwiseUserInfo":
                        {
                            var result = o["Param"].ToObject<CutwiseUserInfo>();
                            OnLoginResult?.Invoke(result);
                        }
                        break;
                    case "UploadFile":
                        {
                            var status = o["Param"].ToObject<StatusNotify>();
                            OnFileStatusNotify?.Invoke(status);
                        }
                        break;
                    case "Config":
                        {
                            var config = o["Param"].ToObject<CutwiseAgentConfig>();
                            OnConfig?.Invoke(config);
                        }
                        break;
                    case "HttpAnswerParam":
                        {
                            var httpAnswer = o["Param"].ToObject<HttpAnswerParam>();
                            OnHttpAnswer?.Invoke(httpAnswer);
                        }
                        break;
                }

            }
            catch (Exception ex)
            {
                // Bad JSON, a message without Param, and exceptions thrown by event subscribers
                // all end here, because the handlers are invoked inside the try; each is traced
                // and the message is dropped without being rethrown.
                System.Diagnostics.Trace.TraceError("Can't handle the agent's message: {0}", ex);
            }
        }

        /// <summary>
        /// The answer is not returned here; it arrives separately through OnHttpAnswer.
        /// </summary>
        public async Task<bool> ApiRequest(HttpRequestParam apiReqParams)
        {
            if (!IsActive)
            {
                return false;
            }
                UploaderCommand apiRequestCommand = new UploaderCommand() { CommandName = "HttpRequestParam", Param = apiReqParams };
                await pipe_.SendCommandAsync(JsonConvert.SerializeObject(apiRequestCommand, Formatting.Indented));
            return true;
        }
    }
}
