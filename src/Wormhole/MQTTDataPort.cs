/*
 * Wraps an MQTTnet client in a Unity component that connects to one broker, publishes and
 * subscribes to text topics, and queues incoming messages. InitializePort sets the address and
 * credentials and builds a fresh client with its options, and OpenPort then connects with those
 * options. On each connect the handler subscribes to subscribeTopic. On each disconnect it
 * schedules a reconnect five seconds later, unless ClosePort has set suppressReconnect. A static
 * dictionary lets callers reuse one component per broker key, and Instance follows the most
 * recently awakened component.
 */
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using MQTTnet.Exceptions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Wormhole
{
    /// <summary>
    /// MQTT数据端口，负责与MQTT Broker进行通信
    /// 支持连接到本地或远程MQTT broker（如 mosquitto）
    /// </summary>
    public class MQTTDataPort : DataPortBase {
        /// <summary>
        /// Set in Awake to the newest component. The previous holder is closed first if it is open
        /// and not registered in dicBrokerToMQTTDataPorts.
        /// </summary>
        public static MQTTDataPort Instance;

        /// <summary>
        /// IsOpen requires this flag, and OpenPort refuses to connect while it is false. Both
        /// InitializePort overloads set it back to true.
        /// </summary>
        internal bool portEnable { get; private set; } = true;

        [Header("MQTT Broker 配置")]
        public string brokerAddress = "127.0.0.1"; // Broker地址，可以是本地或远程
        public int brokerPort = 1883; // MQTT端口，默认1883
        public string clientId = "UnityClient"; // 客户端ID
        public string username = null; // 用户名（如需要）
        public string password = null; // 密码（如需要）
        /// <summary>
        /// Read only in CreateMqttClient, so a change takes effect the next time the client is
        /// rebuilt.
        /// </summary>
        public MqttProtocolVersion protocolVersion = MqttProtocolVersion.V500;
        /// <summary>
        /// Subscribed from OnConnectedAsync on every connect, including reconnects.
        /// </summary>
        public string subscribeTopic; // 自动订阅的主题
        public bool autoReconnect = true; // 断线后是否尝试自动重连

        private IMqttClient mqttClient; // MQTT客户端实例

        /// <summary>
        /// Built together with mqttClient in CreateMqttClient and reused unchanged by OpenPort and
        /// ReconnectAsync.
        /// </summary>
        MqttClientOptions options;

        /// <summary>
        /// ClosePort sets this and OpenPort clears it. The disconnect handler and ReconnectAsync
        /// read it to decide whether another attempt is allowed.
        /// </summary>
        bool suppressReconnect;

        public event Action OnConnected;
        public event Action OnDisconnected;
        public event Action<string, string> OnMessageReceived; // (topic, payload)

        /// <summary>
        /// Written by the receive handler and drained by GetLatestMessage. Both lock on the queue
        /// itself.
        /// </summary>
        private readonly Queue<(string topic, string payload)> messageQueue = new Queue<(string, string)>();


        /// <summary>
        /// Maps a broker key to the component that serves it. Destroyed components stay in the
        /// dictionary until GetMQTTDataPort overwrites their entry.
        /// </summary>
        public static Dictionary<string, MQTTDataPort> dicBrokerToMQTTDataPorts = new Dictionary<string, MQTTDataPort>();

        /// <summary>
        /// True only when the port is enabled, a client exists, and the client reports itself
        /// connected.
        /// </summary>
        public override bool IsOpen {
            get {
                return
                    portEnable &&
                    mqttClient != null &&
                    mqttClient.IsConnected;
            }
            // Assignments are ignored because the value is always computed.
            protected set {
            }
        }

        /// <summary>
        /// 同一Broker（host:port）使用同一个 Unity 实例，多端口复用同一 MQTT 连接与协议。
        /// </summary>
        public static MQTTDataPort GetMQTTDataPort(GameObject gameObject, string brokerKey) {
            // A null or empty key shares the single "default" entry.
            if (string.IsNullOrEmpty(brokerKey))
                brokerKey = "default";

            // A destroyed Unity component compares equal to null, so a stale entry falls through
            // and gets replaced below.
            if (dicBrokerToMQTTDataPorts.TryGetValue(brokerKey, out var mqtt) && mqtt != null) {
                return mqtt;
            }

            MQTTDataPort mqttDataPort = gameObject.GetComponent<MQTTDataPort>();
            // A component already registered under another key is not shared. For example, after
            // "a:1883" has claimed the existing component, "b:1883" gets a second component added
            // to the same GameObject.
            if (mqttDataPort == null || dicBrokerToMQTTDataPorts.ContainsValue(mqttDataPort)) {
                mqttDataPort = gameObject.AddComponent<MQTTDataPort>();
            }

            dicBrokerToMQTTDataPorts[brokerKey] = mqttDataPort;
            return mqttDataPort;
        }

        void Awake() {
            if (Instance != null) {
                if (Instance.IsOpen && !dicBrokerToMQTTDataPorts.ContainsValue(Instance)) {
                    Instance.ClosePort();
                }
                Instance = null;
            }
            Instance = this;
        }

        #region 公开接口

        /// <summary>
        /// 初始化端口参数
        /// </summary>
        /// <param name="brokerUrlOrAddress">Broker 地址，支持 127.0.0.1 或 tcp://127.0.0.1:1883</param>
        public void InitializePort(string brokerUrlOrAddress, string user = null, string pass = null, string topic = null) {
            ParseBrokerAddress(brokerUrlOrAddress, out brokerAddress, out brokerPort);
            // Empty arguments keep the earlier values, so this call cannot clear credentials or
            // the topic.
            if (!string.IsNullOrEmpty(user)) username = user;
            if (!string.IsNullOrEmpty(pass)) password = pass;
            if (!string.IsNullOrEmpty(topic)) subscribeTopic = topic;
            portEnable = true;
            // Rebuilds the client even when one exists, so a connected client is disposed here.
            CreateMqttClient();
        }

        /// <summary>
        /// 初始化端口参数
        /// </summary>
        public void InitializePort(string host, int port, string user = null, string pass = null, string topic = null) {
            brokerAddress = host;
            brokerPort = port;
            if (!string.IsNullOrEmpty(user)) username = user;
            if (!string.IsNullOrEmpty(pass)) password = pass;
            if (!string.IsNullOrEmpty(topic)) subscribeTopic = topic;
            portEnable = true;
            CreateMqttClient();
        }

        /// <summary>
        /// 连接到MQTT Broker。
        /// 这里只发起一次异步连接。
        /// </summary>
        internal async void OpenPort() {
            if (!portEnable) {
                Debug.LogWarning("[MQTTDataPort] 数据站未启用，无法连接");
                return;
            }

            // Creates the client lazily, so OpenPort works without an earlier InitializePort by
            // using the inspector fields.
            if (mqttClient == null) {
                CreateMqttClient();
            }

            if (IsOpen) {
                return;
            }

            // Re-arms auto-reconnect after an earlier ClosePort.
            suppressReconnect = false;
            try {
                // Being async void, the method returns to its caller here, so the caller cannot
                // tell when the connection is made. Use WaitUntilOpen or OnConnected for that.
                var connectResult = await mqttClient.ConnectAsync(options);
                if (connectResult.ResultCode != MqttClientConnectResultCode.Success) {
                    Debug.LogError($"[MQTTDataPort] 连接失败: {connectResult.ResultCode}");
                    return;
                }
                Debug.Log($"[MQTTDataPort] 成功连接到 Broker: {brokerAddress}:{brokerPort}");
            } catch (MqttProtocolViolationException ex) {
                Debug.LogError($"[MQTTDataPort] 协议错误: {ex.Message}");
            } catch (Exception ex) {
                Debug.LogError($"[MQTTDataPort] 连接失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 发布消息到指定主题
        /// </summary>
        public async void PublishMessage(string topic, string message, bool retain = false) {
            if (!IsOpen) {
                Debug.LogWarning("[MQTTDataPort] 未连接，无法发布消息");
                return;
            }

            try {
                // AtMostOnce means the broker sends no acknowledgement, so a successful await only
                // means the message left the client.
                var mqttMessage = new MqttApplicationMessageBuilder()
                    .WithTopic(topic)
                    .WithPayload(message)
                    .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtMostOnce)
                    .WithRetainFlag(retain)
                    .Build();

                await mqttClient.PublishAsync(mqttMessage);
                Debug.Log($"[MQTTDataPort] 发布成功 | 主题: {topic} | 内容: {message}");
            } catch (Exception ex) {
                Debug.LogError($"[MQTTDataPort] 发布失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 与 SerialDataPort.SendData(byte[]) 对齐的通用发送接口。
        /// MQTT 通过"发布到指定主题"实现发送。
        /// </summary>
        public void SendData(string topic, string message, bool retain = false) {
            // Fire-and-forget. The caller gets no result, and failures appear only in the log.
            PublishMessage(topic, message, retain);
        }

        /// <summary>
        /// 订阅指定主题
        /// </summary>
        public async void SubscribeToTopic(string topic) {
            // Silently does nothing until connected. OnConnectedAsync calls this after each
            // connect for subscribeTopic.
            if (!IsOpen) {
                Debug.LogWarning("[MQTTDataPort] 未连接，无法订阅");
                return;
            }

            try {
                var topicFilter = new MqttTopicFilterBuilder()
                    .WithTopic(topic)
                    .Build();

                await mqttClient.SubscribeAsync(topicFilter);
                Debug.Log($"[MQTTDataPort] 订阅成功 | 主题: {topic}");
            } catch (Exception ex) {
                Debug.LogError($"[MQTTDataPort] 订阅失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 取消订阅主题
        /// </summary>
        public async void UnsubscribeFromTopic(string topic) {
            // Returns without logging when disconnected, unlike SubscribeToTopic.
            if (!IsOpen) return;

            try {
                await mqttClient.UnsubscribeAsync(topic);
                Debug.Log($"[MQTTDataPort] 取消订阅 | 主题: {topic}");
            } catch (Exception ex) {
                Debug.LogError($"[MQTTDataPort] 取消订阅失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 获取队列中最新的消息（自动出队）
        /// </summary>
        public (string topic, string payload)? GetLatestMessage() {
            // Returns only the newest message and discards every older one. For example, a queue
            // holding A, B, C returns C and leaves the queue empty. Returns null when nothing is
            // queued.
            lock (messageQueue) {
                if (messageQueue.Count > 0) {
                    var latest = messageQueue.ToArray()[messageQueue.Count - 1];
                    messageQueue.Clear();
                    return latest;
                }
            }
            return null;
        }

        /// <summary>
        /// 等待直到连接成功
        /// </summary>
        public IEnumerator WaitUntilOpen(float timeout = 10f) {
            // Uses scaled Time.time, so a zero timeScale stalls the timeout. A timeout of zero or
            // less waits forever. The coroutine only waits and never starts a connection.
            float startTime = Time.time;
            while (!IsOpen) {
                if (timeout > 0 && Time.time - startTime > timeout) {
                    Debug.LogWarning("[MQTTDataPort] 连接超时");
                    yield break;
                }
                yield return null;
            }
        }

        public override void ClosePort() {
            // Set before disconnecting so the disconnect handler does not schedule a reconnect for
            // this deliberate close.
            suppressReconnect = true;
            if (mqttClient != null && mqttClient.IsConnected) {
                // The returned task is not awaited, so the log line below runs before the
                // disconnect completes.
                mqttClient.DisconnectAsync();
                Debug.Log("[MQTTDataPort] 已断开连接");
            }
        }

        /// <summary>
        /// 组件禁用时调用
        /// </summary>
        protected virtual void OnDisable() {
            ClosePort();
        }

        /// <summary>
        /// 应用程序退出时调用
        /// </summary>
        void OnApplicationQuit() {
            ClosePort();
        }

        /// <summary>
        /// 销毁时清理资源
        /// </summary>
        void OnDestroy() {
            // Unhooks the handlers so the client cannot call back into a destroyed component.
            if (mqttClient != null) {
                // 取消所有事件监听
                mqttClient.ApplicationMessageReceivedAsync -= OnApplicationMessageReceivedAsync;
                mqttClient.ConnectedAsync -= OnConnectedAsync;
                mqttClient.DisconnectedAsync -= OnDisconnectedAsync;
            }

            if (Instance == this) {
                Instance = null;
            }
        }

        #endregion

        #region 内部方法

        /// <summary>
        /// 创建MQTT客户端
        /// </summary>
        private void CreateMqttClient() {
            if (mqttClient != null) {
                // 【Unity 特有】重连时销毁旧客户端前必须取消订阅事件，否则旧回调会与新实例叠加
                mqttClient.ApplicationMessageReceivedAsync -= OnApplicationMessageReceivedAsync;
                mqttClient.ConnectedAsync -= OnConnectedAsync;
                mqttClient.DisconnectedAsync -= OnDisconnectedAsync;
                mqttClient.Dispose();
            }

            // Every rebuild gets an id of "UnityClient_" plus the first 8 characters of a new
            // GUID. Under MQTT, a broker drops an existing session when a new one connects with
            // the same client id.
            var factory = new MqttClientFactory();
            mqttClient = factory.CreateMqttClient();

            // 配置连接选项
            var optionsBuilder = new MqttClientOptionsBuilder()
                .WithClientId("UnityClient_" + System.Guid.NewGuid().ToString().Substring(0, 8))
                .WithTcpServer(brokerAddress, brokerPort)
                .WithProtocolVersion(protocolVersion)
                .WithCleanSession(true);

            // 如果有用户名密码，添加认证
            if (!string.IsNullOrEmpty(username)) {
                // A username with a null password sends an empty password.
                optionsBuilder.WithCredentials(username, password ?? string.Empty);
            }

            options = optionsBuilder.Build();

            // 注册事件处理器
            mqttClient.ApplicationMessageReceivedAsync += OnApplicationMessageReceivedAsync;
            mqttClient.ConnectedAsync += OnConnectedAsync;
            mqttClient.DisconnectedAsync += OnDisconnectedAsync;
        }

        /// <summary>
        /// 连接成功事件处理
        /// </summary>
        private Task OnConnectedAsync(MqttClientConnectedEventArgs args) {
            Debug.Log("[MQTTDataPort] 已连接");

            // Calls an async void method, so the handler returns before the subscription is
            // acknowledged.
            if (!string.IsNullOrEmpty(subscribeTopic)) {
                SubscribeToTopic(subscribeTopic);
            }

            OnConnected?.Invoke();
            return Task.CompletedTask;
        }

        /// <summary>
        /// 断开连接事件处理
        /// </summary>
        private Task OnDisconnectedAsync(MqttClientDisconnectedEventArgs args) {
            Debug.LogWarning($"[MQTTDataPort] 已断开连接，原因: {args.Reason}");
            OnDisconnected?.Invoke();

            // Only reconnects when enabled and the disconnect was not requested through ClosePort.
            if (autoReconnect && !suppressReconnect) {
                // The discard operator starts the retry chain without blocking the client's
                // disconnect handler.
                _ = ReconnectAsync();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// 接收到消息事件处理
        /// </summary>
        private Task OnApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs args) {
            string topic = args.ApplicationMessage.Topic;
            // Decodes the payload bytes as text, so binary payloads reach subscribers as decoded
            // strings.
            string payload = args.ApplicationMessage.ConvertPayloadToString();

            Debug.Log($"[MQTTDataPort] 收到消息 | 主题: {topic} | 内容: {payload}");

            // Enqueued under the lock before listeners are notified, so a listener that calls
            // GetLatestMessage sees this message.
            lock (messageQueue) messageQueue.Enqueue((topic, payload));
            OnMessageReceived?.Invoke(topic, payload);

            return Task.CompletedTask;
        }

        /// <summary>
        /// 断线重连
        /// </summary>
        private async Task ReconnectAsync() {
            // Re-checks after the delay because the client may have reconnected, or ClosePort may
            // have been called, in the meantime.
            await Task.Delay(5000); // 延迟5秒后重连

            if (IsOpen || suppressReconnect || mqttClient == null) return;

            Debug.Log("[MQTTDataPort] 正在尝试重新连接...");
            try {
                var connectResult = await mqttClient.ConnectAsync(options);
                if (connectResult.ResultCode != MqttClientConnectResultCode.Success) {
                    Debug.LogError($"[MQTTDataPort] 重新连接失败: {connectResult.ResultCode}");
                    return;
                }
                Debug.Log("[MQTTDataPort] 重新连接成功");
            } catch (Exception ex) {
                Debug.LogError($"[MQTTDataPort] 重新连接失败: {ex.Message}");

                // Only an exception schedules another attempt, again after five seconds. A
                // non-success result code ends the chain after logging.
                if (autoReconnect && !suppressReconnect) {
                    _ = ReconnectAsync();
                }
            }
        }

        /// <summary>
        /// 解析 broker 地址，支持 tcp://host:port、mqtt://host:port、纯 IP
        /// </summary>
        private static void ParseBrokerAddress(string input, out string host, out int port) {
            // Defaults used when the input is empty or has no usable port.
            host = "127.0.0.1";
            port = 1883;

            if (string.IsNullOrEmpty(input)) return;

            string s = input.Trim();
            // Prefix checks ignore case. Only one scheme prefix is stripped.
            if (s.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(6);
            else if (s.StartsWith("mqtt://", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(7);

            int lastColon = s.LastIndexOf(':');
            if (lastColon > 0 && int.TryParse(s.Substring(lastColon + 1), out int p)) {
                host = s.Substring(0, lastColon);
                port = p;
                return;
            }

            // When the suffix does not parse, the whole remainder, including any colon, becomes
            // the host.
            host = s;
        }

        #endregion
    }

}
