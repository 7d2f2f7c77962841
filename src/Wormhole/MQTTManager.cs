/*
 * Connects a Unity component to an MQTT broker at startup, subscribes to one topic, and exposes
 * publish, subscribe and unsubscribe calls plus C# events for connect, disconnect and incoming
 * messages. Start builds the client and options once, and the connect, disconnect and message
 * handlers then drive the rest. A connect resubscribes to subscribeTopic, and a disconnect
 * schedules a delayed reconnect with the stored options. Two flags are shared by all paths:
 * isDestroyedOrCancelled stops work after quit or destroy, and isManuallyDisconnected stops
 * reconnects after Disconnect.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;

/// <summary>
/// MQTT 管理器 - 统一各个平台的 MQTT 通信
/// </summary>
public class MQTTManager : MonoBehaviour
{
    [Header("MQTT Broker 配置")]
    [Tooltip("Broker 的 IP 地址或域名")]
    public string brokerAddress = "broker.emqx.io";
    
    [Tooltip("Broker 的端口号")]
    public int brokerPort = 1883;
    
    [Tooltip("要订阅的主题")]
    public string subscribeTopic = "testtopic/#";
    
    [Tooltip("MQTT 协议版本")]
    public MqttProtocolVersion protocolVersion = MqttProtocolVersion.V500;
    
    // MQTT 客户端
    private IMqttClient mqttClient;
    /// <summary>
    /// Kept after the first connect so ReconnectAsync can reuse the same client ID and broker
    /// settings.
    /// </summary>
    private MqttClientOptions options;
    
    // 事件
    public event Action OnConnected;
    public event Action OnDisconnected;
    public event Action<string, string> OnMessageReceived; // topic, message
    
    // 销毁与取消保护
    private bool isDestroyedOrCancelled = false;
    /// <summary>
    /// Set only by Disconnect; nothing in this class clears it, so once set, reconnection stays off
    /// for this component's lifetime.
    /// </summary>
    private bool isManuallyDisconnected = false;
    
    /// <summary>
    /// 初始化 MQTT 客户端
    /// </summary>
    private void Start()
    {
        InitializeMQTTClient();
    }
    
    /// <summary>
    /// 初始化并连接 MQTT Broker
    /// </summary>
    private async void InitializeMQTTClient()
    {
        // Guards against OnDestroy having run before Start's async work begins.
        if (isDestroyedOrCancelled)
        {
            return;
        }
        
        try
        {
            // 创建 MQTT 工厂和客户端
            var factory = new MqttClientFactory();
            // The three handlers are attached before ConnectAsync so that the first successful
            // connect already raises ConnectedAsync, which performs the subscription.
            mqttClient = factory.CreateMqttClient();
            
            // 配置连接选项
            options = new MqttClientOptionsBuilder()
                .WithClientId($"UnityClient_{Guid.NewGuid().ToString().Substring(0, 8)}")
                .WithTcpServer(brokerAddress, brokerPort)
                .WithProtocolVersion(protocolVersion)
                .WithCleanSession(true)
                .Build();
            
            // 注册消息处理回调
            mqttClient.ApplicationMessageReceivedAsync += OnApplicationMessageReceivedAsync;
            mqttClient.ConnectedAsync += OnConnectedAsync;
            mqttClient.DisconnectedAsync += OnDisconnectedAsync;
            
            // 连接到 Broker
            var connectResult = await mqttClient.ConnectAsync(options, System.Threading.CancellationToken.None);
            
            // Checked after the await because the component may have been destroyed while the
            // connect was pending, so no further Unity logging should happen.
            if (isDestroyedOrCancelled)
            {
                return;
            }
            
            // A broker refusal is only logged here. No retry is scheduled from this path.
            if (connectResult.ResultCode != MqttClientConnectResultCode.Success)
            {
                Debug.LogError($"[MQTT] 连接失败: {connectResult.ResultCode}");
                return;
            }
            
            Debug.Log($"[MQTT] 成功连接到 Broker: {brokerAddress}:{brokerPort}");
        }
        catch (MQTTnet.Exceptions.MqttProtocolViolationException ex)
        {
            Debug.LogError($"[MQTT] 协议错误: {ex.Message}");
        }
        catch (Exception ex)
        {
            Debug.LogError($"[MQTT] 连接失败: {ex.Message}");
        }
    }
    
    /// <summary>
    /// 连接成功回调
    /// </summary>
    private Task OnConnectedAsync(MqttClientConnectedEventArgs args)
    {
        // Runs for the first connect and for every reconnect. With a clean session the broker
        // keeps no earlier subscriptions, so resubscribing here restores them each time.
        if (isDestroyedOrCancelled)
        {
            return Task.CompletedTask;
        }
        
        Debug.Log("[MQTT] 已连接");
        SubscribeToTopic(subscribeTopic);
        OnConnected?.Invoke();
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// 断开连接回调
    /// </summary>
    private Task OnDisconnectedAsync(MqttClientDisconnectedEventArgs args)
    {
        // After quit or destroy this returns early, so the disconnect those methods cause does not
        // start a reconnect loop.
        if (isDestroyedOrCancelled)
        {
            return Task.CompletedTask;
        }
        
        Debug.LogWarning($"[MQTT] 已断开连接，原因: {args.Reason}");
        OnDisconnected?.Invoke();
        
        // 自动重新连接
        ReconnectAsync();
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// 收到消息回调
    /// </summary>
    private Task OnApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs args)
    {
        if (isDestroyedOrCancelled)
        {
            return Task.CompletedTask;
        }
        
        string topic = args.ApplicationMessage.Topic;
        // The payload bytes are decoded to text before being logged and forwarded with the topic
        // to OnMessageReceived subscribers.
        string message = args.ApplicationMessage.ConvertPayloadToString();
        
        Debug.Log($"[MQTT] 收到消息 | 主题: {topic} | 内容: {message}");
        OnMessageReceived?.Invoke(topic, message);
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// 发布消息
    /// </summary>
    public async void PublishMessage(string topic, string message, bool retain = false)
    {
        if (!IsConnected())
        {
            Debug.LogWarning("[MQTT] 未连接，无法发布消息");
            return;
        }
        
        try
        {
            // QoS AtMostOnce (level 0) sends the message with no broker acknowledgement. If retain
            // is true, the broker keeps it as the last message for the topic and gives it to later
            // subscribers.
            var mqttMessage = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(message)
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtMostOnce)
                .WithRetainFlag(retain)
                .Build();
            
            await mqttClient.PublishAsync(mqttMessage, System.Threading.CancellationToken.None);
            Debug.Log($"[MQTT] 发布成功 | 主题: {topic} | 内容: {message}");
        }
        catch (Exception ex)
        {
            Debug.LogError($"[MQTT] 发布失败: {ex.Message}");
        }
    }
    
    /// <summary>
    /// 订阅主题
    /// </summary>
    public async void SubscribeToTopic(string topic)
    {
        // This check also covers a call from OnConnectedAsync, which runs once the client reports
        // a connection.
        if (!IsConnected())
        {
            Debug.LogWarning("[MQTT] 未连接，无法订阅");
            return;
        }
        
        try
        {
            // A filter such as the default "testtopic/#" uses the MQTT multi-level wildcard, which
            // matches testtopic and every topic below it.
            var topicFilter = new MqttTopicFilterBuilder()
                .WithTopic(topic)
                .Build();
            
            await mqttClient.SubscribeAsync(topicFilter, System.Threading.CancellationToken.None);
            Debug.Log($"[MQTT] 订阅成功 | 主题: {topic}");
        }
        catch (Exception ex)
        {
            Debug.LogError($"[MQTT] 订阅失败: {ex.Message}");
        }
    }
    
    /// <summary>
    /// 取消订阅
    /// </summary>
    public async void UnsubscribeFromTopic(string topic)
    {
        // Unlike publish and subscribe, this returns without logging when there is no connection.
        if (!IsConnected())
        {
            return;
        }
        
        try
        {
            await mqttClient.UnsubscribeAsync(topic, System.Threading.CancellationToken.None);
            Debug.Log($"[MQTT] 取消订阅 | 主题: {topic}");
        }
        catch (Exception ex)
        {
            Debug.LogError($"[MQTT] 取消订阅失败: {ex.Message}");
        }
    }
    
    /// <summary>
    /// 检查是否已连接
    /// </summary>
    public bool IsConnected()
    {
        // mqttClient is null before Start runs and after OnDestroy, and both cases report false.
        return mqttClient != null && mqttClient.IsConnected;
    }
    
    /// <summary>
    /// 断开连接
    /// </summary>
    public async void Disconnect()
    {
        // Set before disconnecting so the DisconnectedAsync handler's reconnect sees it after its
        // delay and stops.
        isManuallyDisconnected = true;
        if (mqttClient != null && mqttClient.IsConnected)
        {
            await mqttClient.DisconnectAsync();
            Debug.Log("[MQTT] 已手动断开连接");
        }
    }
    
    /// <summary>
    /// 重新连接 - 5秒后自动重试
    /// </summary>
    private async Task ReconnectAsync()
    {
        // 等待 5 秒后重新连接
        await Task.Delay(5000);
        
        // Both flags are checked after the delay, because quit, destroy or Disconnect may happen
        // during the 5 seconds.
        if (isDestroyedOrCancelled || isManuallyDisconnected)
        {
            return;
        }
        
        // Avoids a second ConnectAsync if another path has already reconnected during the wait.
        if (IsConnected())
        {
            return;
        }
        
        Debug.Log("[MQTT] 正在尝试重新连接...");
        try
        {
            // OnDestroy sets mqttClient to null, and options is null if Start never reached the
            // builder.
            if (mqttClient == null || options == null)
            {
                return;
            }
            var connectResult = await mqttClient.ConnectAsync(options, System.Threading.CancellationToken.None);
            if (isDestroyedOrCancelled)
            {
                return;
            }
            // A refused connect ends this attempt with a log line and does not schedule another.
            if (connectResult.ResultCode != MqttClientConnectResultCode.Success)
            {
                Debug.LogError($"[MQTT] 重新连接失败: {connectResult.ResultCode}");
                return;
            }
            Debug.Log("[MQTT] 重新连接成功");
        }
        catch (Exception ex)
        {
            // After an exception the method calls itself, so each thrown failure waits another 5
            // seconds before the next try. This continues until a connect succeeds, returns a
            // refusal, or a flag is set.
            if (isDestroyedOrCancelled)
            {
                return;
            }
            Debug.LogError($"[MQTT] 重新连接失败: {ex.Message}");
            // 继续尝试重新连接
            ReconnectAsync();
        }
    }
    
    /// <summary>
    /// 应用程序退出时清理
    /// </summary>
    private void OnApplicationQuit()
    {
        // The flag is set first so the disconnect started below is ignored by OnDisconnectedAsync.
        isDestroyedOrCancelled = true;
        
        if (mqttClient != null && mqttClient.IsConnected)
        {
            // The discard starts the disconnect without waiting, so quitting is not blocked on the
            // network.
            _ = mqttClient.DisconnectAsync();
            Debug.Log("[MQTT] 应用退出，已断开连接");
        }
    }

    /// <summary>
    /// 销毁时清理MQTT客户端，避免Start中的异步任务继续访问Unity对象
    /// </summary>
    private void OnDestroy()
    {
        isDestroyedOrCancelled = true;
        
        if (mqttClient != null)
        {
            // The handlers are removed before disconnecting, so the disconnect below cannot raise
            // OnDisconnectedAsync or any other callback on this object.
            mqttClient.ApplicationMessageReceivedAsync -= OnApplicationMessageReceivedAsync;
            mqttClient.ConnectedAsync -= OnConnectedAsync;
            mqttClient.DisconnectedAsync -= OnDisconnectedAsync;

            try
            {
                if (mqttClient.IsConnected)
                {
                    // Blocks the calling thread until the disconnect finishes, because OnDestroy
                    // cannot await.
                    mqttClient.DisconnectAsync().GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[MQTT] OnDestroy 断开连接异常: {ex.Message}");
            }
            finally
            {
                try
                {
                    // Placed in finally so the client is disposed even when the disconnect throws.
                    mqttClient.Dispose();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[MQTT] OnDestroy Dispose 异常: {ex.Message}");
                }
                // Setting this to null makes IsConnected return false, and it makes ReconnectAsync
                // return early if it is still waiting.
                mqttClient = null;
            }
        }
    }
}
