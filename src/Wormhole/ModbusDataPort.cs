/*
 * Drives a Modbus master over TCP or serial RTU from a Unity component, with a keyed lookup and a
 * single Instance pointer. Settings come from the serialized fields or from an Initialize method;
 * OpenPort then builds the TcpClient or SerialPort and the master, and IsOpen is computed live
 * from portEnable, the master and the underlying connection. Reads run synchronously on the
 * caller's thread; each success replaces the single queued result and raises OnDataReceived.
 * Writes return a bool and log failures, and SendData parses text and picks a single or multiple
 * write by count. ClosePort releases everything and clears the queue; OnDisable and OnDestroy both
 * call it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using UnityEngine;

namespace Wormhole
{
    /// <summary>Modbus 一次读取结果</summary>
    public class ModbusReadResult
    {
        public byte slaveId;
        public ModbusRegisterKind kind;
        public ushort startAddress;
        /// <summary>
        /// Filled only for holding and input register reads.
        /// </summary>
        public ushort[] registers;
        /// <summary>
        /// Filled only for coil and discrete input reads.
        /// </summary>
        public bool[] bits;
        /// <summary>
        /// Comma-joined values as produced by FormatUshorts or FormatBools; empty on failure.
        /// </summary>
        public string text;
        public string error;
        public bool success;
    }

    /// <summary>
    /// Modbus 数据站：基于 NModbus4，支持 TCP / RTU 传输。
    /// </summary>
    public class ModbusDataPort : DataPortBase
    {
        /// <summary>
        /// Maps a key to its port; entries are not removed when a component is destroyed, which
        /// GetModbusDataPort handles with its null check.
        /// </summary>
        public static Dictionary<string, Wormhole.ModbusDataPort> dicKeyToModbusDataPorts = new Dictionary<string, Wormhole.ModbusDataPort>();
        public static Wormhole.ModbusDataPort Instance;

        [Header("连接模式")]
        public ModbusTransportMode transportMode = ModbusTransportMode.Tcp;

        [Header("Modbus TCP")]
        public string host = "127.0.0.1";
        public int tcpPort = 502;

        [Header("Modbus RTU")]
        public string comPort = "COM3";
        public int baudRate = 9600;
        public int dataBits = 8;
        public StopBits stopBits = StopBits.One;
        public Parity parity = Parity.None;

        [Header("通用参数")]
        public byte slaveId = 1;
        /// <summary>
        /// Also bounds the TCP connect wait in OpenPort, with a floor of 3000 ms.
        /// </summary>
        public int readTimeoutMs = 1000;
        public int writeTimeoutMs = 1000;

        /// <summary>
        /// Holds at most one result, because EnqueueResult clears it before adding.
        /// </summary>
        private readonly Queue<ModbusReadResult> resultQueue = new Queue<ModbusReadResult>();
        /// <summary>
        /// Guards every access to resultQueue, so a caller on another thread can dequeue while
        /// reads enqueue.
        /// </summary>
        private readonly object queueLock = new object();

        private TcpClient tcpClient;
        private SerialPort serialPort;
        /// <summary>
        /// Non-null only after a successful OpenPort; CloseResources disposes it and sets it back
        /// to null.
        /// </summary>
        private Modbus.Device.IModbusMaster master;

        internal bool portEnable { get; private set; } = true;

        public event Action OnConnected;
        public event Action OnDisconnected;
        public event Action<ModbusReadResult> OnDataReceived;

        public override bool IsOpen
        {
            get
            {
                // Example: in TCP mode with a master present, a client whose Connected flag has
                // turned false makes this return false, and every read and write then refuses to
                // run.
                if (!portEnable || master == null) return false;
                if (transportMode == ModbusTransportMode.Tcp)
                    return tcpClient != null && tcpClient.Connected;
                return serialPort != null && serialPort.IsOpen;
            }
            protected set { }
        }

        public static ModbusDataPort GetModbusDataPort(GameObject gameObject, string key)
        {
            if (string.IsNullOrEmpty(key)) key = "default";
            // The != null test uses Unity's overloaded equality, so a key still mapped to a
            // destroyed component is treated as missing and remapped by the indexer below.
            if (dicKeyToModbusDataPorts.TryGetValue(key, out var mb) && mb != null) return mb;
            var dp = gameObject.GetComponent<Wormhole.ModbusDataPort>();
            // Reuses the existing component unless another key already owns it, so each key gets
            // its own port.
            if (dp == null || dicKeyToModbusDataPorts.ContainsValue(dp)) dp = gameObject.AddComponent<Wormhole.ModbusDataPort>();
            dicKeyToModbusDataPorts[key] = dp;
            return dp;
        }

        void Awake()
        {
            // The previous Instance is closed only if it is a different component, is connected
            // and is not registered under any key.
            if (Instance != null && Instance != this && Instance.IsOpen && !dicKeyToModbusDataPorts.ContainsValue(Instance))
                Instance.ClosePort();
            Instance = this;
        }

        /// <summary>初始化为 TCP 模式（hostOrUrl 支持 "192.168.1.10:502" 或 "tcp://127.0.0.1:502"）</summary>
        public void InitializePort(string hostOrUrl, byte _slaveId = 1)
        {
            transportMode = ModbusTransportMode.Tcp;
            ParseHostAndPort(hostOrUrl, out host, out tcpPort);
            slaveId = _slaveId;
            portEnable = true;
            Debug.Log($"[ModbusDataPort] TCP 初始化 | {host}:{tcpPort} | slaveId={slaveId}");
        }

        public void InitializeTcp(string _host, int _port, byte _slaveId = 1)
        {
            transportMode = ModbusTransportMode.Tcp;
            host = _host;
            tcpPort = _port;
            slaveId = _slaveId;
            portEnable = true;
            Debug.Log($"[ModbusDataPort] TCP 初始化 | {host}:{tcpPort} | slaveId={slaveId}");
        }

        public void InitializeRtu(string _comPort, int _baudRate, byte _slaveId = 1)
        {
            transportMode = ModbusTransportMode.Rtu;
            comPort = _comPort;
            baudRate = _baudRate;
            slaveId = _slaveId;
            portEnable = true;
            Debug.Log($"[ModbusDataPort] RTU 初始化 | {comPort} @ {baudRate} | slaveId={slaveId}");
        }

        /// <summary>打开 Modbus 连接</summary>
        public void OpenPort()
        {
            if (!portEnable)
            {
                Debug.LogWarning("[ModbusDataPort] 数据站未启用");
                return;
            }
            // Returns early while connected, so new settings apply only after ClosePort.
            if (IsOpen) return;

            try
            {
                // Releases leftovers of an earlier partial attempt, such as a client left behind
                // without a master, before building new ones.
                CloseResources();

                if (transportMode == ModbusTransportMode.Tcp)
                {
                    tcpClient = new TcpClient();
                    var connectTask = tcpClient.ConnectAsync(host, tcpPort);
                    // Blocks the calling thread for up to max(readTimeoutMs, 3000) ms; with the
                    // default 1000 it waits 3000. A refused connection surfaces from Wait as an
                    // exception and is caught below.
                    if (!connectTask.Wait(Math.Max(readTimeoutMs, 3000)))
                        throw new TimeoutException($"连接 {host}:{tcpPort} 超时");
                    master = Modbus.Device.ModbusIpMaster.CreateIp(tcpClient);
                }
                else
                {
                    serialPort = new SerialPort(comPort, baudRate, parity, dataBits, stopBits)
                    {
                        ReadTimeout = readTimeoutMs,
                        WriteTimeout = writeTimeoutMs
                    };
                    // Throws if the port is missing or busy; the catch below handles it.
                    serialPort.Open();
                    master = Modbus.Device.ModbusSerialMaster.CreateRtu(serialPort);
                }

                // These timeouts bound each Modbus transaction made through the master.
                if (master.Transport != null)
                {
                    master.Transport.ReadTimeout = readTimeoutMs;
                    master.Transport.WriteTimeout = writeTimeoutMs;
                }

                Debug.Log($"[ModbusDataPort] 已连接 | mode={transportMode}");
                OnConnected?.Invoke();
            }
            catch (Exception e)
            {
                // Frees whatever was built before the failure; no exception reaches the caller,
                // who must check IsOpen afterwards.
                CloseResources();
                Debug.LogError("[ModbusDataPort] 连接失败: " + e.Message);
            }
        }

        /// <summary>同步读取寄存器/线圈</summary>
        public ModbusReadResult Read(ModbusRegisterKind kind, ushort startAddress, ushort quantity, byte? overrideSlaveId = null)
        {
            var result = new ModbusReadResult
            {
                slaveId = overrideSlaveId ?? slaveId,
                kind = kind,
                startAddress = startAddress
            };

            if (!IsOpen)
            {
                result.success = false;
                result.error = "Modbus 未连接";
                result.text = string.Empty;
                return result;
            }

            try
            {
                byte sid = result.slaveId;
                // Each kind maps to one Modbus read: register kinds fill registers and bit kinds
                // fill bits. Any exception from the master, such as a timeout or device error, is
                // caught below and becomes a failed result.
                switch (kind)
                {
                    case ModbusRegisterKind.HoldingRegisters:
                        result.registers = master.ReadHoldingRegisters(sid, startAddress, quantity);
                        result.text = FormatUshorts(result.registers);
                        break;
                    case ModbusRegisterKind.InputRegisters:
                        result.registers = master.ReadInputRegisters(sid, startAddress, quantity);
                        result.text = FormatUshorts(result.registers);
                        break;
                    case ModbusRegisterKind.Coils:
                        result.bits = master.ReadCoils(sid, startAddress, quantity);
                        result.text = FormatBools(result.bits);
                        break;
                    case ModbusRegisterKind.DiscreteInputs:
                        result.bits = master.ReadInputs(sid, startAddress, quantity);
                        result.text = FormatBools(result.bits);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(kind));
                }
                result.success = true;
                // Only successful reads are queued and raised through OnDataReceived; failures are
                // only returned and logged.
                EnqueueResult(result);
            }
            catch (Exception e)
            {
                result.success = false;
                result.error = e.Message;
                result.text = string.Empty;
                Debug.LogError("[ModbusDataPort] 读取失败: " + e.Message);
            }

            return result;
        }

        /// <summary>写单个保持寄存器</summary>
        public bool WriteSingleRegister(ushort address, ushort value, byte? overrideSlaveId = null)
        {
            if (!IsOpen)
            {
                Debug.LogWarning("[ModbusDataPort] 未连接，无法写入");
                return false;
            }
            try
            {
                master.WriteSingleRegister(overrideSlaveId ?? slaveId, address, value);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError("[ModbusDataPort] 写入失败: " + e.Message);
                return false;
            }
        }

        /// <summary>写多个保持寄存器</summary>
        public bool WriteMultipleRegisters(ushort startAddress, ushort[] values, byte? overrideSlaveId = null)
        {
            // A null or empty array returns false without logging.
            if (!IsOpen || values == null || values.Length == 0) return false;
            try
            {
                master.WriteMultipleRegisters(overrideSlaveId ?? slaveId, startAddress, values);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError("[ModbusDataPort] 写入失败: " + e.Message);
                return false;
            }
        }

        /// <summary>写单个线圈</summary>
        public bool WriteSingleCoil(ushort address, bool value, byte? overrideSlaveId = null)
        {
            if (!IsOpen)
            {
                Debug.LogWarning("[ModbusDataPort] 未连接，无法写入");
                return false;
            }
            try
            {
                master.WriteSingleCoil(overrideSlaveId ?? slaveId, address, value);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError("[ModbusDataPort] 写入线圈失败: " + e.Message);
                return false;
            }
        }

        /// <summary>写多个线圈</summary>
        public bool WriteMultipleCoils(ushort startAddress, bool[] values, byte? overrideSlaveId = null)
        {
            if (!IsOpen || values == null || values.Length == 0) return false;
            try
            {
                master.WriteMultipleCoils(overrideSlaveId ?? slaveId, startAddress, values);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError("[ModbusDataPort] 写入线圈失败: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// 将字符串解析为寄存器数值后写入（模块松耦合入口）。
        /// 保持寄存器/输入寄存器: 逗号或空格分隔的 ushort 列表
        /// 线圈/离散输入: 逗号或空格分隔的 0/1 或 true/false
        /// </summary>
        public bool SendData(string data, ushort startAddress, ModbusRegisterKind kind = ModbusRegisterKind.HoldingRegisters, byte? overrideSlaveId = null)
        {
            if (string.IsNullOrEmpty(data))
            {
                Debug.LogWarning("[ModbusDataPort] 发送数据为空");
                return false;
            }

            // Input registers and discrete inputs cannot be written in Modbus, so they are
            // rejected before parsing.
            if (kind == ModbusRegisterKind.InputRegisters || kind == ModbusRegisterKind.DiscreteInputs)
            {
                Debug.LogError($"[ModbusDataPort] {kind} 为只读，无法写入");
                return false;
            }

            if (kind == ModbusRegisterKind.Coils)
            {
                if (!TryParseBools(data, out var bools) || bools.Length == 0)
                {
                    Debug.LogError("[ModbusDataPort] 无法解析线圈数据: " + data);
                    return false;
                }
                // Example: "1" writes one coil with WriteSingleCoil, while "1,0,1" writes three
                // coils starting at startAddress.
                if (bools.Length == 1)
                    return WriteSingleCoil(startAddress, bools[0], overrideSlaveId);
                return WriteMultipleCoils(startAddress, bools, overrideSlaveId);
            }

            if (!TryParseUshorts(data, out var values) || values.Length == 0)
            {
                Debug.LogError("[ModbusDataPort] 无法解析寄存器数据: " + data);
                return false;
            }

            // Example: "100 200" writes [100, 200] with WriteMultipleRegisters; "70000" fails to
            // parse as ushort and returns false.
            if (values.Length == 1)
                return WriteSingleRegister(startAddress, values[0], overrideSlaveId);
            return WriteMultipleRegisters(startAddress, values, overrideSlaveId);
        }

        public static bool TryParseUshorts(string data, out ushort[] values)
        {
            values = null;
            if (string.IsNullOrWhiteSpace(data)) return false;
            // Commas, semicolons, spaces and tabs all separate values, and empty pieces are
            // dropped, so "1,,2" gives [1, 2]. One bad token fails the whole parse and leaves
            // values null.
            var parts = data.Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var list = new List<ushort>(parts.Length);
            foreach (var p in parts)
            {
                if (!ushort.TryParse(p.Trim(), out var v)) return false;
                list.Add(v);
            }
            values = list.ToArray();
            return values.Length > 0;
        }

        public static bool TryParseBools(string data, out bool[] values)
        {
            values = null;
            if (string.IsNullOrWhiteSpace(data)) return false;
            var parts = data.Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var list = new List<bool>(parts.Length);
            foreach (var p in parts)
            {
                // Tokens are matched case-insensitively: "ON, 0 ,yes" gives [true, false, true].
                string t = p.Trim().ToLowerInvariant();
                if (t == "1" || t == "true" || t == "on" || t == "yes") list.Add(true);
                else if (t == "0" || t == "false" || t == "off" || t == "no") list.Add(false);
                else return false;
            }
            values = list.ToArray();
            return values.Length > 0;
        }

        /// <summary>周期轮询读取（协程）</summary>
        public IEnumerator CoroutinePollLoop(ModbusRegisterKind kind, ushort startAddress, ushort quantity, float intervalSeconds = 0.5f)
        {
            // IsOpen is checked before each read, so the loop ends after the connection drops.
            // Each Read blocks the frame for a whole transaction, and its result is only reachable
            // through OnDataReceived or GetLatestResult. A non-positive interval reads every
            // frame.
            while (IsOpen)
            {
                Read(kind, startAddress, quantity);
                if (intervalSeconds > 0f)
                    yield return new WaitForSeconds(intervalSeconds);
                else
                    yield return null;
            }
        }

        public ModbusReadResult GetLatestResult()
        {
            lock (queueLock)
            {
                // Returns null when no new result arrived since the last call; dequeuing empties
                // the one-slot queue.
                if (resultQueue.Count == 0) return null;
                return resultQueue.Dequeue();
            }
        }

        /// <summary>取最近一次成功结果的文本形式</summary>
        public string GetLatestString()
        {
            var r = GetLatestResult();
            // Null both when nothing is queued and for a failed result.
            if (r == null || !r.success) return null;
            return r.text ?? string.Empty;
        }

        public IEnumerator WaitUntilOpen(float timeout = 10f)
        {
            // Time.time is scaled game time, so the timeout follows Time.timeScale. A non-positive
            // timeout waits forever. This only waits and never opens the port, and it ends the
            // same way on success and timeout, so callers must check IsOpen afterwards.
            float startTime = Time.time;
            while (!IsOpen)
            {
                if (timeout > 0f && Time.time - startTime > timeout)
                {
                    Debug.LogWarning("[ModbusDataPort] 连接超时");
                    yield break;
                }
                yield return null;
            }
        }

        /// <summary>
        /// Raises OnDisconnected on every call, even when nothing was connected, and leaves
        /// portEnable unchanged, so OpenPort can reconnect later.
        /// </summary>
        public override void ClosePort()
        {
            CloseResources();
            lock (queueLock)
                resultQueue.Clear();
            Debug.Log("[ModbusDataPort] 已断开连接");
            OnDisconnected?.Invoke();
        }

        protected virtual void OnDisable()
        {
            ClosePort();
        }

        void OnDestroy()
        {
            ClosePort();
            if (Instance == this) Instance = null;
        }

        private void EnqueueResult(ModbusReadResult result)
        {
            lock (queueLock)
            {
                // Clearing first keeps only the newest result, so a slow consumer sees the current
                // value rather than a backlog.
                resultQueue.Clear();
                resultQueue.Enqueue(result);
            }
            // Raised after the lock is released, so handlers never run while holding queueLock.
            OnDataReceived?.Invoke(result);
        }

        /// <summary>
        /// Disposes the master first, then the transport. Each step has its own try, so a failure
        /// in one still lets the others run and their fields are still reset. Resources that are
        /// already null are skipped.
        /// </summary>
        private void CloseResources()
        {
            try
            {
                master?.Dispose();
            }
            catch { }
            master = null;

            try
            {
                if (tcpClient != null)
                {
                    tcpClient.Close();
                    tcpClient = null;
                }
            }
            catch { }

            try
            {
                if (serialPort != null)
                {
                    if (serialPort.IsOpen) serialPort.Close();
                    serialPort.Dispose();
                    serialPort = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Example: [10, 20, 30] gives "10,20,30", which TryParseUshorts reads back; null or empty
        /// gives "".
        /// </summary>
        public static string FormatUshorts(ushort[] values)
        {
            if (values == null || values.Length == 0) return string.Empty;
            var sb = new StringBuilder();
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(values[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Example: [true, false, true] gives "1,0,1".
        /// </summary>
        public static string FormatBools(bool[] values)
        {
            if (values == null || values.Length == 0) return string.Empty;
            var sb = new StringBuilder();
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(values[i] ? '1' : '0');
            }
            return sb.ToString();
        }

        private static void ParseHostAndPort(string input, out string parsedHost, out int parsedPort)
        {
            parsedHost = "127.0.0.1";
            parsedPort = 502;
            if (string.IsNullOrEmpty(input)) return;

            string s = input.Trim();
            if (s.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(6);
            else if (s.StartsWith("modbus://", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(9);

            int colon = s.LastIndexOf(':');
            if (colon > 0 && int.TryParse(s.Substring(colon + 1), out var p))
            {
                parsedHost = s.Substring(0, colon);
                parsedPort = p;
                return;
            }

            parsedHost = s;
        }
    }
}
