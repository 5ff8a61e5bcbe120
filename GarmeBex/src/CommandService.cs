/*
 * Serves the client apps over the named pipe. A client's message (UTF-8 JSON of an
 * UploaderCommand) becomes a command on the upload streams, a login call or a config save. Answers,
 * user info, the config and task notifications go back as UploaderCommands: an HTTP answer to the
 * client that asked, the rest to every client that has sent a message, and the news of a task to
 * those that asked for Multicast or whose AppName started it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Text;
using CutwiseAgentCommon.Models;
using GarmeBex.NamedPipeServer;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarmeBex
{
    public class CommandService : IUploaderCommand
    {
        /// <summary>
        /// These are Rx Subjects, so each OnNext reaches only the subscribers present at that
        /// moment; a command pushed before any subscription is lost.
        /// </summary>
        public Subject<UploadCommandParam> UploadCommandsStream { get; } = new Subject<UploadCommandParam>();
        public Subject<int> CancelCommandsStream { get; } = new Subject<int>();
        public Subject<int> ReplayCommandsStream { get; } = new Subject<int>();
        public Subject<HttpRequestParam> HttpRequestStream { get; } = new Subject<HttpRequestParam>();
        public Subject<HttpAnswerParam> HttpAnswerStream { get; } = new Subject<HttpAnswerParam>();

        /// <summary>
        /// Every message for a client, as its connection id and the bytes; the pipe server writes
        /// them.
        /// </summary>
        internal Subject<(string ConnectionId, byte[] Message)> SendStream { get; } = new Subject<(string, byte[])>();

        /// <summary>
        /// Ignore drops a reference that leads back to an object already being written, such as a
        /// task's events pointing back to their task, instead of throwing during serialization.
        /// </summary>
        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };

        private readonly ILogger<CommandService> _logger;
        private readonly IAgentConfig _config;
        private readonly ICutwiseLogin _login;
        /// <summary>
        /// Maps a connection id to the Bonjour info that connection sent. An entry appears with the
        /// first message, is replaced by a Bonjour, and is removed when the pipe server reports
        /// that the connection has gone. Broadcast sends only to connections listed here.
        /// </summary>
        private readonly ConcurrentDictionary<string, ClientBonjourParam> _clients = new ConcurrentDictionary<string, ClientBonjourParam>();
        /// <summary>
        /// Maps an HTTP request id to the connection that asked. A reused id overwrites the earlier
        /// connection, so only the last asker gets the answer.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _httpRequests = new ConcurrentDictionary<string, string>();

        public CommandService(ILogger<CommandService> logger, IAgentConfig config, ICutwiseLogin login, IUploadTasksEvents events, IHostApplicationLifetime lifetime)
        {
            _logger = logger;
            _config = config;
            _login = login;

            var server = new PipeServer(config.CurrentConfig.PipeName, OnMessage, connectionId => _clients.TryRemove(connectionId, out _));
            server.Error += (sender, e) => _logger.LogError("Named pipe {name} error: {error}", config.CurrentConfig.PipeName, e.Error.Message);
            // Every outgoing message passes through SendStream, so Send and Broadcast never call
            // the pipe server directly.
            SendStream.Subscribe(m => server.Send(m.ConnectionId, m.Message));

            config.Config.Subscribe(c => Broadcast("Config", c, client => true));
            login.UserInfoStream.Subscribe(userInfo => Broadcast("CutwiseUserInfo", userInfo, client => true));
            // An answer whose id is not in the map, because it was already answered or never
            // asked, is dropped.
            HttpAnswerStream.Subscribe(answer =>
            {
                if (_httpRequests.TryRemove(answer.Id, out var connectionId))
                {
                    Send(connectionId, "HttpAnswerParam", answer);
                }
            });
            // For example, a task started by a client whose Bonjour AppName is
            // "CutwiseAgentExample" reaches that client even though it did not ask for Multicast.
            events.FileEventsStream.Subscribe(e => Broadcast("UploadFile",
                new StatusNotify { TaskId = e.UploadTaskId, FileEventId = e.EventId, FilePath = e.UploadTask.OriginalFilePath },
                client => client.Multicast || client.AppName == e.UploadTask.SourceApplication));
            // The link is copied without its UploadTask, so the JSON does not carry the whole
            // task. FileEventId stays 0, and a non-null Link is how clients tell a link from a
            // status change.
            events.LinksStream.Subscribe(link => Broadcast("UploadFile",
                new StatusNotify { TaskId = link.UploadTaskId, FilePath = link.UploadTask.OriginalFilePath,
                    Link = new Link { LinkId = link.LinkId, UploadTaskId = link.UploadTaskId, TimeStamp = link.TimeStamp, Name = link.Name, Href = link.Href, Title = link.Title } },
                client => client.Multicast || client.AppName == link.UploadTask.SourceApplication));

            // The server starts only after every subscription above, including SendStream's, is in
            // place. Otherwise the replies to a first message could be pushed before anything
            // writes them, and would be lost.
            server.Start(lifetime.ApplicationStopping);
        }

        /// <summary>
        /// Handles one message from the client with the given connection id.
        /// </summary>
        internal void OnMessage(byte[] message, string connectionId)
        {
            // Malformed JSON, a missing Param or a failing handler is logged here and that message
            // is dropped.
            try
            {
                var command = JObject.Parse(Encoding.UTF8.GetString(message));
                var param = command["Param"];
                // A missing CommandName yields null, which falls to the default case.
                var commandName = (string)command["CommandName"];
                _logger.LogInformation("Command {command} from {client}", commandName, connectionId);
                // A connection is a client from its first message on; its Bonjour says who it is.
                _clients.TryAdd(connectionId, new ClientBonjourParam());
                switch (commandName)
                {
                    case "ClientBonjourParam":
                        // The Bonjour replaces the empty placeholder added just above. The client
                        // is answered at once with the current config.
                        _clients[connectionId] = param.ToObject<ClientBonjourParam>();
                        Send(connectionId, "Config", _config.CurrentConfig);
                        break;
                    case "UploadFile":
                        var upload = param.ToObject<UploadCommandParam>();
                        // The sender's Bonjour is attached to the upload so that the task's later
                        // notifications can be routed back to it. The ?? covers an entry removed
                        // by a disconnect in the meantime.
                        upload.ClientAppInfo = _clients.GetValueOrDefault(connectionId) ?? new ClientBonjourParam();
                        UploadCommandsStream.OnNext(upload);
                        break;
                    case "CancelUploadTaskParam":
                        CancelCommandsStream.OnNext(param.ToObject<UploadTaskActionParam>().TaskId);
                        break;
                    case "ReplayUploadTaskParam":
                        ReplayCommandsStream.OnNext(param.ToObject<UploadTaskActionParam>().TaskId);
                        break;
                    case "HttpRequestParam":
                        var request = param.ToObject<HttpRequestParam>();
                        // The asker is recorded before the request is pushed, so an answer
                        // produced during OnNext already finds it.
                        _httpRequests[request.Id] = connectionId;
                        HttpRequestStream.OnNext(request);
                        break;
                    case "LoginCommandParam":
                        var login = param.ToObject<LoginCommandParam>();
                        // The returned Task is not awaited. The result reaches clients only as a
                        // CutwiseUserInfo broadcast through UserInfoStream, not as a reply to this
                        // message.
                        _login.Login(login.Login, login.Password);
                        break;
                    case "LoginCheck":
                        _login.CheckLogin();
                        break;
                    case "Logout":
                        _login.Logout();
                        break;
                    case "SaveConfig":
                        _config.SaveConfig(param.ToObject<CutwiseAgentConfig>());
                        break;
                    default:
                        _logger.LogWarning("Unknown command {command}", commandName);
                        break;
                }
            }
            catch (Exception e)
            {
                _logger.LogError("Can't handle message from {client}: {error}", connectionId, e.Message);
            }
        }

        private void Send(string connectionId, string commandName, object param)
        {
            // This produces the same shape OnMessage parses: an object with CommandName and Param.
            var json = JsonConvert.SerializeObject(new UploaderCommand { CommandName = commandName, Param = param }, jsonSettings);
            SendStream.OnNext((connectionId, Encoding.UTF8.GetBytes(json)));
        }

        private void Broadcast(string commandName, object param, Func<ClientBonjourParam, bool> filter)
        {
            // Enumerating a ConcurrentDictionary does not throw while connections are added or
            // removed, but a client that joins or leaves during the loop may or may not get the
            // message.
            foreach (var client in _clients.Where(c => filter(c.Value)))
            {
                Send(client.Key, commandName, param);
            }
        }
    }
}
