/*
 * Queues strings and writes them as ASCII bytes to a serial port, one item per frame from a single
 * coroutine, retrying each item a few times. Out rebinds the port when needed, wraps the text in
 * headStr and endStr, tries to open the port and enqueues. SendLoop waits for the port to open,
 * then encodes and sends each item, giving up on it after sendRetry extra attempts. serialDataPort
 * and retainedPort are kept in step through SerialDataPortBase.Rebind, which OnDestroy also calls
 * with null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Wormhole
{
    /// <summary>
    /// 数据输出组件，将数据以字符串的形式发送到串口
    /// </summary>
    public class WOutDataStringToSerial : WOutBase
    {
        [Header("输出的目标串口号")]
        public string portName = "COM3";

        [Header("输出的目标串口的波特率")]
        public int baudRate = 9600;

        [Header("数据字符串的头，默认空，每组数据换行")]
        public string headStr = "";

        [Header("数据字符串的尾，如：#号")]
        public string endStr = "#";

        [Header("发送数据失败的时候，超时等待时间，单位：秒")]
        public float timeOut = 10f;

        [Header("发送队列最大长度，超出丢弃最旧")]
        public int maxSendQueue = 64;

        [Header("单条发送失败时的重试次数")]
        public int sendRetry = 2;

        [Header("热路径详细日志（默认关闭）")]
        public bool enableVerboseLog = false;

        // 字符串队列
        private readonly Queue<string> sendQueue = new Queue<string>();
        /// <summary>
        /// Port looked up by portName for this GameObject; every open and send goes through it.
        /// </summary>
        private SerialDataPortBase serialDataPort;
        /// <summary>
        /// Second reference passed by ref to Rebind; Out binds again whenever this or
        /// serialDataPort is null.
        /// </summary>
        private SerialDataPortBase retainedPort;
        private Coroutine sendLoopCoroutine;

        protected override void Start()
        {
            base.Start();
            BindSerialPort();
        }

        private void BindSerialPort()
        {
            serialDataPort = SerialDataPortBase.GetSerialDataPortBase(gameObject, portName);
            // Runs on every bind, including repeat binds from Out, with the newly looked-up port.
            SerialDataPortBase.Rebind(ref retainedPort, serialDataPort);
            if (serialDataPort != null)
            {
                // The verbose flag is copied to the port only when binding, so a later change
                // reaches the port at the next bind.
                serialDataPort.enableVerboseLog = enableVerboseLog;
                serialDataPort.InitializePort(portName, baudRate);
            }
        }

        /// <summary>
        /// 将数据处理完的字符串发送到串口
        /// </summary>
        /// <param name="data">将要发送到串口的字符串</param>
        public void Out(string data)
        {
            // 防御：若 Start() 尚未完成或 Bind 失败，尝试重新绑定
            if (serialDataPort == null || retainedPort == null)
                BindSerialPort();

            if (serialDataPort == null)
            {
                Debug.LogError("串口数据站未初始化");
                return;
            }

            OnStartOut();

            // 添加头尾
            string outgoing = headStr + data + endStr;

            try
            {
                if (!serialDataPort.IsOpen)
                {
                    serialDataPort.OpenPort();
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("Failed to open serial port: " + ex.Message);
                OnEndOut();
                return;
            }

            if (enableVerboseLog)
            {
                Debug.Log("发送数据入队：" + outgoing);
            }

            // 加入发送队列，等待发送完成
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
                float startTime = Time.time;

                while (serialDataPort == null || !serialDataPort.IsOpen)
                {
                    if (enableVerboseLog)
                        Debug.Log("等待打开串口。");

                    try
                    {
                        if (serialDataPort != null && !serialDataPort.IsOpen)
                        {
                            serialDataPort.OpenPort();
                        }
                    }
                    catch
                    {
                        // ignore and retry
                    }

                    yield return null;

                    // Checked after the yield; a timeOut of zero or less waits forever. On timeout
                    // the whole queue is dropped and OnEndOut runs once.
                    if (timeOut > 0 && Time.time - startTime > timeOut)
                    {
                        Debug.LogWarning("串口打开超时，丢弃当前队列发送");
                        sendQueue.Clear();
                        sendLoopCoroutine = null;
                        OnEndOut();
                        yield break;
                    }
                }

                string value = sendQueue.Dequeue();
                // Encoding.ASCII replaces each character outside 0-127 with '?', so non-ASCII text
                // is not sent as written.
                byte[] data = Encoding.ASCII.GetBytes(value);

                bool ok = false;
                // sendRetry 2 gives 3 attempts, and a negative value still gives 1.
                int attempts = Mathf.Max(1, sendRetry + 1);
                for (int i = 0; i < attempts; i++)
                {
                    ok = serialDataPort.SendData(data);
                    if (ok) break;

                    // Waits 50 ms after every failed attempt, including the last, and reopens the
                    // port if it has closed.
                    yield return new WaitForSeconds(0.05f);
                    if (serialDataPort != null && !serialDataPort.IsOpen)
                    {
                        try { serialDataPort.OpenPort(); } catch { }
                    }
                }

                // When all attempts fail the item is dropped, and that failure is logged only when
                // verbose logging is on.
                if (ok)
                {
                    if (enableVerboseLog)
                        Debug.Log($"Sent to serial: {value}, bytes.Length:{data.Length}");
                }
                else if (enableVerboseLog)
                {
                    Debug.LogWarning("串口发送失败已放弃: " + value);
                }

                OnEndOut();
                yield return null;
            }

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
            // Counterpart of the Rebind in BindSerialPort; it runs after the loop is stopped, so
            // no queued send uses the port afterwards.
            SerialDataPortBase.Rebind(ref retainedPort, null);
            serialDataPort = null;
        }
    }
}
