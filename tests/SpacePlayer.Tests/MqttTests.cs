using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using UnityEditor.Events;
using UnityEngine;
using Wormhole;
using Xunit;

namespace SpacePlayer.Tests
{
    /// <summary>An MQTTnet broker in the test process on a free loopback port; it can demand admin/admin and be stopped and restarted.</summary>
    public sealed class MqttBroker : IDisposable
    {
        public readonly int Port;
        public bool RequireAdmin;
        public readonly ConcurrentDictionary<string, bool> Subscribed = new ConcurrentDictionary<string, bool>();
        MqttServer server;

        /// <summary>
        /// The port is picked once per broker, so Stop followed by Start comes back on the same
        /// address and a port pointed at Url can reconnect to it.
        /// </summary>
        public MqttBroker() { Port = FreePort(); Start(); }
        public string Url => "tcp://127.0.0.1:" + Port;

        public void Start()
        {
            server = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder().WithDefaultEndpoint()
                .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(Port).Build());
            server.ValidatingConnectionAsync += e =>
            {
                // The flag is read at each connect attempt, not once. Setting or clearing it takes
                // effect on the next connection, while clients already connected stay connected.
                if (RequireAdmin && (e.UserName != "admin" || e.Password != "admin")) e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
                return Task.CompletedTask;
            };
            // Entries are only ever added, never removed on unsubscribe. The test constructor and
            // PortReconnectsWhenTheBrokerComesBack clear it themselves.
            server.ClientSubscribedTopicAsync += e => { Subscribed[e.TopicFilter.Topic] = true; return Task.CompletedTask; };
            server.StartAsync().GetAwaiter().GetResult();
        }
        /// <summary>
        /// Stop disposes the server, and Start builds a new one on the same Port. That is why a
        /// test can stop the broker and later start it again.
        /// </summary>
        public void Stop() { server.StopAsync().GetAwaiter().GetResult(); server.Dispose(); }
        public int Clients => server.GetClientsAsync().GetAwaiter().GetResult().Count;
        public void Dispose() => Stop();

        /// <summary>A plain MQTTnet client of the test's own, connected as admin/admin.</summary>
        public IMqttClient Client()
        {
            var c = new MqttClientFactory().CreateMqttClient();
            c.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", Port).WithCredentials("admin", "admin").Build()).GetAwaiter().GetResult();
            return c;
        }
        /// <summary>A client of the test's own subscribed to the topic filter; it keeps each message as "topic=payload".</summary>
        public IMqttClient Listen(string topicFilter, ConcurrentQueue<string> received)
        {
            var c = Client();
            c.ApplicationMessageReceivedAsync += e => { received.Enqueue(e.ApplicationMessage.Topic + "=" + e.ApplicationMessage.ConvertPayloadToString()); return Task.CompletedTask; };
            c.SubscribeAsync(new MqttTopicFilterBuilder().WithTopic(topicFilter).Build()).GetAwaiter().GetResult();
            return c;
        }
        public void Publish(IMqttClient c, string topic, string payload) =>
            c.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).Build()).GetAwaiter().GetResult();

        /// <summary>
        /// Port 0 lets the OS choose a free port. The listener is stopped before returning, so the
        /// port is free but not reserved. Tests also use it as an address where nothing listens.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>
    /// As a class fixture, one broker serves every test in this class. The constructor and Dispose
    /// therefore undo what a test changed on it.
    /// </summary>
    public class MqttTests : SceneTest, IClassFixture<MqttBroker>
    {
        readonly MqttBroker broker;
        readonly ConcurrentQueue<string> log = new ConcurrentQueue<string>();
        readonly Application.LogCallback onLog;

        public MqttTests(MqttBroker broker)
        {
            this.broker = broker;
            // Subscriptions seen by earlier tests on the shared broker must not satisfy this
            // test's waits.
            broker.Subscribed.Clear();
            onLog = (text, stack, type) => log.Enqueue(text);
            Application.logMessageReceived += onLog;
        }

        public override void Dispose()
        {
            Application.logMessageReceived -= onLog;
            base.Dispose();
            EngineLoop.Step();
            // The next test starts with a broker that accepts any credentials.
            broker.RequireAdmin = false;
        }

        /// <summary>A subscribing wormhole wired to a text label, as a scene wires it.</summary>
        (WmhMqttToDataString wmh, TextMesh label) Subscriber(string topic)
        {
            var wmh = new GameObject("Mqtt").AddComponent<WmhMqttToDataString>();
            wmh.brokerAddress = broker.Url;
            wmh.topic = topic;
            var labelGo = new GameObject("Label");
            var label = labelGo.AddComponent<TextMesh>();
            var disp = labelGo.AddComponent<DispStringIntFloatToTextComponent>();
            // A persistent listener, as saved in a scene, so each string the wormhole raises lands
            // in the label's text.
            UnityEventTools.AddPersistentListener(wmh.drivingEventByDataString, disp.ShowString);
            return (wmh, label);
        }

        [Fact]
        public void WormholeDrivesEventWithEachPayloadCutByHeadAndEndUntilEnded()
        {
            var (wmh, label) = Subscriber("room/temp");
            wmh.headStr = "$"; wmh.endStr = "#";
            // One engine step lets the new components start before transmission begins.
            EngineLoop.Step();
            wmh.StartTransData();
            // Waiting for the broker-side subscribe matters because a plain publish sent before
            // the subscription exists is not delivered to it.
            Assert.True(EngineLoop.RunUntil(() => broker.Subscribed.ContainsKey("room/temp"), 3f));
            using var pub = broker.Client();
            broker.Publish(pub, "room/temp", "$21.5#");
            Assert.True(EngineLoop.RunUntil(() => label.text == "21.5", 5f));
            broker.Publish(pub, "room/temp", "$22#");
            Assert.True(EngineLoop.RunUntil(() => label.text == "22", 5f));

            wmh.EndTransData();
            // A few frames let the end take effect before the next publish.
            EngineLoop.Run(5);
            broker.Publish(pub, "room/temp", "$99#");
            // The condition is never true, so this just lets 0.4 s pass. A delivery of "$99#"
            // would have changed the label to "99".
            EngineLoop.RunUntil(() => false, 0.4f);
            Assert.Equal("22", label.text);
            Assert.False(wmh.GetComponent<MQTTDataPort>().IsOpen);
        }

        [Fact]
        public void WormholesOnTwoBrokersStayConnectedSideBySide()
        {
            using var other = new MqttBroker();
            var (a, labelA) = Subscriber("side/a");
            EngineLoop.Step();
            a.StartTransData();
            Assert.True(EngineLoop.RunUntil(() => broker.Subscribed.ContainsKey("side/a"), 3f));
            var (b, labelB) = Subscriber("side/b");
            b.brokerAddress = other.Url;
            EngineLoop.Step();
            b.StartTransData();
            Assert.True(EngineLoop.RunUntil(() => other.Subscribed.ContainsKey("side/b"), 3f));
            using var pubA = broker.Client();
            using var pubB = other.Client();
            broker.Publish(pubA, "side/a", "A");
            other.Publish(pubB, "side/b", "B");
            Assert.True(EngineLoop.RunUntil(() => labelA.text == "A" && labelB.text == "B", 5f), labelA.text + "|" + labelB.text);
        }

        [Fact]
        public void BurstOfMessagesShowsTheLatestPromptly()
        {
            var (wmh, label) = Subscriber("burst");
            EngineLoop.Step();
            wmh.StartTransData();
            Assert.True(EngineLoop.RunUntil(() => broker.Subscribed.ContainsKey("burst"), 3f));
            using var pub = broker.Client();
            for (int i = 1; i <= 30; i++) broker.Publish(pub, "burst", i.ToString());
            Assert.True(EngineLoop.RunUntil(() => label.text == "30", 2f), "shown: " + label.text);   // one message per 0.1 s poll would take 3 s
        }

        [Fact]
        public void SettersReinitialiseThePortWithNewBrokerTopicAndCredentials()
        {
            broker.RequireAdmin = true;
            var (wmh, label) = Subscriber("old");
            // Nothing listens on this port and the credentials would be refused. Only the setters
            // below can get it to the broker.
            wmh.brokerAddress = "tcp://127.0.0.1:" + MqttBroker.FreePort();
            wmh.username = "guest"; wmh.password = "guest";
            EngineLoop.Step();
            wmh.SetBrokerAddress("mqtt://127.0.0.1:" + broker.Port);
            wmh.SetTopic("new");
            wmh.SetUsername("admin");
            wmh.SetPassword("admin");
            wmh.StartTransData();
            Assert.True(EngineLoop.RunUntil(() => broker.Subscribed.ContainsKey("new"), 3f));
            using var pub = broker.Client();
            // Publishing to the old topic checks that no subscription to it was ever made.
            broker.Publish(pub, "old", "stale");
            broker.Publish(pub, "new", "fresh");
            Assert.True(EngineLoop.RunUntil(() => label.text == "fresh", 5f));
            Assert.False(broker.Subscribed.ContainsKey("old"));

            wmh.SetTopic("newer");                                  // while it runs
            Assert.True(EngineLoop.RunUntil(() => broker.Subscribed.ContainsKey("newer"), 3f));
            broker.Publish(pub, "newer", "newest");
            Assert.True(EngineLoop.RunUntil(() => label.text == "newest", 5f));
        }

        [Fact]
        public void ReinitialisingAConnectedPortLetsItsOldConnectionGo()
        {
            var (wmh, label) = Subscriber("again");
            EngineLoop.Step();
            wmh.StartTransData();
            Assert.True(EngineLoop.RunUntil(() => broker.Subscribed.ContainsKey("again"), 3f));
            // Clients counts the test's own clients as well, so only the drop by one is checked.
            int clients = broker.Clients;
            wmh.GetComponent<MQTTDataPort>().InitializePort(broker.Url);
            Assert.True(EngineLoop.RunUntil(() => broker.Clients == clients - 1, 3f), broker.Clients + " of " + clients);
        }

        [Fact]
        public void SubscriberAndOutOnOneObjectKeepTheirOwnBrokers()
        {
            using var other = new MqttBroker();
            var received = new ConcurrentQueue<string>();
            using var sub = other.Listen("relay/out", received);

            var (wmh, label) = Subscriber("relay/in");
            var wout = wmh.gameObject.AddComponent<WOutDataStringToMQTTBroker>();
            wout.brokerAddress = other.Url;
            wout.topic = "relay/out";
            EngineLoop.Step();
            wmh.StartTransData();
            Assert.True(EngineLoop.RunUntil(() => broker.Subscribed.ContainsKey("relay/in"), 3f));
            using var pub = broker.Client();
            broker.Publish(pub, "relay/in", "in");
            Assert.True(EngineLoop.RunUntil(() => label.text == "in", 5f));
            wout.Out("out");
            Assert.True(EngineLoop.RunUntil(() => received.Count == 1, 3f));
            // The "#" comes from the out component's end string, which this test never sets.
            Assert.Equal("relay/out=out#", received.Single());
        }

        [Fact]
        public void BrokerRefusesWrongCredentialsAndTheWormholeGivesUpAfterItsTimeout()
        {
            broker.RequireAdmin = true;
            var (wmh, label) = Subscriber("secret");
            wmh.password = "wrong";
            // Timeout of 1 s; the 3 s wait below leaves room for both log lines.
            wmh.connectTimeOut = 1f;
            EngineLoop.Step();
            wmh.StartTransData();
            Assert.True(EngineLoop.RunUntil(() => Array.Exists(log.ToArray(), l => l.Contains("MQTT 连接超时")) && Array.Exists(log.ToArray(), l => l.Contains("连接失败")), 3f));
            Assert.Contains(log, l => l.Contains("连接失败"));
            Assert.False(wmh.GetComponent<MQTTDataPort>().IsOpen);
            Assert.False(broker.Subscribed.ContainsKey("secret"));
        }

        [Fact]
        public void AddressFormsTcpMqttAndBareHost()
        {
            var port = new GameObject("Port").AddComponent<MQTTDataPort>();
            // A bare host gets port 1883, the standard MQTT port.
            port.InitializePort("localhost");
            Assert.Equal(("localhost", 1883), (port.brokerAddress, port.brokerPort));
            port.InitializePort("tcp://10.1.2.3:1884");
            Assert.Equal(("10.1.2.3", 1884), (port.brokerAddress, port.brokerPort));
            // The scheme matches regardless of case.
            port.InitializePort("MQTT://127.0.0.1:" + broker.Port, "admin", "admin", "forms");

            var wmh = port.gameObject.AddComponent<WmhMqttToDataString>();
            // A host:port with no scheme is accepted as well.
            wmh.brokerAddress = "127.0.0.1:" + broker.Port;
            wmh.topic = "forms";
            EngineLoop.Step();
            wmh.StartTransData();
            Assert.True(EngineLoop.RunUntil(() => port.IsOpen && broker.Subscribed.ContainsKey("forms"), 3f));
            Assert.Equal(("127.0.0.1", broker.Port), (port.brokerAddress, port.brokerPort));
        }

        [Fact]
        public void OutPublishesHeadDataEndToASubscriber()
        {
            var received = new ConcurrentQueue<string>();
            using var sub = broker.Listen("out/#", received);

            var wout = new GameObject("Out").AddComponent<WOutDataStringToMQTTBroker>();
            wout.brokerAddress = broker.Url;
            wout.topic = "out/a";
            wout.headStr = "<";
            EngineLoop.Step();
            wout.Out("hello");
            wout.Out("world");
            Assert.True(EngineLoop.RunUntil(() => received.Count == 2, 3f));
            Assert.Equal(new[] { "out/a=<hello#", "out/a=<world#" }, received.ToArray());
        }

        [Fact]
        public void ManagerConnectsSubscribesPublishesAndRaisesMessages()
        {
            var mgr = new GameObject("MQTT").AddComponent<MQTTManager>();
            mgr.brokerAddress = "127.0.0.1";
            mgr.brokerPort = broker.Port;
            mgr.subscribeTopic = "testtopic/#";
            var got = new ConcurrentQueue<string>();
            bool connected = false;
            mgr.OnConnected += () => connected = true;
            mgr.OnMessageReceived += (t, m) => got.Enqueue(t + "=" + m);
            Assert.True(EngineLoop.RunUntil(() => connected && broker.Subscribed.ContainsKey("testtopic/#"), 3f));
            Assert.True(mgr.IsConnected());

            mgr.PublishMessage("testtopic/a", "hi");
            using var pub = broker.Client();
            broker.Publish(pub, "testtopic/b", "from outside");
            Assert.True(EngineLoop.RunUntil(() => got.Count == 2, 5f));
            Assert.Contains("testtopic/a=hi", got);
            Assert.Contains("testtopic/b=from outside", got);

            mgr.SubscribeToTopic("other");
            Assert.True(EngineLoop.RunUntil(() => broker.Subscribed.ContainsKey("other"), 5f));
            mgr.UnsubscribeFromTopic("testtopic/#");
            Assert.True(EngineLoop.RunUntil(() => Array.Exists(log.ToArray(), l => l == "[MQTT] 取消订阅 | 主题: testtopic/#"), 5f));   // the broker has acknowledged it
            broker.Publish(pub, "testtopic/c", "ignored");
            broker.Publish(pub, "other", "kept");
            // Three, not four: "ignored" is published after the unsubscribe and must not arrive.
            Assert.True(EngineLoop.RunUntil(() => got.Count == 3, 5f));
            Assert.Contains("other=kept", got);

            mgr.Disconnect();
            Assert.True(EngineLoop.RunUntil(() => !mgr.IsConnected(), 2f));
            Assert.False(EngineLoop.RunUntil(() => mgr.IsConnected(), 7f));     // a deliberate disconnect stays (the reconnect waits 5 s)
        }

        [Fact]
        public void ManagerLogsARefusedConnectionAsAFailure()
        {
            broker.RequireAdmin = true;
            var mgr = new GameObject("MQTT").AddComponent<MQTTManager>();
            mgr.brokerAddress = "127.0.0.1";
            mgr.brokerPort = broker.Port;
            Assert.True(EngineLoop.RunUntil(() => Array.Exists(log.ToArray(), l => l.StartsWith("[MQTT] 连接失败")), 3f));
            // The broker's reason code appears by name in the log line.
            Assert.Contains("[MQTT] 连接失败: BadUserNameOrPassword", log);
            Assert.DoesNotContain(log, l => l.StartsWith("[MQTT] 成功连接到 Broker"));
            Assert.False(mgr.IsConnected());
            Assert.True(EngineLoop.RunUntil(() => Array.Exists(log.ToArray(), l => l.StartsWith("[MQTT] 重新连接")), 10f));
            Assert.Contains("[MQTT] 重新连接失败: BadUserNameOrPassword", log);     // and so is its retry
        }

        [Fact]
        public void PortReconnectsWhenTheBrokerComesBack()
        {
            var (wmh, label) = Subscriber("live");
            // The broker accepts anyone at this point, so the guest connects.
            wmh.username = wmh.password = "guest";
            EngineLoop.Step();
            wmh.StartTransData();
            // the wormhole has seen the port open (its own connect wait is over) before the broker goes away
            Assert.True(EngineLoop.RunUntil(() => Array.Exists(log.ToArray(), l => l.StartsWith("MQTT 已连接并订阅 Topic: live")), 3f));
            var port = wmh.GetComponent<MQTTDataPort>();

            broker.Stop();
            Assert.True(EngineLoop.RunUntil(() => !port.IsOpen, 5f));
            // The restarted server records subscriptions afresh, so the old entry must not satisfy
            // the wait below.
            broker.Subscribed.Clear();
            broker.RequireAdmin = true;                 // back, but refusing the guest at first
            broker.Start();
            Assert.True(EngineLoop.RunUntil(() => Array.Exists(log.ToArray(), l => l.StartsWith("[MQTTDataPort] 重新连接")), 10f));
            // While the guest is refused, no reconnect may be logged as successful.
            Assert.DoesNotContain("[MQTTDataPort] 重新连接成功", log);
            broker.RequireAdmin = false;
            Assert.True(EngineLoop.RunUntil(() => port.IsOpen && broker.Subscribed.ContainsKey("live"), 10f));
            using var pub = broker.Client();
            broker.Publish(pub, "live", "back");
            Assert.True(EngineLoop.RunUntil(() => label.text == "back", 5f));
        }
    }
}
