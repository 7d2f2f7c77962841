/*
 * Reads text frames from an Arduino over a serial port and drives Unity events from them.
 * Initialize picks a native or managed port object for the configured COM name. StartTransData
 * opens that port and starts two coroutines: the port's receive loop, and ProcessInfo, which polls
 * the newest frame and parses it into resultInts and resultBools. OnUpdateDrivingEvent pushes
 * those arrays into the DispBoolToEvent components and int events, and EndTransData or OnDestroy
 * stops both coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Wormhole;

namespace Wormhole
{
    /// <summary>
    /// Bool值直接驱动对应的方法事件
    /// </summary>
    [Serializable]
    public class BoolEvent
    {
        /// <summary>
        /// Not serialized, so it is never saved with the component.
        /// </summary>
        [NonSerialized] internal bool value;
        public BoolDrivingType boolDrivingType;
        public UnityEvent targetEvent;
    }

    /// <summary>
    /// Int值直接驱动对应的方法事件（值和方法的参数对应）
    /// </summary>
    [Serializable]
    public class IntEvent
    {
        [NonSerialized] internal bool value;
        public UnityEvent targetEvent;
    }

    public class WmhArduinoToBoolsInts : WormHoleBase
    {
        [Header("Arduino连接在电脑上的串口名称")]
        public string arduinoCOM = "COM4";
        [Header("Arduino的波特率")]
        public int arduinoBaute = 9600;
        [Header("收到的数据间隔时间（秒），为0则每帧产生并执行，大于0则以秒")]
        public float resultDataStringInterval = 0.1f;

        /// <summary>
        /// Only one of these two is set at a time; Initialize nulls the other.
        /// </summary>
        private SerialNativeDataPort nativeDataPort;
        private SerialDataPort dataPort;
        /// <summary>
        /// Holds the port handed to Rebind so OnDestroy can rebind it to null.
        /// </summary>
        private SerialDataPortBase retainedPort;
        private Coroutine receiveLoopCoroutine;
        private Coroutine processInfoCoroutine;

        [Header("Arduino板子数字信号端(D2~D13)的bool值按数组顺序对应的驱动事件DispBoolToEvent")]
        public DispBoolToEvent[] drivingEventByBools;
        [Header("【方法参数必须是int值】Arduino板子模拟信号端(A0-A5)的int值（0~1023）按数组顺序对应的驱动事件")]
        public UnityEvent[] drivingEventByInts;

        /// <summary>
        /// Reads the static flag set in WormholeGlobalSetting.Awake; while that flag is false, the
        /// managed port is used.
        /// </summary>
        private SerialDataPortBase ActivePort
        {
            get
            {
                return WormholeGlobalSetting.builtByIL2CPPInWindowsPlayer ? nativeDataPort : dataPort;
            }
        }

        /// <summary>
        /// Re-runs Initialize so the port is looked up and set up again with the new name; the port
        /// is not opened here.
        /// </summary>
        public void SetCOM(string comName)
        {
            arduinoCOM = comName;
            Initialize();
        }
        public void SetBaute(int baute)
        {
            arduinoBaute = baute;
            Initialize();
        }

        public override void Initialize()
        {
            base.Initialize();
            var boardPort = SerialDataPortBase.GetSerialDataPortBase(gameObject, arduinoCOM);
            // Matches builtByIL2CPPInWindowsPlayer but checks through the instance; with no
            // instance the managed port is chosen, and a port of the other type makes the cast
            // yield null.
            if (WormholeGlobalSetting.Instance != null &&
                WormholeGlobalSetting.Instance.builtByIL2CPP &&
                Application.platform == RuntimePlatform.WindowsPlayer)
            {
                nativeDataPort = boardPort as SerialNativeDataPort;
                dataPort = null;
            }
            else
            {
                dataPort = boardPort as SerialDataPort;
                nativeDataPort = null;
            }
            SerialDataPortBase.Rebind(ref retainedPort, boardPort);
            if (boardPort != null)
            {
                boardPort.InitializePort(arduinoCOM, arduinoBaute);
                // Registers an empty string and "#" as frame markers, the same pair ProcessInfo
                // passes to TryGetLatestFrame.
                boardPort.RegisterFrameProtocol(string.Empty, "#");
            }
        }

        public void StartTransData()
        {
            // LockIn runs at the end of a successful start, so a second start is refused while the
            // lock holds.
            if (lockIn)
            {
                Debug.Log("数据虫洞入口处于锁定状态，执行完当前操作可以用Reset方法对其放开");
                return;
            }
            OnStartTransData();
            SerialDataPortBase activePort = ActivePort;
            if (activePort == null)
            {
                // Initializes lazily when no port object has been set up yet.
                Initialize();
                activePort = ActivePort;
            }
            if (activePort == null)
            {
                Debug.LogError(WormholeGlobalSetting.builtByIL2CPPInWindowsPlayer ? "Arduino 串口数据站未初始化（IL2CPP Native）" : "Arduino 串口数据站未初始化");
                return;
            }
            // Registered again on each start, because Initialize may not have run for this port.
            activePort.RegisterFrameProtocol(string.Empty, "#");
            activePort.OpenPort();
            // Stops any earlier pair first, so two receive loops or parsers never run at once.
            StopOwnedCoroutines();
            receiveLoopCoroutine = StartCoroutine(activePort.CoroutineReceiveLoop(0));
            processInfoCoroutine = StartCoroutine(ProcessInfo());
            LockIn();
        }

        IEnumerator ProcessInfo()
        {
            if (WormholeGlobalSetting.builtByIL2CPPInWindowsPlayer)
            {
                // Waits one frame at a time until the port reports open.
                while (nativeDataPort != null && !nativeDataPort.IsOpen)
                    yield return 0;
            }
            else if (dataPort != null)
            {
                while (!dataPort.IsOpen) yield return 0;
            }
            // transferring is inherited; OnUpdateDrivingEvent sets it, and this loop ends once it
            // is false.
            while (transferring)
            {
                SerialDataPortBase activePort = ActivePort;
                // Cleared on each pass, so a missing frame parses as empty and ParseResult returns
                // early.
                tempString = string.Empty;
                if (activePort != null &&
                    activePort.TryGetLatestFrame(string.Empty, "#", out string latest))
                {
                    tempString = latest;
                }
                // Removes newlines so they do not end up inside the last number or bool string.
                tempString = tempString.Replace("\n", "");
                ParseResult(tempString);
                if (resultDataStringInterval > 0)
                    yield return new WaitForSeconds(resultDataStringInterval);
                else
                    yield return null ;
            }
            processInfoCoroutine = null;
        }
        string tempString;
        protected bool[] resultBools = new bool[14];
        protected int[] resultInts = new int[6];
        private void ParseResult(string _tempString)
        {
            // Expected shape: "X:512,0,1023,7,8,9|Y:10110000000000". Before '|', the text after
            // ':' must split into exactly 6 integers or resultInts keeps its old values, and
            // int.Parse throws on a non-number. After '|', each character after ':' sets one bool,
            // '1' meaning true, so here resultBools[0..3] become true, false, true, true. Frames
            // without '|' are ignored.
            if (!_tempString.Contains('|')) return;
            string[] strs = _tempString.Split('|');
            string[] IntStrSplitStr = strs[0].Split(':');
            if (IntStrSplitStr.Length == 2)
            {
                IntStrSplitStr = IntStrSplitStr[1].Split(',');
                if (IntStrSplitStr.Length == resultInts.Length)
                {
                    for (int i = 0, imax = IntStrSplitStr.Length; i < imax; i++)
                    {
                        resultInts[i] = int.Parse(IntStrSplitStr[i]);
                    }
                }
            }
            if (strs.Length>1)
            {
                IntStrSplitStr = strs[1].Split(':');
                if(IntStrSplitStr.Length == 2)
                {
                    string boolStr = IntStrSplitStr[1];
                    for (int i = 0, imax = boolStr.Length; i < imax; i++)
                    {
                        resultBools[i] = boolStr[i] == '1';
                    }
                }
            }
            // Set for every frame containing '|', even when neither half parsed.
            haveResultData = true;
        }

        protected override void OnUpdateDrivingEvent()
        {
            base.OnUpdateDrivingEvent();
            if (resultBools != null && drivingEventByBools != null)
            {
                for (int i = 0, imax = resultBools.Length; i < imax; i++)
                {
                    // Bools beyond the event array, null slots and inactive targets are skipped;
                    // each shown value keeps transferring true.
                    if (i < drivingEventByBools.Length && i >= 0 && drivingEventByBools[i] != null && drivingEventByBools[i].gameObject.activeInHierarchy)
                    {
                        drivingEventByBools[i].Show(resultBools[i]);
                        transferring = true;
                    }
                }
            }
            if (resultInts != null && drivingEventByInts != null)
            {
                for (int i = 0, imax = resultInts.Length; i < imax; i++)
                {
                    if (i < drivingEventByInts.Length && i >= 0 && drivingEventByInts[i] != null)
                    {
                        // transferring takes whatever DriveEventWithInt reports, so the last int
                        // slot handled decides whether ProcessInfo keeps looping.
                        DriveEventWithInt(drivingEventByInts[i], resultInts[i],out transferring);
                    }
                }
            }
        }
        public override void EndTransData()
        {
            // The coroutines stop before the base ends the transfer and Reset runs.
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

        private void OnDestroy()
        {
            StopOwnedCoroutines();
            // Releases the retained port by rebinding it to null.
            SerialDataPortBase.Rebind(ref retainedPort, null);
            nativeDataPort = null;
            dataPort = null;
        }
    }

}
