/*
 * Tests the HTTP and websocket data ports against a local Kestrel server, which xUnit starts once
 * for the whole test class as a class fixture. Each request or socket operation is a coroutine
 * started on the port itself. The engine loop is pumped until that coroutine ends, or the test
 * fails when time runs out. The HTTP tests check what the server saw: method, query, headers,
 * content type and body. They also check how failures reach the failed callback and how keyed
 * ports behave. The websocket tests check text echo, reversed binary frames, receive loops that
 * end on ClearTask or when a newer loop replaces them, and the errors reported after the server
 * closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using UnityEngine;
using Wormhole;
using Xunit;

namespace SpacePlayer.Tests
{
    /// <summary>A Kestrel server on a free loopback port: /echo answers with what the request carried, /slow answers after 3 s,
    /// /ws echoes websocket frames (text "close" makes it close the socket), anything else is 404.</summary>
    public sealed class EchoServer : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so the port is chosen before
        /// UseUrls and Http read it.
        /// </summary>
        public readonly int Port = MqttBroker.FreePort();
        readonly WebApplication app;

        public EchoServer()
        {
            var builder = WebApplication.CreateSlimBuilder();
            // Clearing the providers keeps the server's request logging out of the test output.
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:" + Port);
            app = builder.Build();
            app.UseWebSockets();
            // The reply joins method, raw query (with its leading "?", or empty), Authorization,
            // X-Test, content type and body into one string, so each test compares a single line.
            // For example, a GET with q="a b" and X-Test 1 gives "GET ?q=a%20b auth=Bearer k1 x=1
            // type= body=".
            app.Map("/echo", async ctx =>
            {
                string body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
                await ctx.Response.WriteAsync($"{ctx.Request.Method} {ctx.Request.QueryString} auth={ctx.Request.Headers.Authorization} " +
                    $"x={ctx.Request.Headers["X-Test"]} type={ctx.Request.ContentType} body={body}");
            });
            // The 3 s delay outlasts the timeout of 1 used in the failures test. RequestAborted
            // lets the delay end early once the client gives up.
            app.Map("/slow", async ctx => { await Task.Delay(3000, ctx.RequestAborted); await ctx.Response.WriteAsync("late"); });
            app.Map("/ws", async ctx =>
            {
                // The token is read from the upgrade request, so every text echo shows whether the
                // port sent its initialize headers during the handshake.
                string token = ctx.Request.Headers["X-Token"];
                using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
                // Each receive is handled as a whole message. The largest test message, "a" plus
                // 1000 three-byte characters, is 3001 bytes and fits.
                var buf = new byte[4096];
                while (ws.State == WebSocketState.Open)
                {
                    var r = await ws.ReceiveAsync(buf, CancellationToken.None);
                    // Answering the client's close completes the close handshake, and the loop
                    // then stops because State is no longer Open.
                    if (r.MessageType == WebSocketMessageType.Close) { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); break; }
                    // Binary frames come back reversed, e.g. {1,2,3} as {3,2,1}, so a reply can't
                    // be mistaken for the sent bytes. The text "close" starts a server-side close
                    // with NormalClosure; other text comes back prefixed with "echo:" and followed
                    // by the token.
                    if (r.MessageType == WebSocketMessageType.Binary)
                        await ws.SendAsync(buf.Take(r.Count).Reverse().ToArray(), WebSocketMessageType.Binary, true, CancellationToken.None);
                    else if (Encoding.UTF8.GetString(buf, 0, r.Count) == "close")
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                    else
                        await ws.SendAsync(Encoding.UTF8.GetBytes($"echo:{Encoding.UTF8.GetString(buf, 0, r.Count)} token={token}"), WebSocketMessageType.Text, true, CancellationToken.None);
                }
            });
            // Blocking here means the server is listening before any test uses the fixture.
            app.StartAsync().GetAwaiter().GetResult();
        }
        public string Http => "http://127.0.0.1:" + Port;
        /// <summary>
        /// Stopping first lets pending requests finish before the host is disposed.
        /// </summary>
        public void Dispose() { app.StopAsync().GetAwaiter().GetResult(); ((IDisposable)app).Dispose(); }
    }

    public class NetworkPortTests : SceneTest, IClassFixture<EchoServer>
    {
        readonly EchoServer server;
        /// <summary>
        /// xUnit hands every test in this class the same EchoServer and disposes it after the last
        /// test.
        /// </summary>
        public NetworkPortTests(EchoServer server) { this.server = server; }

        /// <summary>Runs one of the port's coroutines on the port, as its callers do, until it has ended.</summary>
        static void Run(MonoBehaviour owner, System.Collections.IEnumerator routine, float seconds = 3f)
        {
            // Run is blocking: it returns only after the routine has finished, so asserts right
            // after it see every callback the routine made.
            bool done = false;
            // Starting on the owner ties the coroutine's life to the port's MonoBehaviour, as it
            // is for real callers.
            owner.StartCoroutine(Wrap(routine, () => done = true));
            // RunUntil pumps engine frames for up to the given seconds; false means the routine
            // never ended.
            Assert.True(EngineLoop.RunUntil(() => done, seconds));
        }
        /// <summary>
        /// Yielding an IEnumerator waits for it as a nested coroutine, so end runs only after the
        /// routine has ended.
        /// </summary>
        static System.Collections.IEnumerator Wrap(System.Collections.IEnumerator routine, Action end) { yield return routine; end(); }

        [Fact]
        public void HttpPortSendsGetPostsAndCustomRequestsWithHeaders()
        {
            var port = new GameObject("Http").AddComponent<HTTPDataPort>();
            // The base URL ends in "/" and carries a default Authorization header that every
            // request below sends unless it overrides it.
            port.InitializePort(server.Http + "/", new Dictionary<string, string> { ["Authorization"] = "Bearer k1" }, 5);
            var texts = new List<string>();
            // For this test, done fails on anything but a 200 success. A failure shows up as a
            // "failed ..." entry and breaks the sequence comparison.
            Action<HTTPResponseResult> done = r => { Assert.True(r.success); Assert.Equal(200, r.responseCode); texts.Add(r.text); };
            Action<string> failed = e => texts.Add("failed " + e);

            // The space in "a b" is sent as %20. The per-request X-Test header is added alongside
            // the default Authorization.
            Run(port, port.SendGet("echo", new Dictionary<string, string> { ["q"] = "a b" }, new Dictionary<string, string> { ["X-Test"] = "1" }, done, failed));
            Assert.Equal("GET ?q=a%20b auth=Bearer k1 x=1 type= body=", texts[0]);
            // The latest text is kept after the request; the test expects no response object for
            // it.
            Assert.Equal(texts[0], port.GetLatestResponseText());
            Assert.Null(port.GetLatestResponse());

            // "/echo", an absolute URL and a bare "echo" all reach the same endpoint from the same
            // base.
            Run(port, port.SendPostJson("/echo", "{\"n\":1}", null, null, done, failed));
            Run(port, port.SendPostForm(server.Http + "/echo", new Dictionary<string, string> { ["name"] = "x&y" }, null, null, done, failed));
            // A per-request Authorization header replaces the default one, so the server sees k2.
            Run(port, port.SendPostRaw("echo", new byte[] { 65, 66 }, "text/plain", null, new Dictionary<string, string> { ["Authorization"] = "Bearer k2" }, done, failed));
            // The lowercase method "put" arrives as PUT, and the string body "{}" is sent as
            // application/json.
            Run(port, port.SendRequest("echo", "put", null, null, null, "{}", null, null, done, failed));
            // POSTs carry no query, so the method is followed by two spaces.
            Assert.Equal(new[]
            {
                "POST  auth=Bearer k1 x= type=application/json body={\"n\":1}",
                "POST  auth=Bearer k1 x= type=application/x-www-form-urlencoded body=name=x%26y",
                "POST  auth=Bearer k2 x= type=text/plain body=AB",
                "PUT  auth=Bearer k1 x= type=application/json body={}",
            }, texts.Skip(1));
        }

        [Fact]
        public void HttpFailuresReachTheFailedCallback()
        {
            var port = new GameObject("Http").AddComponent<HTTPDataPort>();
            // The base has no trailing slash, and a timeout of 1 makes the 3 s /slow request time
            // out.
            port.InitializePort(server.Http, null, 1);
            var errors = new List<string>();
            // A response reaching done would add a "done ..." entry and break the Single and index
            // checks below.
            Action<HTTPResponseResult> done = r => errors.Add("done " + r.text);

            Run(port, port.SendGet("missing", null, null, done, errors.Add));
            Assert.Contains("404", errors.Single());
            Run(port, port.SendGet("slow", null, null, done, errors.Add));
            Assert.Equal("Request timeout", errors[1]);
            // A fresh free port has nothing listening, so the connection itself fails.
            Run(port, port.SendGet("http://127.0.0.1:" + MqttBroker.FreePort() + "/echo", null, null, done, errors.Add));
            Assert.Equal("Cannot connect to destination host", errors[2]);
            // After ClosePort, requests go to the failed callback with the port's closed message,
            // and the latest text is empty.
            port.ClosePort();
            Run(port, port.SendGet("echo", null, null, done, errors.Add));
            Assert.Equal("HTTP 数据站未启用", errors[3]);
            Assert.Equal("", port.GetLatestResponseText());
        }

        [Fact]
        public void HttpPortsByKeyStayOpenThroughOtherPortsDestroyAndReenable()
        {
            var texts = new List<string>();
            Action<HTTPResponseResult> done = r => texts.Add(r.text);
            // Ports are fetched by key; each needs InitializePort before sending.
            var a = HTTPDataPort.GetHTTPDataPort(new GameObject("HttpA"), "net-a");
            a.InitializePort(server.Http, null, 5);
            var b = HTTPDataPort.GetHTTPDataPort(new GameObject("HttpB"), "net-b");
            Assert.NotSame(b, HTTPDataPort.GetHTTPDataPort(b.gameObject, "net-c")); // another key on the same object gets its own port
            Run(a, a.SendGet("echo", null, null, done, texts.Add));
            Assert.Equal("GET  auth= x= type= body=", texts.Single());

            // A disable/enable cycle leaves the port initialized and able to send.
            a.enabled = false;
            a.enabled = true;
            Run(a, a.SendGet("echo", null, null, done, texts.Add));
            Assert.Equal(texts[0], texts[1]);

            // Once the keyed port's object is destroyed, asking for the same key on a new object
            // yields a usable port distinct from b. It must be initialized again.
            UnityEngine.Object.DestroyImmediate(a.gameObject);
            var again = HTTPDataPort.GetHTTPDataPort(new GameObject("HttpA2"), "net-a");
            Assert.True(again != null && again != b);
            again.InitializePort(server.Http, null, 5);
            Run(again, again.SendGet("echo", null, null, done, texts.Add));
            Assert.Equal(texts[0], texts[2]);
        }

        WebsocketDataPort OpenSocket()
        {
            // The X-Token header travels on the handshake, and OpenSocket waits up to 3 s for
            // IsOpen.
            var port = new GameObject("Ws").AddComponent<WebsocketDataPort>();
            port.InitializePort($"ws://127.0.0.1:{server.Port}/ws", new Dictionary<string, string> { ["X-Token"] = "t42" });
            Assert.True(EngineLoop.RunUntil(() => port.IsOpen, 3f));
            return port;
        }

        [Fact]
        public void WebsocketPortSendsAndReceivesTextAndBytesUntilCleared()
        {
            var port = OpenSocket();
            var sent = new List<string>();
            var texts = new List<string>();
            Run(port, port.SendText("ping", sent.Add));
            // With false as the third argument, ReceiveString ends after one message, which lets
            // Run return. texts.Add serves as both callbacks, so errors would appear in the list
            // too.
            Run(port, port.ReceiveString(texts.Add, texts.Add, false));
            Assert.Equal(new[] { "echo:ping token=t42" }, texts);

            var frames = new List<byte[]>();
            // This receive loop does not end by itself, so it is started directly rather than
            // through Run. An error adds a null entry.
            port.StartCoroutine(port.ReceiveBytes(frames.Add, e => frames.Add(null)));
            Run(port, port.SendBytes(new byte[] { 1, 2, 3 }, sent.Add));
            Run(port, port.SendBytes(new byte[] { 4, 5 }, sent.Add));
            Assert.True(EngineLoop.RunUntil(() => frames.Count == 2, 5f));
            Assert.Equal(new byte[] { 3, 2, 1 }, frames[0]);
            Assert.Equal(new byte[] { 5, 4 }, frames[1]);
            // One text send and two byte sends each called the sent callback once, giving 3.
            Assert.Equal(3, sent.Count);

            // ClearTask ends the running receive loop. The byte sent afterwards is echoed, but no
            // frame is recorded within 0.3 s.
            port.ClearTask();
            EngineLoop.Run(5);
            Run(port, port.SendBytes(new byte[] { 6 }));
            // A condition that is never true just pumps the loop for 0.3 s; the result is ignored.
            EngineLoop.RunUntil(() => false, 0.3f);
            Assert.Equal(2, frames.Count);
            port.ClosePort();
            Assert.False(port.IsOpen);
        }

        [Fact]
        public void WebsocketReceivesWholeTextAndLoopsEndWhenClearedOrReplaced()
        {
            var port = OpenSocket();
            var texts = new List<string>();
            string big = "a" + new string('中', 1000);
            Run(port, port.SendText(big));
            Run(port, port.ReceiveString(texts.Add, texts.Add, false));
            Assert.Equal(new[] { $"echo:{big} token=t42" }, texts);

            bool stringEnded = false;
            // Without the third argument, ReceiveString keeps looping until ClearTask. Wrap
            // records when it has ended.
            port.StartCoroutine(Wrap(port.ReceiveString(texts.Add, texts.Add), () => stringEnded = true));
            Run(port, port.SendText("ping"));
            Assert.True(EngineLoop.RunUntil(() => texts.Count == 2, 5f));
            port.ClearTask();
            Assert.True(EngineLoop.RunUntil(() => stringEnded, 5f));
            Assert.Equal("echo:ping token=t42", Assert.Single(texts.Skip(1)));

            port = OpenSocket();
            var frames = new List<string>();
            bool firstEnded = false;
            port.StartCoroutine(Wrap(port.ReceiveBytes(f => frames.Add("A" + f.Length), frames.Add), () => firstEnded = true));
            Run(port, port.SendBytes(new byte[] { 1 }));
            Assert.True(EngineLoop.RunUntil(() => frames.Count == 1, 5f));
            // Starting a second ReceiveBytes ends the first (firstEnded), so the next echo goes
            // only to B, giving "A1","B2".
            port.StartCoroutine(port.ReceiveBytes(f => frames.Add("B" + f.Length), frames.Add));
            Assert.True(EngineLoop.RunUntil(() => firstEnded, 5f));
            Run(port, port.SendBytes(new byte[] { 1, 2 }));
            Assert.True(EngineLoop.RunUntil(() => frames.Count == 2, 5f));
            Assert.Equal(new[] { "A1", "B2" }, frames);
            port.ClosePort();
        }

        [Fact]
        public void WebsocketFailuresNoServerAndClosedSocket()
        {
            var errors = new List<string>();
            var lost = new GameObject("Ws").AddComponent<WebsocketDataPort>();
            // Nothing listens on a fresh free port, so after 0.3 s of pumping the socket is still
            // not open, and a send reports the not-open message.
            lost.InitializePort($"ws://127.0.0.1:{MqttBroker.FreePort()}/ws", new Dictionary<string, string>());
            EngineLoop.RunUntil(() => false, 0.3f);
            Assert.False(lost.IsOpen);
            Run(lost, lost.SendText("x", null, errors.Add));
            Assert.Equal("WebSocket不存在或没有开启", errors.Single());

            var port = OpenSocket();
            var frames = new List<byte[]>();
            port.StartCoroutine(port.ReceiveBytes(frames.Add, errors.Add));
            // The server closes on "close", and the receive loop's error callback gets the close
            // status. Ten more frames add no errors, so the loop ended instead of repeating.
            Run(port, port.SendText("close"));
            Assert.True(EngineLoop.RunUntil(() => errors.Count == 2, 5f));
            Assert.Equal("WebSocket closed with status: NormalClosure", errors[1]);
            EngineLoop.Run(10);
            Assert.Equal(2, errors.Count);
            Assert.Empty(frames);
            // After the close, send and receive both report the same not-open message.
            Run(port, port.SendBytes(new byte[] { 1 }, null, errors.Add));
            Run(port, port.ReceiveString(null, errors.Add));
            Assert.Equal(new[] { "WebSocket不存在或没有开启", "WebSocket不存在或没有开启" }, errors.Skip(2));
        }
    }
}
