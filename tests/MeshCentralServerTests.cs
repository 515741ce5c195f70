// Tests of MeshCentralServer's control channel against the stand-in server.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MeshCentralRouter.Tests
{
    /// <summary>
    /// Each test starts its own server process and connects to it with a new client.
    /// </summary>
    public class MeshCentralServerTests
    {
        private static void WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(15);
            while (!condition()) { Assert.True(DateTime.UtcNow < end, "timed out"); Thread.Sleep(20); }
        }

        /// <summary>
        /// Waits until connect either fails (state 0) or reaches state 2 with the device list and
        /// the selected device filled in; the caller then asserts which of the two happened.
        /// </summary>
        private static MeshCentralServer Connect(StandInServer server, Uri uri)
        {
            var client = new MeshCentralServer { applicationHeaders = new Dictionary<string, string> { { "X-Almetia-Client", "windows" } } };
            client.connect(uri, null, null, null, null);
            WaitFor(() => client.connectionState == 0 || (client.connectionState == 2 && client.nodes != null && client.currentNode != null));
            return client;
        }

        [Fact]
        public void ConnectingFillsUserGroupsAndDevices()
        {
            using (var server = StandInServer.Start())
            {
                var client = Connect(server, server.ControlUri);
                Assert.Equal(2, client.connectionState);
                Assert.Equal("tester", client.username);
                Assert.False(client.userinfo.ContainsKey("subscriptionActive"));
                Assert.Equal("Office", client.meshes["mesh//office"].name);
                NodeClass node = client.nodes[server.NodeId];
                // Each node is linked to the same group object the meshes dictionary holds, not a
                // copy of it.
                Assert.Same(client.meshes[node.meshid], node.mesh);
                // The nine-digit device id is split into groups of three separated by spaces.
                Assert.Equal("418 203 657", node.splitdevid);
                Assert.Same(node, client.currentNode);
                Assert.False(string.IsNullOrEmpty(client.loginCookie));
                client.disconnect();
                Assert.Equal(0, client.connectionState);
                // A disconnect the client asks for leaves no disconnect message, and sendCommand
                // then throws.
                Assert.Null(client.disconnectMsg);
                Assert.Throws<InvalidOperationException>(() => client.sendCommand("{}"));
            }
        }

        [Fact]
        public async Task RequestRoundTripAndReplyReachesOnServerCommand()
        {
            using (var server = StandInServer.Start())
            {
                var client = Connect(server, server.ControlUri);
                var seen = new List<Dictionary<string, object>>();
                // The handler locks because replies may arrive while the test thread reads the
                // list.
                client.onServerCommand += command => { lock (seen) seen.Add(command); };
                var reply = await client.RequestAsync("sessions", new Dictionary<string, object> { { "nodeid", server.NodeId } }, 5000);
                Assert.Equal("OK", reply["result"]);
                Assert.Equal(2, ((ICollection)reply["sessions"]).Count);
                // The reply RequestAsync returns is also delivered to onServerCommand, matched by
                // its responseid.
                lock (seen) Assert.Contains(seen, command => Equals(command["responseid"], reply["responseid"]));

                // A command sent as text, the way SendServerCommand does, is answered on onServerCommand too.
                var invite = new TaskCompletionSource<Dictionary<string, object>>();
                client.onServerCommand += command => { if (Equals(command["action"], "createAlmetiaInvite")) invite.TrySetResult(command); };
                // The responseid is set by hand here; the reply carries it back together with a
                // nine-character invite code.
                client.sendCommand("{\"action\":\"createAlmetiaInvite\",\"nodeid\":\"" + server.NodeId + "\",\"expire\":15,\"responseid\":\"r1\"}");
                // WhenAny with a delay keeps a lost reply from hanging the test: after 5 s the
                // delay wins and Same fails.
                Assert.Same(invite.Task, await Task.WhenAny(invite.Task, Task.Delay(5000)));
                var created = await invite.Task;
                Assert.Equal("r1", created["responseid"]);
                Assert.Equal(9, Convert.ToString(created["inviteCode"]).Length);
                client.disconnect();
            }
        }

        [Fact]
        public void WrongAuthEndsClosedWithMessage()
        {
            using (var server = StandInServer.Start())
            {
                // The auth value in the query is wrong, so Connect returns once the state falls
                // back to 0; WaitFor then waits for the disconnect message as well.
                var client = Connect(server, new Uri("ws://127.0.0.1:" + server.Port + "/control.ashx?auth=wrong"));
                WaitFor(() => client.disconnectMsg != null);
                Assert.Equal(0, client.connectionState);
                // No device list is kept from a refused login.
                Assert.Null(client.nodes);
            }
        }

        [Fact]
        public async Task ServerGoingAwayEndsClosedWithMessage()
        {
            var server = StandInServer.Start();
            var client = Connect(server, server.ControlUri);
            // Killing the server process drops the connection from the other side. Unlike a
            // requested disconnect, this must end in state 0 with a message.
            server.Dispose();
            WaitFor(() => client.connectionState == 0);
            Assert.NotNull(client.disconnectMsg);
            // Once closed, RequestAsync fails with InvalidOperationException rather than a
            // timeout.
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.RequestAsync("sessions", null, 1000));
        }

        [Fact]
        public async Task RejectedActionsComeBackWithTheirErrorResult()
        {
            using (var server = StandInServer.Start())
            {
                var client = Connect(server, server.ControlUri);
                // A refused action doesn't throw; its reply comes back with the server's error
                // text in result.
                var rejected = await client.RequestAsync("removeDeviceShare", new Dictionary<string, object> { { "nodeid", server.NodeId }, { "publicid", "none" } }, 5000);
                Assert.Equal("Unknown invitation", rejected["result"]);
                var unknown = await client.RequestAsync("nosuchaction", null, 5000);
                Assert.Equal("Unknown action", unknown["result"]);
                client.disconnect();
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.RequestAsync("sessions", null, 1000));
            }
        }
    }
}
