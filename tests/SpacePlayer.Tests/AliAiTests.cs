/*
 * Runs the AI and speech wormhole components end to end against a local HTTP and WebSocket server,
 * started anew for each test instance and stopped in Dispose. Each test builds a scene with
 * Scene<T> and wires an AiProbe to the wormhole's events. It then points the wormhole at an
 * endpoint through WormholeSrc.SetWormholeAPIConfig and a Cfg string, starts the transfer, and
 * pumps EngineLoop until the probe sees an ending or a result. The /api-ws/scripted route runs
 * whatever delegate the test stored in script, so a test can make the socket stall, fail or drop
 * at a chosen point. Errors gathers logged errors, and WithDataPath redirects saved files to a
 * temporary folder that SavedWav reads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.Events;
using Wormhole;
using Xunit;

namespace SpacePlayer.Tests
{
    /// <summary>Receives what the AI and audio wormholes drive, as the scene's listeners would.</summary>
    public class AiProbe : MonoBehaviour
    {
        /// <summary>
        /// Each list keeps, in arrival order, every string one wired event delivered. Tests compare
        /// string.Concat(parts) with the final answer to show the stream parts add up to it, with
        /// nothing lost or repeated.
        /// </summary>
        public readonly List<string> texts = new List<string>(), parts = new List<string>(), lasts = new List<string>();
        public readonly List<AudioClip> clips = new List<AudioClip>();
        /// <summary>
        /// Counters for the argument-less events; tests poll them inside EngineLoop.RunUntil, for
        /// example waiting for endings == 2 after a second question.
        /// </summary>
        public int firsts, endings;
        public void Text(string s) => texts.Add(s);
        public void Part(string s) => parts.Add(s);
        public void Last(string s) => lasts.Add(s);
        public void Clip(AudioClip c) => clips.Add(c);
        public void First() => firsts++;
        public void Ending() => endings++;

        /// <summary>Wires a wormhole's string events to this probe (null events are skipped).</summary>
        public AiProbe Wire(UnityEventBase allways = null, UnityEventBase part = null, UnityEventBase last = null, UnityEvent ending = null)
        {
            // Each event given gets a persistent listener, the kind a scene's serialized data
            // carries, so the wormhole reaches the probe the way it would reach a scene's
            // listener.
            if (allways != null) UnityEventTools.AddStringPersistentListener(allways, Text, "");
            if (part != null) UnityEventTools.AddStringPersistentListener(part, Part, "");
            if (last != null) UnityEventTools.AddStringPersistentListener(last, Last, "");
            // The ending event takes no argument, so it gets a void listener that only counts
            // calls.
            if (ending != null) UnityEventTools.AddVoidPersistentListener(ending, Ending);
            return this;
        }
    }

    /// <summary>The DashScope wormholes against the local DashScope replacement (stubs/Servers), hosted on 127.0.0.1.</summary>
    public class AliAiTests : SceneTest
    {
        /// <summary>
        /// One server per test instance; xUnit builds a new instance for each test, so every test
        /// gets its own port and routes.
        /// </summary>
        readonly WebApplication server;
        readonly string baseUrl;
        /// <summary>
        /// Read when a connection arrives, not when the route is mapped, so a test must set it
        /// before the wormhole connects and may replace it between two starts, as the microphone
        /// failure test does.
        /// </summary>
        Func<WebSocket, Task> script;   // what the DashScope socket at /api-ws/scripted says
        /// <summary>
        /// Overwritten by each new scripted connection; the reset test takes the raw TCP socket
        /// from it.
        /// </summary>
        HttpContext scripted;           // the request the scripted socket came with

        public AliAiTests()
        {
            // Port 0 lets the operating system choose a free port, so parallel test classes do not
            // collide.
            server = Servers.SpacePlayerServers.Build(new[] { "--urls", "http://127.0.0.1:0" });
            // The socket is accepted and handed to the current script; the using disposes it as
            // soon as the script returns or throws.
            server.Map("/api-ws/scripted", (RequestDelegate)(async c => { scripted = c; using var ws = await c.WebSockets.AcceptWebSocketAsync(); await script(ws); }));
            // Blocks synchronously because a constructor cannot await. The server must have
            // started before Urls is read, because only then does it hold the port actually bound.
            server.StartAsync().GetAwaiter().GetResult();
            baseUrl = server.Urls.First();
        }

        public override void Dispose()
        {
            base.Dispose();
            // The token cancels after one second, so a script still awaiting its socket cannot
            // hold the test's teardown open.
            server.StopAsync(new System.Threading.CancellationTokenSource(1000).Token).GetAwaiter().GetResult();   // open sockets are cut
            ((IDisposable)server).Dispose();
        }

        /// <summary>A source root with the wormhole under it, configured as WormholeSrc.SetWormholeAPIConfig does after start.</summary>
        static (T, AiProbe, WormholeSrc) Scene<T>(Action<T> inspector = null) where T : WormHoleBase
        {
            // The wormhole is parented under the WormholeSrc object, because SetWormholeAPIConfig
            // on that root is what hands it its endpoint.
            var src = new GameObject("Source").AddComponent<WormholeSrc>();
            var go = new GameObject(typeof(T).Name);
            go.transform.SetParent(src.transform);
            var wmh = go.AddComponent<T>();
            // Runs right after AddComponent and before the first engine step, so inspector values
            // such as voiceRecord or silenceThreshold are in place before the component's first
            // frame.
            inspector?.Invoke(wmh);
            var probe = new GameObject("Probe").AddComponent<AiProbe>();
            // One engine step, so the new components have had their first frame before the test
            // configures or starts them.
            EngineLoop.Step();
            return (wmh, probe, src);
        }

        /// <summary>The config JSON SetWormholeAPIConfig hands on: the replacement's endpoint (websocket ones as ws://), a key, a model.</summary>
        string Cfg(string path, string model = "qwen-plus") =>
            $"{{\"url\":\"{(path.StartsWith("/api-ws") ? "ws" + baseUrl.Substring(4) : baseUrl)}{path}\",\"apiKey\":\"sk-test\",\"model\":\"{model}\",\"workspace\":\"ws-local\"}}";

        /// <summary>Runs the body and returns the errors logged meanwhile (the body sees them as they come).</summary>
        static List<string> Errors(Action<List<string>> body)
        {
            var errors = new List<string>();
            // Keeps only LogType.Error messages, and only the message text, not the stack trace.
            // Warnings and plain logs are ignored.
            Application.LogCallback log = (c, s, t) => { if (t == LogType.Error) errors.Add(c); };
            Application.logMessageReceived += log;
            // The handler is removed in finally, so an assertion failing inside the body does not
            // leave it collecting errors from later tests.
            try { body(errors); } finally { Application.logMessageReceived -= log; }
            return errors;
        }

        /// <summary>Runs the body with Application.persistentDataPath in a fresh temp folder, removed afterwards.</summary>
        static void WithDataPath(Action body)
        {
            // A GUID in "N" format, 32 hex digits with no hyphens, keeps concurrent tests from
            // sharing a folder.
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "i9-" + Guid.NewGuid().ToString("N"));
            // The previous value is restored afterwards; if it was unset, null is restored, and
            // setting a variable to null removes it.
            var old = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", dir);
            try { body(); }
            finally
            {
                Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", old);
                // The folder is deleted before the caller's assertions run. That is why tests copy
                // what they need, such as wav, samples or seconds, out of the body first. The
                // existence check covers a run that saved nothing.
                if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir, true);
            }
        }

        /// <summary>The one WAV file the wormhole saved in its folder: rate, channels, bits and samples.</summary>
        static (int rate, int channels, int bits, float[] samples) SavedWav(string folder)
        {
            // Assert.Single fails unless the folder holds exactly one file, so a second recording,
            // or none, fails the test here.
            var b = System.IO.File.ReadAllBytes(Assert.Single(System.IO.Directory.GetFiles(System.IO.Path.Combine(Application.persistentDataPath, folder))));
            // Assumes the 44-byte canonical WAV header followed by 16-bit samples: 44 + 26460
            // bytes gives 13230 samples. An odd trailing byte is dropped by the integer division.
            var s = new float[(b.Length - 44) / 2];
            // Dividing by 32768 maps -32768..32767 onto -1 to just under 1.
            for (int i = 0; i < s.Length; i++) s[i] = BitConverter.ToInt16(b, 44 + 2 * i) / 32768f;
            // Canonical RIFF header offsets: channels as 2 bytes at 22, sample rate as 4 bytes at
            // 24, bits per sample as 2 bytes at 34.
            return (BitConverter.ToInt32(b, 24), BitConverter.ToInt16(b, 22), BitConverter.ToInt16(b, 34), s);
        }

        /// <summary>For the scripted socket: Send a DashScope event (JSON text) or PCM audio (bytes), Receive the client's next frame, Drain until its close and answer it.</summary>
        static Task Send(WebSocket ws, object frame) => frame is string s ? ws.SendAsync(System.Text.Encoding.UTF8.GetBytes(s), WebSocketMessageType.Text, true, default)
            : ws.SendAsync((byte[])frame, WebSocketMessageType.Binary, true, default);
        /// <summary>
        /// A minimal event frame: only header.event varies, the task id is fixed, and the payload
        /// is empty. The doubled braces are literal braces in the interpolated string.
        /// </summary>
        static string Event(string ev) => $"{{\"header\":{{\"task_id\":\"t1\",\"event\":\"{ev}\"}},\"payload\":{{}}}}";
        /// <summary>
        /// A fresh 64 KiB buffer on each call whose contents are discarded; callers only look at
        /// MessageType. A larger frame would arrive as several receive results, each counted as one
        /// Receive.
        /// </summary>
        static Task<WebSocketReceiveResult> Receive(WebSocket ws) => ws.ReceiveAsync(new byte[65536], default);
        static async Task Drain(WebSocket ws)
        {
            // Reads and drops frames until the client's close frame, then sends the close reply
            // that completes the handshake.
            while ((await Receive(ws)).MessageType != WebSocketMessageType.Close) { }
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
        }

        /// <summary>Sets a private inspector field, as the scene's serialized data does.</summary>
        static void Inspector(object component, string field, object value) =>
            component.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(component, value);

        [Fact]
        public void ChatAnswersTheQuestion()
        {
            var (chat, probe, src) = Scene<WmhQStringToAStringByAli>();
            probe.Wire(last: chat.drivingEventByLastDatum, ending: chat.endingEvent);
            src.SetWormholeAPIConfig(chat.GetAIWormholeType(), Cfg("/compatible-mode/v1/chat/completions"));
            // The question has 5 characters, and the expected answer quotes it back and states
            // that count.
            chat.StartTransData("今天星期几");
            // RunUntil returns false when the condition never holds within its limit, so a
            // wormhole that never ends fails the assertion instead of hanging the run.
            Assert.True(EngineLoop.RunUntil(() => probe.endings > 0, 8));
            // A non-streaming chat delivers the answer once, as the last datum.
            Assert.Equal(new[] { "你问的是「今天星期几」，共5个字。" }, probe.lasts);
        }

        [Fact]
        public void ChatStreamDrivesRunningTextPartsAndFinalText()
        {
            var (chat, probe, src) = Scene<WmhQStringToAStringStreamByAli>();
            probe.Wire(chat.drivingEventAllways, chat.drivingEventAllwaysByStreamStringPart, chat.drivingEventByLastDatum, chat.endingEvent);
            src.SetWormholeAPIConfig(chat.GetAIWormholeType(), Cfg("/compatible-mode/v1/chat/completions"));
            chat.StartTransData("天空为什么是蓝色的");
            Assert.True(EngineLoop.RunUntil(() => probe.endings > 0, 8));
            const string answer = "你问的是「天空为什么是蓝色的」，共9个字。";
            Assert.Equal(new[] { answer }, probe.lasts);
            // The stream parts joined in order must equal the final text exactly.
            Assert.Equal(answer, string.Concat(probe.parts));
            // The running-text event ends on the whole answer, so each running value builds on the
            // parts received so far.
            Assert.Equal(answer, probe.texts.Last());
        }

        [Fact]
        public void AgentKeepsSessionAndRecordsUsage()
        {
            var (agent, probe, src) = Scene<WmhQStringToAStringStreamByAliAgent>();
            probe.Wire(agent.drivingEventAllways, agent.drivingEventAllwaysByStreamStringPart, agent.drivingEventByLastDatum, agent.endingEvent);
            var records = new List<AIRequestRecord>();
            // Collects one AIRequestRecord per request the wormhole makes; the assertion below
            // expects exactly two.
            src.onAIRequestRecordToSrcCallback = records.Add;
            src.SetWormholeAPIConfig(agent.GetAIWormholeType(), Cfg("/api/v1/apps/app42/completion"));
            agent.StartTransData("我叫小明");
            Assert.True(EngineLoop.RunUntil(() => probe.endings == 1, 8));
            // Asked only after the first answer ended (endings == 1), so the second reply can cite
            // the first question, which shows the session was kept.
            agent.StartTransData("我叫什么");
            Assert.True(EngineLoop.RunUntil(() => probe.endings == 2, 8));
            Assert.Equal(new[] { "智能体app42收到第1个问题「我叫小明」，这是本次会话的第一个问题。",
                "智能体app42收到第2个问题「我叫什么」，本次会话之前你问过：「我叫小明」。" }, probe.lasts);
            // The parts of both answers, concatenated, equal the two final texts in order, so the
            // second stream starts clean after the first.
            Assert.Equal(probe.lasts[0] + probe.lasts[1], string.Concat(probe.parts));
            Assert.Equal(2, records.Count);
            // The prompt tokens are 4, the length of the second question, and the completion
            // tokens equal the second answer's length in characters.
            Assert.Equal(("qwen-plus", 4, probe.lasts[1].Length), (records[1].ModelId, records[1].PromptTokens, records[1].CompletionTokens));
        }

        [Fact]
        public void StreamChatAndAgentTestModeEndsBeforeRealAnswers()
        {
            var (chat, chatProbe, chatSrc) = Scene<WmhQStringToAStringStreamByAli>();
            var (agent, agentProbe, agentSrc) = Scene<WmhQStringToAStringStreamByAliAgent>();
            chatProbe.Wire(chat.drivingEventAllways, chat.drivingEventAllwaysByStreamStringPart, chat.drivingEventByLastDatum, chat.endingEvent);
            agentProbe.Wire(agent.drivingEventAllways, agent.drivingEventAllwaysByStreamStringPart, agent.drivingEventByLastDatum, agent.endingEvent);
            chat.StartTransData("你好");   // no url, key or model yet: test mode
            agent.StartTransData("你好");
            // Both wormholes must produce their test-mode output before any endpoint is
            // configured.
            Assert.True(EngineLoop.RunUntil(() => chatProbe.lasts.Count > 0 && agentProbe.lasts.Count > 0, 8));
            chatSrc.SetWormholeAPIConfig(chat.GetAIWormholeType(), Cfg("/compatible-mode/v1/chat/completions"));
            agentSrc.SetWormholeAPIConfig(agent.GetAIWormholeType(), Cfg("/api/v1/apps/app42/completion"));
            chat.StartTransData("天空为什么是蓝色的");
            agent.StartTransData("我叫小明");
            Assert.True(EngineLoop.RunUntil(() => chatProbe.endings > 0 && agentProbe.endings > 0, 8));
            foreach (var (probe, answer) in new[] { (chatProbe, "你问的是「天空为什么是蓝色的」，共9个字。"), (agentProbe, "智能体app42收到第1个问题「我叫小明」，这是本次会话的第一个问题。") })
            {
                // The first final text is the test-mode notice.
                Assert.StartsWith("当前为测试模式", probe.lasts[0]);
                // Exactly one real answer follows the notice once the endpoint is set.
                Assert.Equal(answer, probe.lasts.Skip(1).Single());
                // The parts hold only the real answer, so the test-mode notice never reached the
                // stream-part event.
                Assert.Equal(answer, string.Concat(probe.parts));
                Assert.Equal(answer, probe.texts.Last());
            }
        }

        [Fact]
        public void StreamChatAndAgentHttpErrorIsReportedNotAnswered()
        {
            var (chat, chatProbe, chatSrc) = Scene<WmhQStringToAStringStreamByAli>();
            var (agent, agentProbe, agentSrc) = Scene<WmhQStringToAStringStreamByAliAgent>();
            chatProbe.Wire(last: chat.drivingEventByLastDatum, ending: chat.endingEvent);
            agentProbe.Wire(last: agent.drivingEventByLastDatum, ending: agent.endingEvent);
            var failures = new List<string>();
            // Only the agent's source has a failure callback; the assertion below expects exactly
            // one failure, containing 400.
            agentSrc.onAIRequestFailedCallback = failures.Add;
            chatSrc.SetWormholeAPIConfig(chat.GetAIWormholeType(), Cfg("/api/v1/apps/app42/completion"));     // each is given the other's endpoint: 400
            agentSrc.SetWormholeAPIConfig(agent.GetAIWormholeType(), Cfg("/compatible-mode/v1/chat/completions"));
            var errors = Errors(_ =>
            {
                chat.StartTransData("你好");
                agent.StartTransData("你好");
                // The ending still fires after an HTTP error, so callers waiting on endingEvent
                // are released.
                Assert.True(EngineLoop.RunUntil(() => chatProbe.endings > 0 && agentProbe.endings > 0, 8));
            });
            // Neither wormhole delivered a final answer.
            Assert.Empty(chatProbe.lasts.Concat(agentProbe.lasts));
            // Each wormhole logs its own 400 error, two in all.
            Assert.Equal(2, errors.Count(e => e.Contains("400")));
            Assert.Contains("400", Assert.Single(failures));
        }

        [Fact]
        public void TextToSpeechPlaysSpokenPcmAndRecordsWav()
        {
            (int rate, int channels, int bits, float[] samples) wav = default;
            WithDataPath(() =>
            {
                // voiceRecord is set before the first frame, so the played speech is also written
                // as a WAV file.
                var (tts, probe, src) = Scene<WmhStringToSoundByAli>(t => t.voiceRecord = true);
                UnityEventTools.AddVoidPersistentListener(tts.drivingEventByFirstDatum, probe.First);
                UnityEventTools.AddObjectPersistentListener<AudioClip>(tts.drivingEventAllways, probe.Clip, null);
                UnityEventTools.AddVoidPersistentListener(tts.endingEvent, probe.Ending);
                src.SetWormholeAPIConfig(tts.GetAIWormholeType(), Cfg("/api-ws/v1/inference", "cosyvoice-v1"));
                tts.StartTransData("你好世界");
                var source = tts.GetComponent<AudioSource>();
                // Playback must start first; the ending below is expected only after the clip has
                // played to its end.
                Assert.True(EngineLoop.RunUntil(() => source.isPlaying, 8));
                Assert.True(EngineLoop.RunUntil(() => probe.endings > 0, 8));   // played to the end
                Assert.Equal(1, probe.firsts);
                // All the speech for one text arrives as a single clip.
                var clip = Assert.Single(probe.clips);
                var played = new float[clip.samples];
                clip.GetData(played, 0);
                Assert.Equal(22050, clip.frequency);
                // A peak above 0.1 shows real audio, not silence.
                Assert.True(played.Max(Math.Abs) > 0.1f);
                // Read inside WithDataPath, before the temporary folder is deleted.
                wav = SavedWav("TFWormholeRealVoice");
            });
            Assert.Equal((22050, 1, 16), (wav.rate, wav.channels, wav.bits));
            // At 22050 Hz this is 1 to 3 seconds of saved speech.
            Assert.InRange(wav.samples.Length / 22050f, 1f, 3f);
            Assert.True(wav.samples.Max(Math.Abs) > 0.1f);
        }

        [Fact]
        public void TextToSpeechTaskFailedEndsTheTransfer()
        {
            var (tts, probe, src) = Scene<WmhStringToSoundByAli>();
            UnityEventTools.AddVoidPersistentListener(tts.drivingEventByFirstDatum, probe.First);
            UnityEventTools.AddVoidPersistentListener(tts.endingEvent, probe.Ending);
            src.SetWormholeAPIConfig(tts.GetAIWormholeType(), Cfg("/api-ws/v1/inference", "cosyvoice-v1"));
            tts.StartTransData(new string('长', 2001));   // the service takes at most 2000 characters in one text
            Assert.True(EngineLoop.RunUntil(() => probe.endings > 0, 8));
            // No first-datum event: nothing was spoken.
            Assert.Equal(0, probe.firsts);
            // No clip was ever assigned to the AudioSource.
            Assert.Null(tts.GetComponent<AudioSource>().clip);
        }

        [Fact]
        public void TextToSpeechSpeaksASingleCharacter()
        {
            var (tts, probe, src) = Scene<WmhStringToSoundByAli>();
            UnityEventTools.AddObjectPersistentListener<AudioClip>(tts.drivingEventAllways, probe.Clip, null);
            probe.Wire(ending: tts.endingEvent);
            src.SetWormholeAPIConfig(tts.GetAIWormholeType(), Cfg("/api-ws/v1/inference", "cosyvoice-v1"));
            tts.StartTransData("好");
            Assert.True(EngineLoop.RunUntil(() => probe.endings > 0, 8));
            // Even one character yields exactly one clip.
            Assert.Single(probe.clips);
        }

        [Fact]
        public void TextToSpeechEndsWhenTheConnectionDropsBeforeAnyAudio()
        {
            var (tts, probe, src) = Scene<WmhStringToSoundByAli>();
            probe.Wire(ending: tts.endingEvent);
            src.SetWormholeAPIConfig(tts.GetAIWormholeType(), Cfg("/api-ws/scripted", "cosyvoice-v1"));
            // Reads the run-task frame, acknowledges it, then aborts without a close frame or any
            // audio.
            script = async ws => { await Receive(ws); await Send(ws, Event("task-started")); ws.Abort(); };
            tts.StartTransData("你好");
            Assert.True(EngineLoop.RunUntil(() => probe.endings == 1, 8));
        }

        [Fact]
        public void SpeechWormholesEndWhenTheRunTaskCannotBeSent()
        {
            // Captured by the script and replaced before each start, so each connection signals
            // the round that opened it.
            TaskCompletionSource reset = null;
            script = async ws =>
            {
                await Task.Delay(300);   // connected; then the connection is reset
                // Kestrel's connection socket feature gives the raw TCP socket under the
                // WebSocket.
                var socket = scripted.Features.Get<Microsoft.AspNetCore.Connections.Features.IConnectionSocketFeature>().Socket;
                // A linger of zero seconds makes Close send a TCP reset instead of an orderly
                // shutdown.
                socket.LingerState = new System.Net.Sockets.LingerOption(true, 0);
                socket.Close();
                reset.SetResult();
            };
            var (tts, p1, s1) = Scene<WmhStringToSoundByAli>();
            var (asr, p2, s2) = Scene<WmhMicrophoneToStringByAli>();
            p1.Wire(ending: tts.endingEvent); p2.Wire(ending: asr.endingEvent);
            s1.SetWormholeAPIConfig(tts.GetAIWormholeType(), Cfg("/api-ws/scripted", "cosyvoice-v1"));
            s2.SetWormholeAPIConfig(asr.GetAIWormholeType(), Cfg("/api-ws/scripted"));
            void StartThenReset(Action start)
            {
                reset = new TaskCompletionSource();
                start();
                // Waits up to 5 s for the script to reset the connection.
                Assert.True(reset.Task.Wait(5000));
                // Gives the reset time to reach the client before the engine loop is pumped.
                System.Threading.Thread.Sleep(300);
            }
            var errors = Errors(_ =>
            {
                for (int i = 1; i <= 2; i++)   // ended; the entry is open again and connects anew
                {
                    StartThenReset(() => tts.StartTransData("你好"));
                    // endings == i: each round ends exactly once more, so the wormhole neither
                    // hangs nor ends twice.
                    Assert.True(EngineLoop.RunUntil(() => p1.endings == i, 5));
                    StartThenReset(() => asr.StartTransData());
                    Assert.True(EngineLoop.RunUntil(() => p2.endings == i, 5));
                }
            });
            // The text-to-speech wormhole's error message.
            Assert.Contains(errors, e => e.StartsWith("Error sending run-task instruction"));
            // The microphone wormhole's own error message for the same failure.
            Assert.Contains(errors, e => e.StartsWith("启动指令发送失败"));
            // A failed start must not leave the microphone recording.
            Assert.False(Microphone.IsRecording(null));
        }

        [Fact]
        public void TextToSpeechPlaysOnOverAPauseInTheAudio()
        {
            // 13230 samples of a sine with amplitude 8000, 26460 bytes as 16-bit PCM; 13230
            // samples at 22050 Hz is 0.6 s.
            var pcm = Enumerable.Range(0, 13230).SelectMany(i => BitConverter.GetBytes((short)(8000 * Math.Sin(i / 4.0)))).ToArray();   // 0.6 s
            script = async ws =>
            {
                await Receive(ws);   // run-task
                await Send(ws, Event("task-started"));
                // The first 13230 bytes are the first 6615 samples, 0.3 s.
                await Send(ws, pcm[..13230]);
                await Task.Delay(600);   // the network stalls
                // The remaining 13230 bytes, the second 0.3 s.
                await Send(ws, pcm[13230..]);
                await Send(ws, Event("task-finished"));
                await Drain(ws);
            };
            int samples = 0;
            WithDataPath(() =>
            {
                var (tts, probe, src) = Scene<WmhStringToSoundByAli>(t => t.voiceRecord = true);
                UnityEventTools.AddVoidPersistentListener(tts.endingEvent, probe.Ending);
                src.SetWormholeAPIConfig(tts.GetAIWormholeType(), Cfg("/api-ws/scripted", "cosyvoice-v1"));
                tts.StartTransData("你好，世界");
                Assert.True(EngineLoop.RunUntil(() => probe.endings > 0, 8));
                samples = SavedWav("TFWormholeRealVoice").samples.Length;
            });
            // 13230 samples saved means both halves arrived and were written.
            Assert.Equal(13230, samples);   // the audio after the pause was received too
        }

        [Fact]
        public void TextToSpeechStreamSpeaksRunAndContinuedText()
        {
            float seconds = 0;
            WithDataPath(() =>
            {
                var (tts, probe, src) = Scene<WmhStringToSoundStreamByAliCosy>(t => t.voiceRecord = true);
                UnityEventTools.AddVoidPersistentListener(tts.drivingEventByFirstDatum, probe.First);
                UnityEventTools.AddObjectPersistentListener<AudioClip>(tts.drivingEventAllways, probe.Clip, null);
                UnityEventTools.AddVoidPersistentListener(tts.endingEvent, probe.Ending);
                src.SetWormholeAPIConfig(tts.GetAIWormholeType(), Cfg("/api-ws/v1/inference", "cosyvoice-v2"));
                tts.StartTransData("你好世界");
                var source = tts.GetComponent<AudioSource>();
                Assert.True(EngineLoop.RunUntil(() => source.isPlaying, 8));   // run-task spoke the first text
                tts.StartTransData("你好");                                        // sent with continue-task 3 s after run-task
                // Runs the loop for 4.5 s; the condition is never true, so the result is ignored.
                EngineLoop.RunUntil(() => false, 4.5f);
                tts.EndTransData();                                              // interrupts: finish-task, playback stops
                Assert.True(EngineLoop.RunUntil(() => probe.endings > 0, 8));
                Assert.Equal(1, probe.firsts);
                // The speech for both texts is played as one 22050 Hz clip.
                Assert.Equal(22050, Assert.Single(probe.clips).frequency);
                seconds = SavedWav("TFWormholeStringToVoice").samples.Length / 22050f;
            });
            Assert.InRange(seconds, 2.3f, 4f);   // both texts' speech (about 1.7 s and 1.1 s) was received
        }

        [Fact]
        public void TextToSpeechStreamTaskFailedResetsOnInterrupt()
        {
            var (tts, probe, src) = Scene<WmhStringToSoundStreamByAliCosy>();
            UnityEventTools.AddVoidPersistentListener(tts.endingEvent, probe.Ending);
            src.SetWormholeAPIConfig(tts.GetAIWormholeType(), Cfg("/api-ws/v1/inference", "qwen-plus"));   // no speech model
            var errors = Errors(e =>
            {
                tts.StartTransData("你好");
                // The body sees the error list as it grows, so it can wait for the first logged
                // error.
                Assert.True(EngineLoop.RunUntil(() => e.Count > 0, 8));
            });
            // Exactly one error was logged, and it names the missing model.
            Assert.Contains("ModelNotFound", errors.Single());   // task-failed is logged; it keeps waiting for text
            // The failed task did not end the transfer.
            Assert.Equal(0, probe.endings);
            tts.EndTransData();                                  // finish-task is refused too, and now ends it
            Assert.True(EngineLoop.RunUntil(() => probe.endings > 0, 8));
            // No speech was ever assigned to the AudioSource.
            Assert.Null(tts.GetComponent<AudioSource>().clip);
        }

        [Fact]
        public void TextToSpeechStreamPlaysSpeechShorterThanASecond()
        {
            var (tts, probe, src) = Scene<WmhStringToSoundStreamByAliCosy>();
            UnityEventTools.AddVoidPersistentListener(tts.drivingEventByFirstDatum, probe.First);
            UnityEventTools.AddVoidPersistentListener(tts.endingEvent, probe.Ending);
            src.SetWormholeAPIConfig(tts.GetAIWormholeType(), Cfg("/api-ws/v1/inference", "cosyvoice-v2"));
            tts.StartTransData("你");   // about 0.7 s of speech
            var source = tts.GetComponent<AudioSource>();
            // The limit is 20 because playback waits for finish-task, sent only after 6 s without
            // text.
            Assert.True(EngineLoop.RunUntil(() => source.isPlaying, 20));   // once finish-task (no text for 6 s) is answered by task-finished
            Assert.True(EngineLoop.RunUntil(() => probe.endings > 0, 8));
            Assert.Equal(1, probe.firsts);
        }

        [Fact]
        public void MicrophoneSpeechIsRecognisedUntilSilence()
        {
            var (asr, probe, src) = Scene<WmhMicrophoneToStringByAli>(m => { m.silenceThreshold = 0.5f; m.silenceDuration = 1; });  // the 0.3 tone counts as silence
            // Running text and final text are wired; there are no stream parts.
            probe.Wire(asr.drivingEventAllways, null, asr.drivingEventByLastDatum);
            // The recorded audio is delivered as a clip when the transfer ends.
            UnityEventTools.AddObjectPersistentListener<AudioClip>(asr.drivingAudioClipEventByEndingTransData, probe.Clip, null);
            src.SetWormholeAPIConfig(asr.GetAIWormholeType(), Cfg("/api-ws/v1/inference"));
            asr.StartTransData();
            Assert.True(EngineLoop.RunUntil(() => probe.lasts.Count > 0, 8));
            var clip = Assert.Single(probe.clips);
            // Recognition audio is 16 kHz.
            Assert.Equal(16000, clip.frequency);
            // Between 1 and 2 seconds, consistent with the 1 s silenceDuration.
            Assert.InRange(clip.length, 1f, 2f);
            // 0.212 is 0.3/√2, the root mean square of a sine of amplitude 0.3. The length is
            // reported with two decimals, the second one 0.
            Assert.Matches(@"^收到音频 1\.\d0 秒, 平均音量 0\.212$", probe.lasts.Single());
            // GetResult returns the same text the final event delivered.
            Assert.Equal(asr.GetResult(), probe.lasts[0]);
            // Running text reported 0.50 s while the recording was still going.
            Assert.Contains(probe.texts, t => t.StartsWith("收到音频 0.50 秒"));   // running text while it listened
        }

        [Fact]
        public void MicrophoneRecordingHoldsOnlyItsSession()
        {
            var seconds = new List<float>();
            WithDataPath(() =>
            {
                // voiceRecord saves each session's audio; the silence settings end each session
                // after about a second.
                var (asr, probe, src) = Scene<WmhMicrophoneToStringByAli>(m => { m.silenceThreshold = 0.5f; m.silenceDuration = 1; m.voiceRecord = true; });
                probe.Wire(last: asr.drivingEventByLastDatum);
                src.SetWormholeAPIConfig(asr.GetAIWormholeType(), Cfg("/api-ws/v1/inference"));
                for (int i = 1; i <= 2; i++)
                {
                    asr.StartTransData();
                    // The next session starts only after the previous one gave its final text.
                    Assert.True(EngineLoop.RunUntil(() => probe.lasts.Count == i, 8));
                }
                foreach (var f in System.IO.Directory.GetFiles(System.IO.Path.Combine(Application.persistentDataPath, "TFWormholeRealVoice")))
                    seconds.Add((new System.IO.FileInfo(f).Length - 44) / 2 / 16000f);
            });
            Assert.Equal(2, seconds.Count);
            Assert.All(seconds, s => Assert.InRange(s, 1f, 2f));   // each about as long as its session
        }

        [Fact]
        public void MicrophoneEndsWhenTheTaskFailsOrTheConnectionDrops()
        {
            var (asr, probe, src) = Scene<WmhMicrophoneToStringByAli>();
            probe.Wire(last: asr.drivingEventByLastDatum, ending: asr.endingEvent);
            src.SetWormholeAPIConfig(asr.GetAIWormholeType(), Cfg("/api-ws/scripted"));
            // The task fails right after run-task; the script then waits for the client's close.
            script = async ws => { await Receive(ws); await Send(ws, Event("task-failed")); await Drain(ws); };
            asr.StartTransData();
            Assert.True(EngineLoop.RunUntil(() => probe.endings == 1, 8));
            // Replaced before the second start, so the next connection gets the dropping script.
            script = async ws =>
            {
                await Receive(ws);
                await Send(ws, Event("task-started"));
                // Three audio frames reach the server before the connection is aborted.
                for (int i = 0; i < 3; i++) await Receive(ws);   // audio
                ws.Abort();
            };
            asr.StartTransData();   // the entry is open again
            // The second ending must also leave the microphone stopped.
            Assert.True(EngineLoop.RunUntil(() => probe.endings == 2 && !Microphone.IsRecording(null), 8));
            // Neither failure produced a final text.
            Assert.Empty(probe.lasts);
        }

        [Fact]
        public void SpeechWormholesEndWhenTheSocketDoesNotOpenAndStartAgain()
        {
            var (tts, p1, s1) = Scene<WmhStringToSoundByAli>();
            var (cosy, p2, s2) = Scene<WmhStringToSoundStreamByAliCosy>();
            var (asr, p3, s3) = Scene<WmhMicrophoneToStringByAli>(m => { m.silenceThreshold = 0.5f; m.silenceDuration = 1; });
            UnityEventTools.AddVoidPersistentListener(tts.drivingEventByFirstDatum, p1.First);
            UnityEventTools.AddVoidPersistentListener(cosy.drivingEventByFirstDatum, p2.First);
            p1.Wire(ending: tts.endingEvent); p2.Wire(ending: cosy.endingEvent); p3.Wire(last: asr.drivingEventByLastDatum, ending: asr.endingEvent);
            void Config(string path)
            {
                s1.SetWormholeAPIConfig(tts.GetAIWormholeType(), Cfg(path, "cosyvoice-v1"));
                s2.SetWormholeAPIConfig(cosy.GetAIWormholeType(), Cfg(path, "cosyvoice-v2"));
                s3.SetWormholeAPIConfig(asr.GetAIWormholeType(), Cfg(path));
            }
            void StartAll() { tts.StartTransData("你好"); cosy.StartTransData("你好"); asr.StartTransData(); }
            Config("/api-ws/v1/none");   // no socket there
            StartAll();
            Assert.True(EngineLoop.RunUntil(() => p1.endings > 0 && p2.endings > 0 && p3.endings > 0, 20));   // each gave up after 10 s
            Config("/api-ws/v1/inference");
            StartAll();
            // After giving up, all three start again: the speech wormholes play and the microphone
            // wormhole recognises.
            Assert.True(EngineLoop.RunUntil(() => p1.firsts > 0 && p2.firsts > 0 && p3.lasts.Count > 0, 10));
        }

        [Fact]
        public void SpeechWormholesLeaveTestModeAfterItsOutput()
        {
            // A one-second clip (22050 samples at 22050 Hz) registered under the name test mode
            // plays.
            Resources.Register("WmhTestModeTips", AudioClip.Create("Tips", 22050, 1, 22050, false));
            try
            {
                var (tts, p1, _) = Scene<WmhStringToSoundByAli>();
                var (cosy, p2, _) = Scene<WmhStringToSoundStreamByAliCosy>();
                UnityEventTools.AddObjectPersistentListener<AudioClip>(tts.drivingEventAllways, p1.Clip, null);
                UnityEventTools.AddObjectPersistentListener<AudioClip>(cosy.drivingEventAllways, p2.Clip, null);
                tts.StartTransData("你好"); cosy.StartTransData("你好");   // no url or key: the tips are played
                Assert.True(EngineLoop.RunUntil(() => p1.clips.Count > 0 && p2.clips.Count > 0, 8));
                // Reset after the tips have been delivered, then 5 s of frames.
                tts.Reset(); cosy.Reset();
                EngineLoop.Run(5);
                // Still one clip each, so the reset did not play the tips again.
                Assert.Single(p1.clips); Assert.Single(p2.clips);
            }
            finally { Resources.Register("WmhTestModeTips", null); }

            // No endpoint yet, so this first start runs in test mode.
            var (asr, probe, src) = Scene<WmhMicrophoneToStringByAli>(m => { m.silenceThreshold = 0.5f; m.silenceDuration = 1; });
            probe.Wire(last: asr.drivingEventByLastDatum);
            asr.StartTransData();
            Assert.True(EngineLoop.RunUntil(() => probe.lasts.Count == 1, 8));   // the test mode's text
            src.SetWormholeAPIConfig(asr.GetAIWormholeType(), Cfg("/api-ws/v1/inference"));
            asr.StartTransData();
            Assert.True(EngineLoop.RunUntil(() => probe.lasts.Count == 2, 8));
            Assert.Matches(@"^收到音频 1\.\d0 秒", probe.lasts[1]);   // the final text, not the first running one
        }

        [Fact]
        public void AudioFileIsTranscribedInTheInspectorLanguage()
        {
            var wav = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "i9-" + Guid.NewGuid().ToString("N") + ".wav");
            // 24000 samples at 16000 Hz is 1.5 s of a 440 Hz sine with amplitude 0.5.
            SoundUtility.SaveWav(wav, Enumerable.Range(0, 24000).Select(i => (float)(0.5 * Math.Sin(2 * Math.PI * 440 * i / 16000.0))).ToArray(), 16000);
            try
            {
                var (asr, probe, src) = Scene<WmhAudioFileUrlToStringByAliSenseVoice>(a =>
                    Inspector(a, "languageType", WmhAudioFileUrlToStringByAliSenseVoice.LanguageType.English));
                probe.Wire(last: asr.drivingEventByLastDatum);
                src.SetWormholeAPIConfig(asr.GetAIWormholeType(), Cfg("/api/v1/services/audio/asr/transcription", "sensevoice-v1"));
                asr.StartTransData(new Uri(wav).AbsoluteUri);
                Assert.True(EngineLoop.RunUntil(() => probe.lasts.Count > 0, 8));
                // 1.50 s is 24000/16000, and 0.354 is 0.5/√2, the root mean square of the written
                // sine.
                Assert.Equal("heard 1.50 s of audio, mean loudness 0.354", probe.lasts.Single());   // <|en|>… tags stripped
            }
            finally { System.IO.File.Delete(wav); }
        }

        [Fact]
        public void AudioFileTranscriptionFailedTaskEndsWithoutText()
        {
            var (asr, probe, src) = Scene<WmhAudioFileUrlToStringByAliSenseVoice>();
            probe.Wire(last: asr.drivingEventByLastDatum, ending: asr.endingEvent);
            // The paraformer-v2 model on the same transcription endpoint.
            src.SetWormholeAPIConfig(asr.GetAIWormholeType(), Cfg("/api/v1/services/audio/asr/transcription", "paraformer-v2"));
            asr.StartTransData($"{baseUrl}/no-such-recording.wav");   // the service cannot download it: task FAILED
            Assert.True(EngineLoop.RunUntil(() => probe.endings > 0, 8));
            // The failed task ends the transfer without any final text.
            Assert.Empty(probe.lasts);
        }

        [Fact]
        public void ChatHttpErrorEndsWithoutAnswer()
        {
            var (chat, probe, src) = Scene<WmhQStringToAStringByAli>();
            probe.Wire(last: chat.drivingEventByLastDatum, ending: chat.endingEvent);
            src.SetWormholeAPIConfig(chat.GetAIWormholeType(), Cfg("/api/v1/apps/app42/completion"));   // an agent app's endpoint takes no chat messages
            var errors = Errors(_ =>
            {
                chat.StartTransData("你好");
                Assert.True(EngineLoop.RunUntil(() => probe.endings > 0, 8));
            });
            Assert.Empty(probe.lasts);
            // Exactly one error was logged, and it carries the 400 status.
            Assert.Contains("400", errors.Single());
        }

        [Fact]
        public void ChatWithoutUrlOrKeyRunsInTestMode()
        {
            var (chat, probe, _) = Scene<WmhQStringToAStringByAli>();
            probe.Wire(last: chat.drivingEventByLastDatum);
            // Started with no endpoint configured at all.
            chat.StartTransData("你好");
            Assert.True(EngineLoop.RunUntil(() => probe.lasts.Count > 0, 8));
            // The only final text is the test-mode notice.
            Assert.StartsWith("当前为测试模式", probe.lasts.Single());
        }
    }
}
