/*
 * Reads framed text from a serial port and drives a UnityEvent with each accepted frame.
 * Initialize looks up the port object on this GameObject, keeps it in one of two typed fields, and
 * configures its name, baud rate and frame markers. StartTransData opens the port, starts the
 * port's receive loop plus the ProcessInfo coroutine, and locks the component. ProcessInfo waits
 * for the port to open, then polls the latest frame while transferring is true and hands each
 * accepted frame to OnUpdateDrivingEvent. EndTransData and OnDestroy stop both coroutines.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    /// <summary>
    /// 收串口信息以字符串方式表达
    /// </summary>
    public class WmhSerialToDataString : WormHoleBase
    {
        private SerialNativeDataPort nativeDataPort;
        private SerialDataPort dataPort;
        /// <summary>
        /// The port last bound through Rebind. It is passed a new port in Initialize and null in
        /// OnDestroy.
        /// </summary>
        private SerialDataPortBase retainedPort;
        [Header("数据字符串的头，默认是换行符")]
        public string headStr = "\n";
        [Header("数据字符串的尾，默认是换行符或#号")]
        public string endStr = "#";
        [Header("串口连接在电脑上的串口名称")]
        public string serialCOM = "COM4";
        [Header("串口的波特率")]
        public int serialBaute = 9600;
        [Header("收到的数据间隔时间（秒），为0则每帧产生并执行，大于0则以秒")]
        public float resultDataStringInterval = 0.1f;
        [Header("是否只在收到的数据发生变化时才驱动事件，如果为true，则只有当resultDataString与lastResultDataString不相等时才驱动事件，否则每次数据进来都驱动事件")]
        public bool onlyDriveWhenResultDataStringChange = false;
        [Header("标记是否忽略空字符")]
        public bool ignoreEmpty = true;
        [Header("热路径详细日志（默认关闭）")]
        public bool enableVerboseLog = false;
        private string resultDataString;
        private string lastResultDataString;
        /// <summary>
        /// Set when ProcessInfo stores a frame and cleared by OnUpdateDrivingEvent. An update call
        /// with no new frame therefore drives nothing.
        /// </summary>
        private bool resultDataStringIsNew = false;
        /// <summary>
        /// Handles to the coroutines this component started, kept so that only these two are
        /// stopped.
        /// </summary>
        private Coroutine receiveLoopCoroutine;
        private Coroutine processInfoCoroutine;
        [Header("【方法参数必须是string值】串口字符串换行开始井号结束")]
        public UnityEvent drivingEventByDataString;

        /// <summary>
        /// Returns the native or the managed port depending on the global flag. Only the field
        /// matching that flag is useful.
        /// </summary>
        private SerialDataPortBase ActivePort
        {
            get
            {
                return (WormholeGlobalSetting.builtByIL2CPPInWindowsPlayer) ? nativeDataPort : dataPort;
            }
        }

        /// <summary>
        /// 设置com口的名字
        /// </summary>
        /// <param name="comName"></param>
        public void SetCOM(string comName)
        {
            serialCOM = comName;
            // Re-running Initialize pushes the new name to the port object.
            Initialize();
        }
        /// <summary>
        /// 设置com口的速率
        /// </summary>
        /// <param name="baute"></param>
        public void SetBaute(int baute)
        {
            serialBaute = baute;
            // Re-initializes so the port picks up the new rate.
            Initialize();
        }
        public override void Initialize()
        {
            base.Initialize();
            // The lookup uses the current serialCOM. Changing the name via SetCOM and calling this
            // again re-fetches the port.
            SerialDataPortBase refreshed = SerialDataPortBase.GetSerialDataPortBase(gameObject, serialCOM);
            // The as casts keep exactly one typed field. The other is set to null, and the kept
            // one is also null if the found port is not of that type.
            if (WormholeGlobalSetting.Instance != null && WormholeGlobalSetting.Instance.builtByIL2CPP && Application.platform == RuntimePlatform.WindowsPlayer)
            {
                nativeDataPort = refreshed as SerialNativeDataPort;
                dataPort = null;
            }
            else
            {
                dataPort = refreshed as SerialDataPort;
                nativeDataPort = null;
            }
            SerialDataPortBase.Rebind(ref retainedPort, refreshed);
            if (refreshed != null)
            {
                refreshed.enableVerboseLog = enableVerboseLog;
                // Passes name, baud rate and frame markers only when a port was found. With no
                // port, StartTransData later logs an error.
                refreshed.InitializePort(serialCOM, serialBaute);
                refreshed.RegisterFrameProtocol(headStr, endStr);
            }
        }

        /// <summary>
        /// 虫洞总启动方法，用归类好的数据类型方法驱动事件将跳转数据的方向和流速实体化
        /// </summary>
        public void StartTransData()
        {
            // While locked, repeat starts are refused. The lock is set at the end of this method
            // and released through Reset, which EndTransData calls.
            if (lockIn)
            {
                Debug.Log("数据虫洞入口处于锁定状态，执行完当前操作可以用Reset方法对其放开");
                return;
            }
            OnStartTransData();
            SerialDataPortBase activePort = ActivePort;
            if (activePort == null)
            {
                // The port is created lazily, so StartTransData works even if Initialize was not
                // called first.
                Initialize();
                activePort = ActivePort;
            }
            if (activePort == null)
            {
                Debug.LogError("串口数据站未初始化");
                return;
            }
            activePort.enableVerboseLog = enableVerboseLog;
            // The markers are registered again here so edits made to headStr or endStr after
            // Initialize still apply.
            activePort.RegisterFrameProtocol(headStr, endStr);
            activePort.OpenPort();
            // Stops any earlier pair of loops before starting new ones, so two receive loops never
            // poll the same port from this component.
            StopOwnedCoroutines();
            receiveLoopCoroutine = StartCoroutine(activePort.CoroutineReceiveLoop(0f));
            processInfoCoroutine = StartCoroutine(ProcessInfo());
            LockIn();
        }
        /// <summary>
        /// 等待串口打开后从串口数据站获取最新数据帧并处理的协程
        /// </summary>
        /// <returns></returns>
        IEnumerator ProcessInfo()
        {
            if (enableVerboseLog)
                Debug.Log("启动ProcessInfo协程");
            SerialDataPortBase activePort = ActivePort;
            // Yields one frame at a time until the port reports open. The loop also ends if
            // ActivePort becomes null.
            while (activePort != null && !activePort.IsOpen)
            {
                yield return null;
                activePort = ActivePort;
            }
            if (enableVerboseLog)
                Debug.Log("串口已经打开，启动数据处理循环");
            // Runs only while transferring is true. When it turns false, the loop exits and the
            // handle is cleared.
            while (transferring)
            {
                activePort = ActivePort;
                if (activePort != null && activePort.TryGetLatestFrame(headStr, endStr, out string frame))
                {
                    // With ignoreEmpty on, a null or empty frame is dropped. With it off, every
                    // frame returned by the port is passed on.
                    if (!ignoreEmpty || !string.IsNullOrEmpty(frame))
                    {
                        resultDataString = frame;
                        resultDataStringIsNew = true;
                        haveResultData = true;
                        haveDataIn = true;
                        if (enableVerboseLog)
                            Debug.Log("resultDataString:" + resultDataString);
                        // The event is driven here, right after each accepted frame, rather than
                        // waiting for a separate update.
                        OnUpdateDrivingEvent();
                    }
                }
                // Sets the polling pace. With 0.1, a poll happens at most ten times per second,
                // and frames the port replaces in between are never seen here.
                if (resultDataStringInterval > 0)
                    yield return new WaitForSeconds(resultDataStringInterval);
                else
                    yield return null;
            }
            processInfoCoroutine = null;
        }

        /// <summary>
        /// 驱动事件
        /// </summary>
        protected override void OnUpdateDrivingEvent()
        {
            base.OnUpdateDrivingEvent();
            // Without a fresh frame nothing is driven, so repeated calls do not resend the same
            // string.
            if (!resultDataStringIsNew)
                return;
            // With change-only mode on, the frames "A", "A", "B" drive the event for "A" and "B"
            // only. With it off, all three drive it. A null string is never sent.
            if ((!onlyDriveWhenResultDataStringChange || resultDataString != lastResultDataString) && resultDataString != null)
            {
                if (drivingEventByDataString != null)
                {
                    DriveEventWithString(drivingEventByDataString, resultDataString, out bool drivenCurrentFrame);
                    if (enableVerboseLog && !drivenCurrentFrame)
                        Debug.LogWarning("drivingEventByDataString 未成功调用任何目标方法，请检查事件绑定与目标物体是否激活");
                }
            }
            // lastResultDataString is updated even when the event was skipped, so the comparison
            // is always against the previous frame.
            lastResultDataString = resultDataString;
            resultDataStringIsNew = false;
        }
        public override void EndTransData()
        {
            // Coroutines are stopped before the base ends the transfer and Reset releases the
            // lock.
            StopOwnedCoroutines();
            base.EndTransData();
            Reset();
        }

        private void StopOwnedCoroutines()
        {
            if (receiveLoopCoroutine != null)
            {
                StopCoroutine(receiveLoopCoroutine);
                receiveLoopCoroutine = null;
            }
            if (processInfoCoroutine != null)
            {
                StopCoroutine(processInfoCoroutine);
                processInfoCoroutine = null;
            }
        }

        void OnDestroy()
        {
            // Stops the loops first, then releases the bound port and clears both typed
            // references.
            StopOwnedCoroutines();
            SerialDataPortBase.Rebind(ref retainedPort, null);
            nativeDataPort = null;
            dataPort = null;
        }

    }
}
