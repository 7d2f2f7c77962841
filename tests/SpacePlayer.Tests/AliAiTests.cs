using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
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
        public readonly List<string> texts = new List<string>(), parts = new List<string>(), lasts = new List<string>();
        public readonly List<AudioClip> clips = new List<AudioClip>();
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
            if (allways != null) UnityEventTools.AddStringPersistentListener(allways, Text, "");
            if (part != null) UnityEventTools.AddStringPersistentListener(part, Part, "");
            if (last != null) UnityEventTools.AddStringPersistentListener(last, Last, "");
            if (ending != null) UnityEventTools.AddVoidPersistentListener(ending, Ending);
            return this;
        }
    }

    /// <summary>The DashScope wormholes against the local DashScope replacement (stubs/Servers), hosted on 127.0.0.1.</summary>
    public class AliAiTests : SceneTest
    {
        readonly WebApplication server;
        readonly string baseUrl;

        public AliAiTests()
        {
            server = Servers.SpacePlayerServers.Build(new[] { "--urls", "http://127.0.0.1:0" });
            server.StartAsync().GetAwaiter().GetResult();
            baseUrl = server.Urls.First();
        }

        public override void Dispose()
        {
            base.Dispose();
            server.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)server).Dispose();
        }

        /// <summary>A source root with the wormhole under it, configured as WormholeSrc.SetWormholeAPIConfig does after start.</summary>
        static (T, AiProbe, WormholeSrc) Scene<T>() where T : WormHoleBase
        {
            var src = new GameObject("Source").AddComponent<WormholeSrc>();
            var go = new GameObject(typeof(T).Name);
            go.transform.SetParent(src.transform);
            var wmh = go.AddComponent<T>();
            var probe = new GameObject("Probe").AddComponent<AiProbe>();
            EngineLoop.Step();
            return (wmh, probe, src);
        }

        string Cfg(string path, string model = "qwen-plus", string key = "sk-test") =>
            $"{{\"url\":\"{baseUrl}{path}\",\"apiKey\":\"{key}\",\"model\":\"{model}\",\"workspace\":\"ws-local\"}}";

        [Fact]
        public void ChatAnswersTheQuestion()
        {
            var (chat, probe, src) = Scene<WmhQStringToAStringByAli>();
            probe.Wire(last: chat.drivingEventByLastDatum, ending: chat.endingEvent);
            src.SetWormholeAPIConfig(chat.GetAIWormholeType(), Cfg("/compatible-mode/v1/chat/completions"));
            chat.StartTransData("今天星期几");
            Assert.True(EngineLoop.RunUntil(() => probe.endings > 0, 3));
            Assert.Equal(new[] { "你问的是「今天星期几」，共5个字。" }, probe.lasts);
        }

        [Fact]
        public void ChatStreamDrivesRunningTextPartsAndFinalText()
        {
            var (chat, probe, src) = Scene<WmhQStringToAStringStreamByAli>();
            probe.Wire(chat.drivingEventAllways, chat.drivingEventAllwaysByStreamStringPart, chat.drivingEventByLastDatum, chat.endingEvent);
            src.SetWormholeAPIConfig(chat.GetAIWormholeType(), Cfg("/compatible-mode/v1/chat/completions"));
            chat.StartTransData("天空为什么是蓝色的");
            Assert.True(EngineLoop.RunUntil(() => probe.endings > 0, 4));
            const string answer = "你问的是「天空为什么是蓝色的」，共9个字。";
            Assert.Equal(new[] { answer }, probe.lasts);
            Assert.Equal(answer, string.Concat(probe.parts));
            Assert.Equal(answer, probe.texts.Last());
        }

        [Fact]
        public void AgentKeepsSessionAndRecordsUsage()
        {
            var (agent, probe, src) = Scene<WmhQStringToAStringStreamByAliAgent>();
            probe.Wire(agent.drivingEventAllways, agent.drivingEventAllwaysByStreamStringPart, agent.drivingEventByLastDatum, agent.endingEvent);
            var records = new List<AIRequestRecord>();
            src.onAIRequestRecordToSrcCallback = records.Add;
            src.SetWormholeAPIConfig(agent.GetAIWormholeType(), Cfg("/api/v1/apps/app42/completion"));
            agent.StartTransData("我叫小明");
            Assert.True(EngineLoop.RunUntil(() => probe.endings == 1, 4));
            agent.StartTransData("我叫什么");
            Assert.True(EngineLoop.RunUntil(() => probe.endings == 2, 4));
            Assert.Equal(new[] { "智能体app42收到第1个问题「我叫小明」，这是本次会话的第一个问题。",
                "智能体app42收到第2个问题「我叫什么」，本次会话之前你问过：「我叫小明」。" }, probe.lasts);
            Assert.Equal(probe.lasts[0] + probe.lasts[1], string.Concat(probe.parts));
            Assert.Equal(2, records.Count);
            Assert.Equal(("qwen-plus", 4, probe.lasts[1].Length), (records[1].ModelId, records[1].PromptTokens, records[1].CompletionTokens));
        }
    }
}
