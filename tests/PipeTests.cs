/*
 * The pipe commands as CommandService receives them from its clients, and what it sends back to
 * whom.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using System.Threading.Tasks;
using CutwiseAgentCommon.Models;
using GarmeBex;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CutwiseAgent.Tests
{
    /// <summary>
    /// Classes in the "agent" collection run one after another and all get the same AgentFixture
    /// through their constructor, so state one test leaves in the running host can be seen by the
    /// next.
    /// </summary>
    [Collection("agent")]
    public class PipeTests
    {
        private readonly AgentFixture _agent;

        public PipeTests(AgentFixture agent)
        {
            _agent = agent;
        }

        [Fact]
        public async Task TaskNewsReachMulticastClientsAndTheClientsOwnApp()
        {
            // Only "tray" asks for multicast, and "scanner" is the connection that will send the
            // upload, so the three clients cover the three cases checked below.
            _agent.Send("ClientBonjourParam", new ClientBonjourParam { AppName = "Scanner", AppVersion = "1.0" }, "scanner");
            _agent.Send("ClientBonjourParam", new ClientBonjourParam { AppName = "Tray", Multicast = true }, "tray");
            _agent.Send("ClientBonjourParam", new ClientBonjourParam { AppName = "Other" }, "other");
            // The bonjour is answered with exactly one Config message, whose EndPointBase is the
            // server URL the fixture runs.
            Assert.Equal(_agent.ServerUrl, (string)_agent.SentTo("scanner", "Config").Single()["Param"]["EndPointBase"]);

            var path = _agent.NewFile("princess.ply", "princess");
            // The upload comes over the "scanner" connection while its ClientAppInfo names
            // "Other"; the source application checked below is "Scanner", so it follows the
            // sending connection's bonjour.
            var taskId = await _agent.Upload(new UploadCommandParam { FilePath = path, ClientAppInfo = new ClientBonjourParam { AppName = "Other" } }, "scanner");
            var task = await _agent.WaitForTask(taskId, t => t.Links.Count == 1);

            Assert.Equal("Scanner", task.SourceApplication);
            foreach (var client in new[] { "scanner", "tray" })
            {
                // The multicast client may also get notices about other tasks, so only this task's
                // notices are kept.
                var news = _agent.SentTo(client, "UploadFile").Select(m => m["Param"].ToObject<StatusNotify>()).Where(n => n.TaskId == taskId).ToList();
                Assert.Contains(news, n => n.FileEventId == task.FileEvents.First().EventId && n.FilePath == path);
                // The link notice carries the link itself without a nested UploadTask.
                Assert.Contains(news, n => n.Link?.Href == task.Links[0].Href && n.Link.UploadTask == null);
            }
            // "other" neither sent the upload nor asked for multicast, so it gets no notice of
            // this task.
            Assert.DoesNotContain(_agent.SentTo("other", "UploadFile"), m => (int)m["Param"]["TaskId"] == taskId);
        }

        [Fact]
        public async Task AClientIsAnsweredBeforeItsBonjour()
        {
            // The next user info is awaited from before the request is sent, so an answer that
            // comes quickly is not missed.
            var check = _agent.Host.Services.GetRequiredService<ICutwiseLogin>().UserInfoStream.FirstAsync().ToTask();
            // "early" has sent no ClientBonjourParam, yet exactly one CutwiseUserInfo is expected
            // back on it.
            _agent.Send("LoginCheck", null, "early");
            await check.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("alice", (string)_agent.SentTo("early", "CutwiseUserInfo").Single()["Param"]["Username"]);
        }

        [Fact]
        public void MalformedAndUnknownMessagesAreIgnored()
        {
            // Bytes that are not valid JSON go straight to OnMessage; neither they nor the Restart
            // that follows may produce any message to "broken".
            _agent.Command.OnMessage(Encoding.UTF8.GetBytes("{not json"), "broken");
            _agent.Send("Restart", null, "broken");
            Assert.DoesNotContain(_agent.Sent, m => m.ConnectionId == "broken");
        }
    }
}
