/*
 * Queues strings and writes their values to a Modbus slave over TCP or a serial RTU line, one
 * write per frame from a single coroutine. Out wraps the text in headStr and endStr, tries to open
 * the port and enqueues. SendLoop waits for the connection, removes the wrapping again with
 * StripHeadAndEnd, and passes the remaining text to the data port with startAddress, writeKind and
 * slaveId. The port is looked up with a key built from the transport settings, so those settings
 * must be set before Start or the first Out. Out, SendLoop and OnDestroy share the queue and the
 * coroutine handle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Wormhole
{
    /// <summary>
    /// 数据输出组件：将字符串通过 Modbus（TCP 或 RTU）发送到工业 PLC。
    ///
    /// 地址推荐写法：
    /// - Modbus TCP：host、host:port 或 tcp://host:port
    ///
    /// Modbus 是 master/slave 协议，本组件以 master 发起写请求。
    /// 写入类型（WriteKind）只能是 HoldingRegisters / Coils（output/写通道）。
    /// 发送前会去掉数据字符串的头尾再解析数值。
    /// </summary>
    public class WOutDataStringToModbus : WOutBase
    {
        [Header("连接模式：Tcp 或 Rtu")]
        public ModbusTransportMode transportMode = ModbusTransportMode.Tcp;

        [Header("Modbus TCP：地址（支持 host / host:port / tcp://host:port）")]
        public string hostAddress = "tcp://127.0.0.1:502";

        [Header("Modbus RTU：串口号")]
        public string comPort = "COM3";

        [Header("Modbus RTU：波特率")]
        public int baudRate = 9600;

        [Header("从站地址（Slave ID / Unit ID）")]
        public byte slaveId = 1;

        [Header("写入类型（仅 HoldingRegisters / Coils 可写）")]
        public ModbusRegisterKind writeKind = ModbusRegisterKind.HoldingRegisters;

        [Header("起始地址（0-based）")]
        public ushort startAddress = 0;

        [Header("数据字符串的头，默认空")]
        public string headStr = "";

        [Header("数据字符串的尾，如：#号（发送前会去掉头尾再解析数值）")]
        public string endStr = "";

        [Header("发送数据失败的时候，超时等待时间，单位：秒")]
        public float timeOut = 10f;

        [Header("发送队列最大长度，超出丢弃最旧")]
        public int maxSendQueue = 64;

        [Header("热路径详细日志（默认关闭）")]
        public bool enableVerboseLog = false;

        [Header("Modbus 数据站")]
        public ModbusDataPort modbusDataPort;

        /// <summary>
        /// Pending framed strings, oldest first; bounded by maxSendQueue in Out.
        /// </summary>
        private readonly Queue<string> sendQueue = new Queue<string>();
        /// <summary>
        /// Non-null while SendLoop runs, which keeps Out from starting a second loop.
        /// </summary>
        private Coroutine sendLoopCoroutine;

        protected override void Start()
        {
            base.Start();
            EnsurePort();
        }

        private void EnsurePort()
        {
            if (modbusDataPort != null) return;
            // The lookup key is the host address for TCP, or "COM3_9600" for RTU with the
            // defaults. Changing the mode, address or baud rate after a port is held has no
            // effect, because the early return above skips this.
            string key = transportMode == ModbusTransportMode.Tcp ? hostAddress : $"{comPort}_{baudRate}";
            modbusDataPort = ModbusDataPort.GetModbusDataPort(gameObject, key);
            if (modbusDataPort == null) return;

            // Only the branch for the current transportMode initializes the port, so TCP mode
            // ignores the RTU fields and RTU mode ignores hostAddress.
            if (transportMode == ModbusTransportMode.Tcp)
            {
                modbusDataPort.InitializePort(hostAddress, slaveId);
            }
            else
            {
                modbusDataPort.InitializeRtu(comPort, baudRate, slaveId);
            }
        }

        public void Out(string data)
        {
            EnsurePort();
            if (modbusDataPort == null)
            {
                Debug.LogError("Modbus 数据站未初始化");
                return;
            }

            OnStartOut();

            // The wrapping added here is removed again in SendLoop, so the value written is the
            // trimmed data. With endStr "#", " 12 " becomes " 12 #" and is written as "12".
            string outgoing = headStr + data + endStr;

            try
            {
                if (!modbusDataPort.IsOpen)
                {
                    // If the open throws, nothing is queued. If it returns without opening, the
                    // item queues and SendLoop keeps retrying until timeOut.
                    modbusDataPort.OpenPort();
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("Failed to connect Modbus device: " + ex.Message);
                OnEndOut();
                return;
            }

            if (enableVerboseLog)
            {
                Debug.Log("发送数据入队：" + outgoing);
            }

            if (maxSendQueue > 0)
            {
                // Drops the oldest entries first, so the queue never exceeds maxSendQueue; zero or
                // a negative value means no limit.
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
                // Each item gets its own timeOut window for the connection to come up.
                float startTime = Time.time;

                while (modbusDataPort == null || !modbusDataPort.IsOpen)
                {
                    try
                    {
                        if (modbusDataPort != null && !modbusDataPort.IsOpen)
                        {
                            modbusDataPort.OpenPort();
                        }
                    }
                    catch
                    {
                        // ignore and retry
                    }

                    yield return null;

                    // Tested after the yield, so at least one frame passes; a timeOut of zero or
                    // less waits forever. On timeout the whole queue is dropped and OnEndOut runs
                    // once.
                    if (timeOut > 0 && Time.time - startTime > timeOut)
                    {
                        Debug.LogWarning("Modbus 连接超时，丢弃当前队列发送");
                        sendQueue.Clear();
                        sendLoopCoroutine = null;
                        OnEndOut();
                        yield break;
                    }
                }

                string data = sendQueue.Dequeue();
                try
                {
                    // Stripping runs inside the try, so an exception from it or from SendData is
                    // logged and only that item is lost.
                    string valueText = StripHeadAndEnd(data);
                    // A false return counts as a failed write and is logged as an error; the item
                    // is not retried.
                    bool sent = modbusDataPort.SendData(valueText, startAddress, writeKind, slaveId);
                    if (!sent)
                    {
                        Debug.LogError(
                            $"Failed to send data to Modbus: kind={writeKind}, addr={startAddress}, value={valueText}");
                    }
                    else if (enableVerboseLog)
                    {
                        Debug.Log($"Sent to Modbus: kind={writeKind}, addr={startAddress}, value={valueText}");
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError("Failed to send data to Modbus device: " + ex.Message);
                }

                OnEndOut();
                // Yields one frame between writes, so at most one write goes out per frame.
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

            // 共享端口不在此关闭，仅释放本组件持有的引用。
            modbusDataPort = null;
        }

        /// <summary>
        /// Removes at most one headStr from the start and one endStr from the end, then trims
        /// whitespace, and turns null into an empty string. With head "&lt;" and end "&gt;", "&lt;
        /// 7 &gt;" gives "7". A side is removed only when it matches, so "7" with end "#" stays
        /// "7".
        /// </summary>
        private string StripHeadAndEnd(string raw)
        {
            string text = raw ?? string.Empty;

            if (!string.IsNullOrEmpty(headStr) && text.StartsWith(headStr))
                text = text.Substring(headStr.Length);

            if (!string.IsNullOrEmpty(endStr) && text.EndsWith(endStr))
                text = text.Substring(0, text.Length - endStr.Length);

            return text.Trim();
        }
    }
}
