/*
 * Reads framed text from a Bluetooth serial port and passes each payload to
 * drivingEventByDataString. StartTransData opens the port held by BlueteethSPPDataPort and starts
 * its receive loop together with ProcessInfo. ProcessInfo samples the latest string at
 * resultDataStringInterval, cuts out the text between headStr and endStr, and marks it new.
 * OnUpdateDrivingEvent then sends each new value, or only changed ones when the filter is on;
 * EndTransData closes the port and resets.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    public class WmhBluetoothSPPToDataString : WormHoleBase
    {
        private BlueteethSPPDataPort blueteethDataPort;

        [Header("数据字符串的头，默认是换行符")]
        public string headStr = "\n";

        [Header("数据字符串的尾，默认是换行符或#号")]
        public string endStr = "#";

        [Header("标记是否忽略空字符")]
        public bool ignoreEmpty = false;

        [Header("是否只在收到的数据发生变化时才驱动事件")]
        public bool onlyDriveWhenResultDataStringChange;

        /// <summary>
        /// These three fields form a handoff: ProcessInfo writes the string and raises the flag,
        /// and OnUpdateDrivingEvent consumes the string and clears the flag.
        /// </summary>
        private string resultDataString;
        private string lastResultDataString;
        private bool resultDataStringIsNew;

        [Header("蓝牙设备名称（可选，便于识别）")]
        public string deviceName = "HC-05";

        [Header("配对后系统分配的虚拟串口号")]
        public string bluetoothCOM = "COM5";

        [Header("蓝牙虚拟串口波特率")]
        public int bluetoothBaute = 9600;

        [Header("收到的数据间隔时间（秒），为0则每帧产生并执行，大于0则以秒")]
        public float resultDataStringInterval = 0.1f;

        [Header("【方法参数必须是string值】蓝牙字符串换行开始井号结束")]
        public UnityEvent drivingEventByDataString;

        /// <summary>
        /// 设置蓝牙虚拟串口号
        /// </summary>
        public void SetCOM(string comName)
        {
            // Each setter re-runs Initialize, so the port is fetched again and initialized with
            // the new setting.
            this.bluetoothCOM = comName;
            Initialize();
        }

        /// <summary>
        /// 设置蓝牙波特率
        /// </summary>
        public void SetBaute(int baute)
        {
            this.bluetoothBaute = baute;
            Initialize();
        }

        /// <summary>
        /// 设置蓝牙设备名称
        /// </summary>
        public void SetDeviceName(string name)
        {
            this.deviceName = name;
            Initialize();
        }

        public override void Initialize()
        {
            base.Initialize();
            // The lookup key is deviceName, or bluetoothCOM when deviceName is empty.
            var deviceKey = string.IsNullOrEmpty(deviceName) ? bluetoothCOM : deviceName;
            blueteethDataPort = BlueteethSPPDataPort.GetBlueteethDataPort(gameObject, deviceKey);
            if (blueteethDataPort != null)
            {
                blueteethDataPort.InitializePort(bluetoothCOM, bluetoothBaute, deviceName);
            }
        }
        /// <summary>
        /// 触发接收数据转换的流程
        /// </summary>
        public void StartTransData()
        {
            if (lockIn)
            {
                Debug.Log("数据虫洞入口处于锁定状态，执行完当前操作可以用Reset方法对其放开");
                return;
            }

            OnStartTransData();

            // Retries Initialize if the port is missing. If it is still null the method returns
            // before LockIn, although OnStartTransData has already run.
            if (blueteethDataPort == null)
            {
                Initialize();
            }

            if (blueteethDataPort == null)
            {
                Debug.LogError("蓝牙 SPP 数据站未初始化");
                return;
            }
            blueteethDataPort.OpenPort();
            // The same interval paces both the receive loop and ProcessInfo.
            StartCoroutine(blueteethDataPort.CoroutineReceiveLoop(resultDataStringInterval));
            StartCoroutine(ProcessInfo());
            LockIn();
        }


        private IEnumerator ProcessInfo()
        {
            // Waits until the port reports open; with a null port this loop exits at once.
            while (blueteethDataPort != null && !blueteethDataPort.IsOpen)
            {
                yield return null;
            }

            while (transferring)
            {
                var tempDataStr = blueteethDataPort != null ? blueteethDataPort.GetLatestString() : "";
                var startIndex = tempDataStr.IndexOf(headStr);
                // The end search starts after the head. With head "\n" and end "#", the string
                // "\n23,45#" gives startIndex 0, endIndex 6 and payload "23,45", and identical
                // head and end strings never match themselves.
                var endIndex = startIndex >= 0 ? tempDataStr.IndexOf(endStr, startIndex + headStr.Length) : -1;
                if (startIndex != -1 && endIndex != -1 && endIndex > startIndex)
                {
                    tempDataStr = tempDataStr.Substring(startIndex + headStr.Length, endIndex - (startIndex + headStr.Length));
                }
                else
                {
                    // No complete frame gives "", which still counts as new data when ignoreEmpty
                    // is false.
                    tempDataStr = "";
                }
                if (ignoreEmpty)
                {
                    if (!string.IsNullOrEmpty(tempDataStr))
                    {
                        resultDataString = tempDataStr;
                        resultDataStringIsNew = true;
                        haveResultData = true;
                    }
                }
                else
                {
                    resultDataString = tempDataStr;
                    resultDataStringIsNew = true;
                    haveResultData = true;
                }

                if (resultDataStringInterval > 0)
                {
                    yield return new WaitForSeconds(resultDataStringInterval);
                }
                else
                {
                    yield return null; //每帧
                }
            }
        }

        protected override void OnUpdateDrivingEvent()
        {
            base.OnUpdateDrivingEvent();
            // Values are sent only once per ProcessInfo sample, not every frame.
            if (!resultDataStringIsNew)
            {
                return;
            }
            // With the filter on, the first value is compared against null. lastResultDataString
            // is updated below even when nothing is sent.
            if (!onlyDriveWhenResultDataStringChange || resultDataString != lastResultDataString)
            {
                if (resultDataString != null && drivingEventByDataString != null)
                {
                    // The event call writes transferring back through out, which can end the
                    // ProcessInfo loop.
                    DriveEventWithString(drivingEventByDataString, resultDataString, out transferring);
                }
            }
            lastResultDataString = resultDataString;
            resultDataStringIsNew = false;
        }

        public override void EndTransData()
        {
            // The port is closed before the base end and Reset.
            if (blueteethDataPort != null && blueteethDataPort.IsOpen)
            {
                blueteethDataPort.ClosePort();
            }
            base.EndTransData();
            Reset();
        }
    }
}
