using System.Collections;
using UnityEngine;
using UnityEngine.Events;
#if !UNITY_WEBGL
using System.Collections.Concurrent;
#endif

namespace Wormhole
{
    /// <summary>
    /// MQTT数据虫洞，从订阅的主题接收数据。
    /// </summary>
    public class WmhMqttToDataString : WormHoleBase
    {
        private MQTTDataPort mqttDataPort;

        [Header("MQTT Broker 的地址")]
        public string brokerAddress = "tcp://127.0.0.1:1883";
        [Header("MQTT Broker 的用户名")]
        public string username = "admin";
        [Header("MQTT Broker 的密码")]
        public string password = "admin";
        [Header("要订阅的 Topic")]
        public string topic = "test";

        [Header("数据字符串的头，默认空（MQTT 可直接使用整条 payload）")]
        public string headStr = "";
        [Header("数据字符串的尾，默认空；非空时按 head/end 截取")]
        public string endStr = "";

        [Header("轮询接收间隔（秒），为0则每帧检查队列")]
        public float resultDataStringInterval = 0.1f;
        [Header("连接超时时间（秒），0 表示不限制")]
        public float connectTimeOut = 10f;
        [Header("是否只在收到的数据发生变化时才驱动事件")]
        public bool onlyDriveWhenResultDataStringChange = false;
        [Header("标记是否忽略空字符")]
        public bool ignoreEmpty = false;

        private string resultDataString;
        private string lastResultDataString;
        private string resultTopic;
        private bool resultDataStringIsNew = false;

        [Header("【方法参数必须是string值】MQTT payload 字符串")]
        public UnityEvent<string> drivingEventByDataString;

        /// <summary>
        /// 设置Broker地址
        /// </summary>
        public void SetBrokerAddress(string address)
        {
            brokerAddress = address;
            Initialize();
        }

        /// <summary>
        /// 设置订阅 Topic
        /// </summary>
        public void SetTopic(string topicName)
        {
            topic = topicName;
            Initialize();
        }

        /// <summary>
        /// 设置用户名
        /// </summary>
        public void SetUsername(string user)
        {
            username = user;
            Initialize();
        }

        /// <summary>
        /// 设置密码
        /// </summary>
        public void SetPassword(string pass)
        {
            password = pass;
            Initialize();
        }

        public override void Initialize()
        {
            base.Initialize();
            mqttDataPort = MQTTDataPort.GetMQTTDataPort(gameObject, brokerAddress);
            if (mqttDataPort != null)
            {
                mqttDataPort.InitializePort(brokerAddress, username, password, topic);
                if (lockIn)
                {
                    mqttDataPort.OpenPort();//传输进行中重新初始化了数据站，连接后继续接收
                }
            }
        }

        /// <summary>
        /// 开始接收MQTT数据。执行顺序为：
        /// 打开数据接口 -> 开始处理数据线程或协程
        /// </summary>
        public void StartTransData()
        {
            if (lockIn)
            {
                Debug.Log("数据虫洞入口处于锁定状态，执行完当前操作可以用Reset方法对其放开");
                return;
            }
            OnStartTransData();

            if (mqttDataPort == null)
            {
                Initialize();
            }

            if (mqttDataPort == null)
            {
                Debug.LogError("MQTT 数据站未初始化");
                return;
            }

            if (!mqttDataPort.IsOpen)
            {
                mqttDataPort.OpenPort();
            }

            StartCoroutine(ProcessInfo());
            LockIn();
        }

        /// <summary>
        /// 处理 MQTT 数据的协程
        /// </summary>
        private IEnumerator ProcessInfo()
        {
            Debug.Log("启动 MQTT ProcessInfo 协程");

            float startTime = Time.time;
            // 等待连接建立
            while (mqttDataPort != null && !mqttDataPort.IsOpen)
            {
                if (connectTimeOut > 0 && (Time.time - startTime) > connectTimeOut)
                {
                    Debug.LogWarning("MQTT 连接超时，接收中止");
                    EndTransData();
                    yield break;
                }
                yield return null;
            }
            // 订阅 Topic
            if (mqttDataPort != null && !string.IsNullOrEmpty(topic))
            {
                mqttDataPort.SubscribeToTopic(topic);
            }
            Debug.Log("MQTT 已连接并订阅 Topic: " + topic + "，启动数据处理循环");

            while (transferring)
            {
                // 读取最新消息
                (string, string)? result = mqttDataPort != null ? mqttDataPort.GetLatestMessage() : null;
                if (result.HasValue)
                {
                    resultTopic = result.Value.Item1;
                    string payload = result.Value.Item2 ?? "";

                    // head/end 截取
                    if (!string.IsNullOrEmpty(headStr) || !string.IsNullOrEmpty(endStr))
                    {
                        int start = string.IsNullOrEmpty(headStr) ? 0 : payload.IndexOf(headStr);
                        if (start >= 0)
                        {
                            int startAfter = start + (headStr?.Length ?? 0);
                            int end = string.IsNullOrEmpty(endStr) ? payload.Length : payload.IndexOf(endStr, startAfter);
                            if (end >= startAfter)
                                payload = payload.Substring(startAfter, end - startAfter);
                            else
                                payload = "";
                        }
                        else
                        {
                            payload = "";
                        }
                    }

                    if (ignoreEmpty)
                    {
                        if (!string.IsNullOrEmpty(payload))
                        {
                            resultDataString = payload;
                            resultDataStringIsNew = true;
                            haveResultData = true;
                        }
                    }
                    else
                    {
                        resultDataString = payload;
                        resultDataStringIsNew = true;
                        haveResultData = true;
                    }
                }

                if (resultDataStringInterval > 0)
                {
                    yield return new WaitForSeconds(resultDataStringInterval);
                }
                else
                {
                    yield return null;
                }
            }
        }

        protected override void OnUpdateDrivingEvent()
        {
            base.OnUpdateDrivingEvent();
            if (!resultDataStringIsNew) return;

            if (((onlyDriveWhenResultDataStringChange && resultDataString != lastResultDataString) || !onlyDriveWhenResultDataStringChange) && resultDataString != null && drivingEventByDataString != null)
            {
                DriveEventWithString(drivingEventByDataString, resultDataString, out transferring);
            }
            lastResultDataString = resultDataString;
            resultDataStringIsNew = false;
        }

        public override void EndTransData()
        {
            if (mqttDataPort != null && mqttDataPort.IsOpen)
            {
                if (!string.IsNullOrEmpty(topic))
                {
                    mqttDataPort.UnsubscribeFromTopic(topic);
                }
                mqttDataPort.ClosePort();
            }
            base.EndTransData();
            Reset();
        }
    }
}
