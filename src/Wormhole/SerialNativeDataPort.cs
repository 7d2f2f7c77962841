/*
 * Implements the serial port by calling the native SerialPortDLL library through P/Invoke;
 * GetSerialDataPortBase picks it for IL2CPP Windows players. The native functions take no port
 * handle, so which port they act on is decided inside the library. InitializePort sets
 * devicePortName and the read buffer before OpenPort. CoroutineReceiveLoop then polls ReadData and
 * passes bytes to the base class buffer.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Wormhole
{
    public class SerialNativeDataPort : SerialDataPortBase
    {
        /// <summary>
        /// This static extern differs from the instance OpenPort override by its parameters, so
        /// two-argument calls go to the library.
        /// </summary>
        [DllImport("SerialPortDLL")]
        private static extern bool OpenPort(string port, int baud);

        [DllImport("SerialPortDLL")]
        private static extern int ReadData(byte[] buffer, int length);

        [DllImport("SerialPortDLL")]
        private static extern bool WriteData(byte[] data, int length);

        [DllImport("SerialPortDLL")]
        private static extern void CloseSerialPort();

        internal override void InitializePort(string _portName, int _baudRate)
        {
            SetPortNames(_portName);
            // Stored only; the baud rate takes effect when OpenPort passes it to the library.
            baudRate = _baudRate;
            readBuffer = new byte[readBufferSize];
        }

        /// <summary>
        /// 打开 COM 口；关场景重开时先关后开，避免 native dll 内残留 isOpen 导致假成功
        /// </summary>
        internal override void OpenPort()
        {
            try
            {
                // An already open port just restarts the running flag without reopening.
                if (IsOpen)
                {
                    isRunning = true;
                    return;
                }

                try
                {
                    // Closing first clears any open state the library kept from a previous scene,
                    // so the open call below reflects the real device.
                    CloseSerialPort();
                }
                catch
                {
                    // 忽略关闭时的残留错误
                }

                IsOpen = OpenPort(devicePortName, baudRate);
                // A failed open gets one more close-and-open attempt before the error is logged.
                if (!IsOpen)
                {
                    try
                    {
                        CloseSerialPort();
                    }
                    catch
                    {
                    }

                    IsOpen = OpenPort(devicePortName, baudRate);
                }

                if (IsOpen)
                {
                    isRunning = true;
                    // Drops bytes buffered by an earlier session so frame parsing starts clean.
                    ClearReceiveBuffer();
                }
                else
                {
                    Debug.LogError($"串口初始化失败: {portName} ({devicePortName}) {baudRate}");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"串口初始化失败: {ex.Message}\n{ex.StackTrace}");
            }
        }

        public override void ClosePort()
        {
            // Clearing the flag first lets a running receive loop exit on its next pass.
            isRunning = false;
            try
            {
                CloseSerialPort();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"关闭原生串口异常: {ex.Message}");
            }

            // IsOpen is cleared even if the native close threw.
            IsOpen = false;
            ClearReceiveBuffer();
        }

        /// <summary>
        /// 读取数据协程
        /// </summary>
        public override IEnumerator CoroutineReceiveLoop(float intervalSeconds = 0.05f)
        {
            // Recreated if readBufferSize changed after InitializePort.
            if (readBuffer == null || readBuffer.Length != readBufferSize)
            {
                readBuffer = new byte[readBufferSize];
            }
            // The loop sets the flag itself, so restarting it after StopReceiveLoop works.
            isRunning = true;
            while (isRunning)
            {
                // While the port is closed the loop waits a frame instead of exiting.
                if (!IsOpen)
                {
                    yield return null;
                    continue;
                }

                // 高频轮询串口
                try
                {
                    int bytesRead = ReadData(readBuffer, readBufferSize);
                    // Zero or negative results mean nothing to append.
                    if (bytesRead > 0)
                    {
                        int useCount = Math.Min(bytesRead, readBuffer.Length);
                        AppendReceivedBytes(readBuffer, useCount);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"CoReceiveLoop 串口读取异常: {ex}");
                }

                // An interval of 0 or below polls once per frame.
                if (intervalSeconds > 0f)
                {
                    yield return new WaitForSeconds(intervalSeconds);
                }
                else
                {
                    yield return null;
                }
            }
        }

        public override bool SendData(byte[] bts)
        {
            if (bts == null || bts.Length == 0)
            {
                // Null or empty input counts as success with nothing sent.
                return true;
            }

            if (!IsOpen)
            {
                Debug.LogWarning($"串口未打开，无法发送: {portName}");
                return false;
            }

            try
            {
                if (enableVerboseLog)
                {
                    Debug.LogFormat("串口{0}发送数据,波特率:{1},长度:{2}", portName, baudRate, bts.Length);
                }

                // A failed write is retried once, immediately.
                bool ok = WriteData(bts, bts.Length);
                if (!ok)
                {
                    // 发送失败时立即重试一次
                    ok = WriteData(bts, bts.Length);
                }
                if (!ok)
                {
                    Debug.LogWarning($"串口{portName}发送数据失败,波特率:{baudRate}");
                }
                return ok;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"串口{portName} 发送失败: {ex.Message}");
                return false;
            }
        }
    }
}
