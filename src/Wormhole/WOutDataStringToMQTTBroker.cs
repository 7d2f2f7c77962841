/*
 * Queues strings for publishing to one MQTT topic and sends them one per frame from a single
 * coroutine. Out finds or reuses the data port, wraps the text in headStr and endStr, tries to
 * open the connection, and then enqueues. The first enqueue while no loop is running starts
 * SendLoop, which drains the queue and waits for the connection before each item. Out, SendLoop
 * and OnDestroy share the queue and the coroutine handle. Start binds the port early, but Out
 * binds it too, so a call to Out before Start still finds a port.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Wormhole
{
    /// <summary>
    /// 数据输出组件，将数据以字符串的形式发送到 MQTTBroker
    /// </summary>
    public class WOutDataStringToMQTTBroker : WOutBase
    {
        [Header("MQTT Broker 的地址")]
        public string brokerAddress = "tcp://127.0.0.1:1883";

        [Header("MQTT Broker 的用户名")]
        public string username = "admin";

        [Header("MQTT Broker 的密码")]
        public string password = "admin";

        [Header("MQTT Broker 的 Topic")]
        public string topic = "test";

        [Header("数据字符串的头，默认空")]
        public string headStr = "";

        [Header("数据字符串的尾，如：#号")]
        public string endStr = "#";

        [Header("发送数据失败的时候，超时等待时间，单位：秒")]
        public float timeOut = 10f;

        [Header("发送队列最大长度，超出丢弃最旧")]
        public int maxSendQueue = 64;

        [Header("热路径详细日志（默认关闭）")]
        public bool enableVerboseLog = false;

        [Header("MQTT 数据站")]
        public MQTTDataPort mqttDataPort;

        /// <summary>
        /// Pending framed strings, oldest first; Out trims it to maxSendQueue entries before each
        /// enqueue.
        /// </summary>
        private readonly Queue<string> sendQueue = new Queue<string>();
        /// <summary>
        /// Non-null while SendLoop runs; Out checks it so only one loop drains the queue at a time.
        /// </summary>
        private Coroutine sendLoopCoroutine;

        protected override void Start()
        {
            base.Start();
            EnsurePort();
        }

        private void EnsurePort()
        {
            // Keeps a port already assigned in the Inspector or found earlier, so lookup and
            // InitializePort run only while the field is null.
            if (mqttDataPort != null) return;
            mqttDataPort = MQTTDataPort.GetMQTTDataPort(gameObject, brokerAddress);
            if (mqttDataPort != null)
            {
                mqttDataPort.InitializePort(brokerAddress, username, password, null);
            }
        }

        public void Out(string data)
        {
            EnsurePort();
            if (mqttDataPort == null)
            {
                Debug.LogError("MQTT 数据站未初始化");
                return;
            }

            OnStartOut();

            // With the defaults, data "42" goes out as "42#".
            string outgoing = headStr + data + endStr;

            try
            {
                if (!mqttDataPort.IsOpen)
                {
                    // If the open throws, this call returns before enqueueing. If it returns
                    // without opening, the item is still queued and SendLoop waits for the
                    // connection.
                    mqttDataPort.OpenPort();
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("Failed to connect MQTT Broker: " + ex.Message);
                OnEndOut();
                return;
            }

            if (enableVerboseLog)
            {
                Debug.Log("发送数据入队：" + outgoing);
            }

            // Drops the oldest entries so the new one fits: with maxSendQueue 64 and 64 pending,
            // one is dropped and the count stays at 64. Zero or a negative value leaves the queue
            // unbounded.
            if (maxSendQueue > 0)
            {
                while (sendQueue.Count >= maxSendQueue)
                    sendQueue.Dequeue();
            }
            sendQueue.Enqueue(outgoing);

            if (sendLoopCoroutine == null)
                sendLoopCoroutine = StartCoroutine(SendLoop());
        }

        private System.Collections.IEnumerator SendLoop()
        {
            while (sendQueue.Count > 0)
            {
                // Reset for each item, so every item gets up to timeOut seconds of waiting for a
                // connection.
                float startTime = Time.time;

                // 等待连接可用
                while (mqttDataPort == null || !mqttDataPort.IsOpen)
                {
                    try
                    {
                        if (mqttDataPort != null && !mqttDataPort.IsOpen)
                        {
                            mqttDataPort.OpenPort();
                        }
                    }
                    catch
                    {
                        // ignore and retry
                    }

                    yield return null;

                    // Checked only after yielding, so at least one frame passes before giving up;
                    // a timeOut of zero or less waits forever. On timeout every queued item is
                    // dropped and OnEndOut runs once.
                    if (timeOut > 0 && Time.time - startTime > timeOut)
                    {
                        Debug.LogWarning("MQTT 连接超时，丢弃当前队列发送");
                        sendQueue.Clear();
                        sendLoopCoroutine = null;
                        OnEndOut();
                        yield break;
                    }
                }

                string data = sendQueue.Dequeue();
                try
                {
                    // A send that throws is logged and the item is dropped without retry; the loop
                    // then moves to the next item.
                    mqttDataPort.SendData(topic, data, false);
                    if (enableVerboseLog)
                    {
                        Debug.Log($"Sent to MQTT: topic={topic}, value={data}");
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError("Failed to send data to MQTT Broker: " + ex.Message);
                }
                OnEndOut();

                // 让出一帧
                yield return null;
            }

            // Cleared on normal exit so the next Out starts a new loop.
            sendLoopCoroutine = null;
        }

        void OnDestroy()
        {
            if (sendLoopCoroutine != null)
            {
                StopCoroutine(sendLoopCoroutine);
                sendLoopCoroutine = null;
            }
            sendQueue.Clear();

            // 共享端口不在此关闭，仅释放本组件持有的引用。
            mqttDataPort = null;
        }
    }
}
