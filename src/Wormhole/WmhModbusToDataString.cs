/*
 * Polls a block of Modbus registers or bits over TCP or a serial RTU line and passes each reading
 * on as a string through a UnityEvent. Initialize picks a ModbusDataPort shared by endpoint,
 * StartTransData opens it and starts ProcessInfo, which reads on a fixed interval while
 * transferring is true. Each successful read is optionally cut between a head and end marker and
 * stored as the new result; OnUpdateDrivingEvent then drives the event once per new reading.
 * EndTransData closes the port and resets the entrance.
 */
using System.Collections;
using UnityEngine;

namespace Wormhole
{
    /// <summary>
    /// Modbus TCP/RTU 读寄存器的数据虫洞：输出寄存器字符串，与 ScaleNetwork 等流式虫洞一致。
    /// </summary>
    public class WmhModbusToDataString : WormHoleBase
    {
        /// <summary>
        /// Null until Initialize finds a port for the current endpoint; StartTransData retries
        /// Initialize once if it is still null.
        /// </summary>
        private ModbusDataPort modbusDataPort;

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

        [Header("读取类型")]
        public ModbusRegisterKind registerKind = ModbusRegisterKind.HoldingRegisters;
        [Header("起始地址（0-based，如保持寄存器 0 对应常见文档 40001）")]
        public ushort startAddress = 0;
        /// <summary>
        /// Number of registers or bits read per poll, starting at startAddress.
        /// </summary>
        [Header("读取数量")]
        public ushort quantity = 1;
        [Header("数据字符串的头，默认空")]
        public string headStr = "";
        [Header("数据字符串的尾，默认空；非空时按 head/end 截取")]
        public string endStr = "";
        [Header("是否只在收到的数据发生变化时才驱动事件")]
        public bool onlyDriveWhenResultDataStringChange = false;
        [Header("标记是否忽略空字符")]
        public bool ignoreEmpty = false;
        [Header("轮询读取间隔（秒），为0则每帧读取")]
        public float resultDataStringInterval = 0.5f;
        [Header("连接超时时间（秒），0 表示不限制")]
        public float connectTimeOut = 10f;

        /// <summary>
        /// Latest processed reading; lastResultDataString is the one seen on the previous drive
        /// check, and resultDataStringIsNew marks a reading not yet handled by
        /// OnUpdateDrivingEvent.
        /// </summary>
        private string resultDataString;
        private string lastResultDataString;
        private bool resultDataStringIsNew;

        [Header("【方法参数必须是string值】Modbus 读值字符串，如 123,456")]
        public UnityEngine.Events.UnityEvent drivingEventByDataString;

        /// <summary>修改配置后调用：切换为 Modbus TCP</summary>
        public void SetHostAddress(string address)
        {
            // Re-initializes so the port is chosen again for the new address.
            hostAddress = address;
            transportMode = ModbusTransportMode.Tcp;
            Initialize();
        }

        /// <summary>修改配置后调用：切换为 Modbus RTU</summary>
        public void SetComPort(string port)
        {
            comPort = port;
            transportMode = ModbusTransportMode.Rtu;
            Initialize();
        }

        /// <summary>修改配置后调用：设置从站地址</summary>
        public void SetSlaveId(byte id)
        {
            slaveId = id;
            Initialize();
        }

        /// <summary>修改配置后调用：设置读取起始地址和数量</summary>
        public void SetReadRange(ushort address, ushort count)
        {
            // No re-initialization is needed: ProcessInfo reads these fields on every poll, so the
            // next read uses the new range.
            startAddress = address;
            quantity = count;
        }

        /// <summary>初始化虫洞：获取 Modbus 通信数据站（GetModbusDataPort）</summary>
        public override void Initialize()
        {
            base.Initialize();
            // 数据站自动匹配：同一 TCP 地址或同一 COM 口共用同一 ModbusDataPort 组件
            string endpointKey = transportMode == ModbusTransportMode.Tcp
                ? hostAddress
                : $"{comPort}_{baudRate}";
            // The key is the host address for TCP and "port_baud" for RTU, e.g. "COM3_9600", so
            // the same COM port at another baud rate gets another key.
            modbusDataPort = ModbusDataPort.GetModbusDataPort(gameObject, endpointKey);
            if (modbusDataPort == null)
            {
                return;
            }

            if (transportMode == ModbusTransportMode.Tcp)
            {
                modbusDataPort.InitializePort(hostAddress, slaveId);
            }
            else
            {
                modbusDataPort.InitializeRtu(comPort, baudRate, slaveId);
            }

            // Only when a transfer is running is the new port opened here; otherwise
            // StartTransData opens it.
            if (lockIn)
            {
                modbusDataPort.OpenPort();//传输进行中更换了数据站，打开后继续轮询
            }
        }

        /// <summary>启动transData，将虫洞装满状态，开始处理输入数据（StartTransData）</summary>
        public void StartTransData()
        {
            if (lockIn)
            {
                Debug.Log("数据虫洞入口处于锁定状态，执行完当前操作可以用Reset方法对其放开");
                return;
            }

            OnStartTransData();

            // A failed lookup is retried once; a second null aborts with an error while the
            // entrance is left unlocked.
            if (modbusDataPort == null)
            {
                Initialize();
            }

            if (modbusDataPort == null)
            {
                Debug.LogError("Modbus 数据站未初始化");
                return;
            }

            if (!modbusDataPort.IsOpen)
            {
                modbusDataPort.OpenPort();
            }

            //此处设置本类的ProcessInfo协程
            StartCoroutine(ProcessInfo());

            LockIn();
        }

        /// <summary>执行开始转换数据后，处理input里数据的核心方法（子类让其运行在协程中，ProcessInfo）</summary>
        IEnumerator ProcessInfo()
        {
            Debug.Log("启动 Modbus ProcessInfo 协程");
            float startTime = Time.time;
            // Waits per frame for the connection; a connectTimeOut of 0 waits without limit, and a
            // null port ends the wait at once.
            while (modbusDataPort != null && !modbusDataPort.IsOpen)
            {
                if (connectTimeOut > 0f && Time.time - startTime > connectTimeOut)
                {
                    Debug.LogWarning("Modbus 连接超时，接收中止");
                    EndTransData();
                    yield break;
                }

                yield return null;
            }

            Debug.Log($"Modbus 已连接，开始轮询 | kind={registerKind} addr={startAddress} qty={quantity}");

            // transferring receives the out value of DriveEventWithString in OnUpdateDrivingEvent,
            // so that value decides whether polling goes on.
            while (transferring)
            {
                if (modbusDataPort != null && modbusDataPort.IsOpen)
                {
                    // Failed or null reads change nothing, so the previous result stays in place.
                    var result = modbusDataPort.Read(registerKind, startAddress, quantity, slaveId);
                    if (result != null && result.success)
                    {
                        string readText = result.text ?? "";
                        // Markers missing from the reading yield an empty string. Example:
                        // "A12,34B" with head "A" and end "B" gives "12,34"; with only head "A"
                        // the rest of the text "12,34B" is kept.
                        if (!string.IsNullOrEmpty(headStr) || !string.IsNullOrEmpty(endStr))
                        {
                            int headIndex = string.IsNullOrEmpty(headStr) ? 0 : readText.IndexOf(headStr);
                            if (headIndex >= 0)
                            {
                                int contentStart = headIndex + (headStr?.Length ?? 0);
                                // The end marker is searched only after the head, so an end marker
                                // that appears earlier does not count.
                                int endIndex = string.IsNullOrEmpty(endStr)
                                    ? readText.Length
                                    : readText.IndexOf(endStr, contentStart);

                                if (endIndex >= contentStart)
                                {
                                    readText = readText.Substring(contentStart, endIndex - contentStart);
                                }
                                else
                                {
                                    readText = "";
                                }
                            }
                            else
                            {
                                readText = "";
                            }
                        }

                        // With ignoreEmpty on, an empty reading neither replaces the result nor
                        // counts as new.
                        if (ignoreEmpty)
                        {
                            if (!string.IsNullOrEmpty(readText))
                            {
                                resultDataString = readText;
                                resultDataStringIsNew = true;
                                haveResultData = true;
                            }
                        }
                        else
                        {
                            resultDataString = readText;
                            resultDataStringIsNew = true;
                            haveResultData = true;
                        }
                    }
                }

                // An interval of 0 or less reads once per frame.
                if (resultDataStringInterval > 0f)
                {
                    yield return new WaitForSeconds(resultDataStringInterval);
                }
                else
                {
                    yield return null;
                }
            }
        }

        /// <summary>发送Event中的方法执行数据，收到数据后执行相应的Event（OnUpdateDrivingEvent）</summary>
        protected override void OnUpdateDrivingEvent()
        {
            base.OnUpdateDrivingEvent();

            if (!resultDataStringIsNew)
            {
                return;
            }

            // With change-only mode on, an unchanged value is still marked as handled but not
            // sent; e.g. readings "5","5","6" drive the event for the first "5" and for "6".
            bool shouldDrive = !onlyDriveWhenResultDataStringChange || resultDataString != lastResultDataString;
            if (shouldDrive && resultDataString != null && drivingEventByDataString != null)
            {
                DriveEventWithString(drivingEventByDataString, resultDataString, out transferring);
            }

            lastResultDataString = resultDataString;
            resultDataStringIsNew = false;
        }

        /// <summary>结束传输数据，下版本该方法可以直接使用（EndTransData）</summary>
        public override void EndTransData()
        {
            // The port is closed before the base end and Reset, so polling stops on its next check
            // of IsOpen.
            if (modbusDataPort != null && modbusDataPort.IsOpen)
            {
                modbusDataPort.ClosePort();
            }

            base.EndTransData();
            Reset();
        }
    }
}
