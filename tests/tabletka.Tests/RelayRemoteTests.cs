/*
 * Runs the relay sync against a local WebSocket server and checks how envelopes are dispatched.
 * The first namespace swaps the pairing store for a settable state, so the test can hand
 * RelaySyncService a loopback address, device id and token. The end-to-end test queues a snapshot,
 * starts the service and accepts its connection. It then sends a presence update and a water
 * command and checks the handler call, the acknowledgement and the presence events. The theory
 * calls RelayCommandRouter.Route directly. Both tests reset the static handlers they set, since
 * the router and the service live for the whole process.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using tabletka.Models;
using tabletka.Services;
using Xunit;

namespace tabletka.Services
{
    /// <summary>
    /// Test double of the pairing store: the real one keeps the pairing with DPAPI, which runs on
    /// Windows only. RelaySyncService reads its address and token through Load alone.
    /// </summary>
    internal static class RelayAuthStore
    {
        public static RelayAuthState State { get; set; } = new();
        public static RelayAuthState Load() => State;
    }
}

namespace tabletka.Tests
{
    public class RelayRemoteTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        [Fact]
        public async Task Relay_SendsTheQueue_RaisesIncomingEnvelopes_AndRoutesAWaterCommandToItsHandler()
        {
            // Port 0 lets the OS choose a free port. The probe is stopped at once so HttpListener
            // can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using var server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();

            RelayAuthStore.State = new RelayAuthState { DeviceId = "pc-test", DeviceToken = "token-1", RelayWsUrl = $"ws://127.0.0.1:{port}/relay" };
            var service = RelaySyncService.Instance;
            var presence = new List<bool>();
            service.PresenceChanged += presence.Add;
            // Continuations run asynchronously, so assertions waiting on this task do not run on
            // the thread that delivers the envelope.
            var water = new TaskCompletionSource<RelayEnvelope>(TaskCreationOptions.RunContinuationsAsynchronously);
            RelayCommandRouter.WaterEnvelopeHandler = env => water.TrySetResult(env);
            // As RelayCommandRouter.Initialize joins it at start.
            RelayCommandRouter.SubscribeToRelay();
            try
            {
                // Queued while offline, sent after the connect.
                Assert.True(service.Enqueue("snapshot", "timer_state", new { status = "idle" }));
                service.Start();

                // Each wait is capped at ten seconds, so a service that never connects fails the
                // test instead of hanging it.
                var context = await server.GetContextAsync().WaitAsync(Wait);
                Assert.Equal("Bearer token-1", context.Request.Headers["Authorization"]);
                Assert.Equal("pc-test", context.Request.Headers["X-Device-Id"]);
                var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;

                // The first message must be the envelope queued before Start, stamped with the
                // device id from the pairing.
                var queued = await ReceiveAsync(socket);
                Assert.Equal(("snapshot", "timer_state", "pc-test"), (queued.Kind, queued.Topic, queued.Device));
                Assert.Equal("idle", queued.Payload.GetProperty("status").GetString());

                await SendAsync(socket, """{"id":"p1","kind":"presence.update","topic":"presence","payload":{"android":true}}""");
                await SendAsync(socket, """{"id":"c1","kind":"command","topic":"water","payload":{"addMl":250}}""");

                var command = await water.Task.WaitAsync(Wait);
                Assert.Equal(250, command.Payload.GetProperty("addMl").GetInt32());
                // The presence update was sent before the command, so the test expects it to be
                // applied by now.
                Assert.True(service.IsAndroidOnline);
                // The command is acknowledged under its own id.
                var ack = await ReceiveAsync(socket);
                Assert.Equal(("c1", RelayTopics.RpcGetResponse, RelayTopics.SendMessage), (ack.Id, ack.Kind, ack.Topic));
                Assert.True(ack.Payload.GetProperty("ok").GetBoolean());

                // Stopping must drop the connection and report presence as offline, which gives
                // the true-then-false sequence.
                await service.StopAsync();
                Assert.False(service.IsConnected);
                Assert.Equal(new[] { true, false }, presence);
            }
            finally
            {
                // This runs again so that a failed assertion still leaves the shared singleton
                // stopped. In the passing path it is a second stop.
                await service.StopAsync();
                service.PresenceChanged -= presence.Add;
                RelayCommandRouter.WaterEnvelopeHandler = null;
            }
        }

        [Theory]
        [InlineData("delta", "water", "water")]
        [InlineData("water", "state", "water")] // the form this PC publishes its water state in
        [InlineData("command", "timer_cmd", "timer")]
        [InlineData("snapshot", "smoke", "smoke")]
        [InlineData("presence.update", "presence", "")]
        [InlineData("rpc.get.response", "send.message", "")]
        public void Router_DeliversEachEnvelopeToTheModuleItsTopicOrKindNames(string kind, string topic, string expected)
        {
            // Each handler records its module name, so the joined list shows which handlers ran.
            // Module traffic should reach exactly one, and presence updates and acknowledgements
            // should reach none.
            var delivered = new List<string>();
            RelayCommandRouter.WaterEnvelopeHandler = _ => delivered.Add("water");
            RelayCommandRouter.TimerEnvelopeHandler = _ => delivered.Add("timer");
            RelayCommandRouter.SmokeEnvelopeHandler = _ => delivered.Add("smoke");
            try
            {
                // No id, so a command sends no acknowledgement.
                RelayCommandRouter.Route(new RelayEnvelope { Kind = kind, Topic = topic });
                Assert.Equal(expected, string.Join(",", delivered));
            }
            finally
            {
                RelayCommandRouter.WaterEnvelopeHandler = null;
                RelayCommandRouter.TimerEnvelopeHandler = null;
                RelayCommandRouter.SmokeEnvelopeHandler = null;
            }
        }

        /// <summary>
        /// Gathers one message, which may span several frames, until EndOfMessage, then parses the
        /// whole body as an envelope.
        /// </summary>
        private static async Task<RelayEnvelope> ReceiveAsync(WebSocket socket)
        {
            var buffer = new byte[16384];
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None).WaitAsync(Wait);
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            return JsonSerializer.Deserialize<RelayEnvelope>(message.ToArray())!;
        }

        /// <summary>
        /// Sends the JSON as one complete UTF-8 text frame.
        /// </summary>
        private static Task SendAsync(WebSocket socket, string json) =>
            socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
    }
}
