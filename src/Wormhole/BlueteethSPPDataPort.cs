/*
 * Wraps a .NET SerialPort as a Unity component that talks to a Bluetooth serial (SPP) link. All
 * InitializePort overloads funnel into InitializeBluetoothPort, which stores the line settings and
 * builds a new, still closed, SerialPort. OpenPort then opens it and raises OnConnected.
 * CoroutineReceiveLoop polls the port, appends bytes to the inherited bytesList and raises
 * OnDataReceived, and ClosePort stops that loop and raises OnDisconnected. A static dictionary
 * maps device keys to component instances, and the static Instance points to the component whose
 * Awake ran last. InitializePort must run before OpenPort, and IsOpen needs both portEnable and an
 * open port.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using UnityEngine;

namespace Wormhole
{
    public class BlueteethSPPDataPort : SerialDataPortBase
    {
        [Header("蓝牙设备配置")]
        [Tooltip("蓝牙设备名称（便于识别，可选）")]
        public string deviceName;
        [Tooltip("部分蓝牙模块需要开启 DTR")]
        public bool dtrEnable = true;

        /// <summary>
        /// Null until the first initialization, and replaced by a new object on every later
        /// initialization.
        /// </summary>
        private SerialPort serialPort;
        /// <summary>
        /// True by default and after a successful initialization, false after one that throws.
        /// While false, OpenPort refuses to connect and IsOpen reports false.
        /// </summary>
        internal bool portEnable { get; private set; } = true;

        /// <summary>
        /// These defaults are used only by the two-argument InitializePort override; parity starts
        /// at the enum's default value, Parity.None.
        /// </summary>
        protected int dataBits = 8;
        protected StopBits stopBits = StopBits.One;
        protected Parity parity;

        /// <summary>
        /// The component whose Awake ran most recently; OnDestroy clears it only if it still points
        /// to the destroyed component.
        /// </summary>
        public static BlueteethSPPDataPort Instance;

        /// <summary>
        /// Static, so every component shares it; the key is the device key passed to
        /// GetBlueteethDataPort.
        /// </summary>
        public static Dictionary<string, BlueteethSPPDataPort> dicDeviceToBlueteethDataPorts = new Dictionary<string, BlueteethSPPDataPort>();

        // ==================== 事件 ====================
        public event Action OnConnected;
        public event Action OnDisconnected;
        public event Action<byte[]> OnDataReceived;

        public override bool IsOpen
        {
            // Openness is derived from portEnable and the live port state rather than from a
            // stored value.
            get => portEnable && serialPort != null && serialPort.IsOpen;
            // The setter ignores its value because the base property declares a protected setter
            // that this override must keep.
            protected set { } // 仍由内部管理 portEnable
        }

        // ==================== 静态工具方法 ====================
        public static string[] GetAvailablePortNames()
        {
            try
            {
                // On failure an empty array is returned instead of throwing, so callers can always
                // iterate the result.
                return SerialPort.GetPortNames();
            }
            catch (Exception e)
            {
                Debug.LogError($"[BlueteethDataPort] 获取串口列表失败: {e.Message}");
                return Array.Empty<string>();
            }
        }

        public static BlueteethSPPDataPort GetBlueteethDataPort(GameObject gameObject, string deviceKey)
        {
            // Calls with no key share the single "default" entry.
            if (string.IsNullOrEmpty(deviceKey))
            {
                deviceKey = "default";
            }

            // Unity's null comparison treats a destroyed component as null, so an entry whose
            // component was destroyed falls through and gets replaced.
            if (dicDeviceToBlueteethDataPorts.TryGetValue(deviceKey, out var existingPort) && existingPort != null)
            {
                return existingPort;
            }

            var port = gameObject.GetComponent<BlueteethSPPDataPort>();
            // A component already registered under another key is not reused, so each key gets its
            // own port. For example, keys "A" then "B" on one GameObject: "A" takes the existing
            // component, and "B" finds it among the values and adds a second one.
            if (port == null || dicDeviceToBlueteethDataPorts.ContainsValue(port))
            {
                port = gameObject.AddComponent<BlueteethSPPDataPort>();
            }

            // The indexer overwrites any stale entry under this key.
            dicDeviceToBlueteethDataPorts[deviceKey] = port;

            return port;
        }
        // ==================== 初始化 ====================
        private void Awake()
        {
            if (Instance != null)
            {
                // The previous Instance is closed only if it is open and not registered in the
                // dictionary; registered ports keep running.
                if (Instance.IsOpen && !dicDeviceToBlueteethDataPorts.ContainsValue(Instance))
                {
                    Instance.ClosePort();
                }
                Instance = null;
            }
            Instance = this;
        }

        internal override void InitializePort(string _portName, int _baudRate)
        {
            // Uses the field defaults for parity, data bits and stop bits, plus the inspector
            // device name.
            InitializeBluetoothPort(_portName, _baudRate, parity, dataBits, stopBits, deviceName);
        }

        /// <summary>
        /// 初始化蓝牙串口连接
        /// </summary>
        /// <param name="_portName">串口名称（如"COM3"）</param>
        /// <param name="_baudRate">波特率（默认9600）</param>
        /// <param name="_deviceName">蓝牙设备名称（用于标识）</param>
        public void InitializePort(string _portName, int _baudRate, string _deviceName = null)
        {
            // Fixed 8 data bits, no parity, one stop bit.
            InitializeBluetoothPort(_portName, _baudRate, Parity.None, 8, StopBits.One, _deviceName);
        }

        /// <summary>
        /// 初始化蓝牙串口连接
        /// </summary>
        /// <param name="_portName">串口名称（如"COM3"）</param>
        /// <param name="_baudRate">波特率（默认9600）</param>
        /// <param name="_parity">奇偶校验（默认无）</param>
        /// <param name="_dataBits">数据位（默认8）</param>
        /// <param name="_stopBits">停止位（默认1）</param>
        /// <param name="_deviceName">蓝牙设备名称（用于标识）</param>
        public void InitializePort(string _portName, int _baudRate, Parity _parity, int _dataBits, StopBits _stopBits, string _deviceName = null)
        {
            InitializeBluetoothPort(_portName, _baudRate, _parity, _dataBits, _stopBits, _deviceName);
        }

        private void InitializeBluetoothPort(string _portName, int _baudRate, Parity _parity, int _dataBits, StopBits _stopBits, string _deviceName)
        {
            try
            {
                // The settings are stored before the port is built, so the log line and later
                // calls see them even if the constructor throws.
                portName = _portName;
                baudRate = _baudRate;
                parity = _parity;
                dataBits = _dataBits;
                stopBits = _stopBits;

                // A null or empty name keeps the value already set in the inspector.
                if (!string.IsNullOrEmpty(_deviceName))
                {
                    deviceName = _deviceName;
                }

                // 防止重复初始化
                if (serialPort != null && serialPort.IsOpen)
                {
                    // The old object is closed before it is replaced; otherwise it would keep the
                    // port open with no reference left to close it.
                    serialPort.Close();
                }

                // Constructing the object does not open the port; OpenPort does that.
                serialPort = new SerialPort(portName, baudRate, parity, dataBits, stopBits)
                {
                    Handshake = Handshake.None, // 蓝牙通常不需要硬件流控
                    ReadBufferSize = readBufferSize
                };

                // Re-enables the port after an earlier failed initialization.
                portEnable = true;
                Debug.Log($"[BlueteethDataPort] 初始化完成 | 设备: {deviceName ?? "未命名"} | 串口: {portName} | 波特率: {baudRate}");
            }
            catch (Exception e)
            {
                // serialPort may still hold the previous, closed object, but OpenPort refuses to
                // use it while portEnable is false.
                portEnable = false;
                Debug.LogError($"[BlueteethDataPort] 初始化失败: {e.Message}\n{e.StackTrace}");
            }
        }

        // ==================== 连接与断开 ====================
        /// <summary>
        /// 打开蓝牙串口
        /// </summary>
        internal override void OpenPort()
        {
            try
            {
                if (!portEnable)
                {
                    Debug.LogWarning("[BlueteethDataPort] 数据站未启用，无法连接");
                    return;
                }

                if (serialPort == null)
                {
                    Debug.LogError("[BlueteethDataPort] 请先调用 InitializePort 初始化");
                    return;
                }

                // An already open port is left as it is, and OnConnected is not raised a second
                // time.
                if (!serialPort.IsOpen)
                {
                    serialPort.Open();
                    // Lets a receive loop started afterwards pass its running check.
                    isRunning = true;
                    Debug.Log($"[BlueteethDataPort] 蓝牙已连接 | 设备: {deviceName ?? "未命名"} | 串口: {portName}");
                    OnConnected?.Invoke();
                }
            }
            catch (Exception e)
            {
                // On failure the exception is only logged, OnConnected is not raised and IsOpen
                // stays false.
                Debug.LogError($"[BlueteethDataPort] 连接失败: {e.Message}");
            }
        }

        /// <summary>
        /// 向蓝牙串口发送数据
        /// </summary>
        /// <param name="bts">要发送的字节数组</param>
        public override bool SendData(byte[] bts)
        {
            if (!IsOpen)
            {
                Debug.LogWarning("[BlueteethDataPort] 未连接，无法发送数据");
                // Callers get false rather than an exception when the port is closed or failed to
                // initialize.
                return false;
            }

            try
            {
                serialPort.Write(bts, 0, bts.Length);
                Debug.Log($"[BlueteethDataPort] 发送成功 | 设备: {deviceName ?? portName} | 字节数: {bts.Length}");
                return true;
            }
            catch (Exception e)
            {
                // Write errors, including a null array, end here and return false.
                Debug.LogError($"[BlueteethDataPort] 发送失败: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// 发送文本字符串（自动转 UTF8）
        /// </summary>
        /// <param name="text">要发送的文本</param>
        /// <param name="encoding">编码方式（默认 UTF8）</param>
        public void SendText(string text, Encoding encoding = null)
        {
            // Null or empty text sends nothing, and the result of SendData is discarded.
            if (string.IsNullOrEmpty(text))
                return;

            encoding = encoding ?? Encoding.UTF8;
            SendData(encoding.GetBytes(text));
        }

        /// <summary>
        /// 协程接收循环（推荐使用）
        /// </summary>
        public override IEnumerator CoroutineReceiveLoop(float intervalSeconds = 0.05f)
        {
            // The buffer is reallocated only if readBufferSize has changed since it was last
            // created.
            if (readBuffer == null || readBuffer.Length != readBufferSize)
            {
                readBuffer = new byte[readBufferSize];
            }

            // Sets the flag itself, so restarting the coroutine after ClosePort works once the
            // port is reopened; the loop exits when the flag is cleared, the port is null or it is
            // closed.
            isRunning = true;

            while (isRunning && serialPort != null && serialPort.IsOpen)
            {
                // Before each read, everything up to and including the last CR or LF is dropped,
                // so bytesList keeps only the unterminated tail plus the new bytes.
                TrimBytesListByNewline();

                try
                {
                    int bytesToRead = serialPort.BytesToRead;
                    if (bytesToRead > 0)
                    {
                        // Reads are capped at the buffer length; any surplus stays in the driver
                        // buffer for the next iteration.
                        int bytesRead = Math.Min(bytesToRead, readBuffer.Length);
                        serialPort.Read(readBuffer, 0, bytesRead);

                        // Subscribers get their own copy, which the next read into readBuffer
                        // cannot overwrite.
                        byte[] receivedData = new byte[bytesRead];
                        Array.Copy(readBuffer, receivedData, bytesRead);

                        for (int i = 0; i < bytesRead; i++)
                        {
                            bytesList.Add(readBuffer[i]);
                        }

                        OnDataReceived?.Invoke(receivedData);
                    }
                }
                catch (Exception e)
                {
                    // Read errors are logged and polling continues.
                    Debug.LogError($"[BlueteethDataPort] 接收异常: {e.Message}");
                }

                // A positive interval waits that many seconds; zero or a negative value waits one
                // frame.
                if (intervalSeconds > 0)
                {
                    yield return new WaitForSeconds(intervalSeconds);
                }
                else
                {
                    yield return null;
                }
            }
        }

        /// <summary>
        /// 清空接收缓冲区
        /// </summary>
        public void ClearReceiveBuffer()
        {
            // Clears only the accumulated list, not bytes still waiting in the driver.
            bytesList.Clear();
        }

        /// <summary>
        /// 检查是否已连接（等待连接成功）
        /// </summary>
        public IEnumerator WaitUntilOpen(float timeout = 10f)
        {
            // The timeout is measured in scaled game time, so it stops advancing while timeScale
            // is 0, and a timeout of 0 or less waits indefinitely. On timeout the coroutine just
            // ends, so callers should check IsOpen afterwards.
            float startTime = Time.time;
            while (!IsOpen)
            {
                if (timeout > 0 && Time.time - startTime > timeout)
                {
                    Debug.LogWarning("[BlueteethDataPort] 连接超时");
                    yield break;
                }
                yield return null;
            }
        }

        public override void ClosePort()
        {
            // Cleared first, so the receive loop stops at its next check even if the port is
            // already closed or closing fails.
            isRunning = false;

            if (serialPort != null && serialPort.IsOpen)
            {
                try
                {
                    serialPort.Close();
                    Debug.Log($"[BlueteethDataPort] 蓝牙已断开 | 设备: {deviceName ?? portName}");
                    // Raised only when an open port closed without an exception.
                    OnDisconnected?.Invoke();
                }
                catch (Exception e)
                {
                    Debug.LogError($"[BlueteethDataPort] 关闭失败: {e.Message}");
                }
            }
        }

        private void OnDestroy()
        {
            // Closes the port when the component is destroyed.
            ClosePort();
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Finds the last CR (0x0D) or LF (0x0A) by scanning from the end and removes every byte up
        /// to and including it. For example, "ab\r\ncd" has its last separator at index 3 and is
        /// left as "cd". A list with no separator is left unchanged.
        /// </summary>
        private void TrimBytesListByNewline()
        {
            if (bytesList.Count == 0)
            {
                return;
            }

            int lastSeparatorIndex = -1;
            for (int i = bytesList.Count - 1; i >= 0; i--)
            {
                if (bytesList[i] == 0x0A || bytesList[i] == 0x0D)
                {
                    lastSeparatorIndex = i;
                    break;
                }
            }

            if (lastSeparatorIndex != -1)
            {
                bytesList.RemoveRange(0, lastSeparatorIndex + 1);
            }
        }
    }
}
