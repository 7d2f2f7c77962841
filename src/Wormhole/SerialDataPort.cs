/*
 * Drives a serial port through System.IO.Ports for a Unity component. InitializePort records the
 * normalized name and baud rate and creates the SerialPort object. OpenPort opens it and resets
 * the error state. CoroutineReceiveLoop polls each interval and calls DrainAvailableBytes, which
 * reads waiting bytes in chunks and hands them to AppendReceivedBytes without parsing them.
 * SendData writes a frame and retries once after a write timeout. Every access to the port happens
 * under ioLock. An access-denied error sets portFaulted, which pauses reading until a send
 * succeeds or the port is reopened, and IO error logging is throttled to one warning per second.
 */
using System;
using System.Collections;
using UnityEngine;
using System.IO.Ports;

namespace Wormhole
{
    public class SerialDataPort : SerialDataPortBase {
        /// <summary>
        /// Framing defaults of 8 data bits, no parity and one stop bit. They are read only when the
        /// SerialPort object is created.
        /// </summary>
        protected Parity parity = Parity.None;
        protected int dataBits = 8;
        protected StopBits stopBits = StopBits.One;

        /// <summary>
        /// The short read timeout makes a read that finds fewer bytes than BytesToRead reported
        /// return quickly through TimeoutException, instead of stalling the frame.
        /// </summary>
        protected int readTimeoutMs = 200;
        protected int writeTimeoutMs = 2000;

        /// <summary>每次 Read 最大字节数</summary>
        protected int maxReadChunk = 512;

        private SerialPort serialPort;
        /// <summary>
        /// Guards serialPort and its reads and writes. Methods ending in Unlocked expect the caller
        /// to hold it.
        /// </summary>
        private readonly object ioLock = new object();
        /// <summary>
        /// Prevents a second receive coroutine from starting while one is active.
        /// </summary>
        private bool receiveLoopRunning;

        /// <summary>
        /// Error counters limit repeated read warnings to the first three in a row. A successful
        /// read or send resets them.
        /// </summary>
        private int consecutiveReadErrors;
        private int consecutiveSendErrors;
        private float nextIoErrorLogTime;
        /// <summary>
        /// Set by HandleAccessDenied. While it is set the receive loop skips reads, and a
        /// successful send or OpenPort clears it.
        /// </summary>
        private bool portFaulted;

        public override bool IsOpen {
            get {
                lock (ioLock) {
                    return serialPort != null && serialPort.IsOpen;
                }
            }
            protected set { }
        }

        internal override void InitializePort(string _portName, int _baudRate) {
            try {
                string normalized = NormalizeComPortKey(_portName);
                string device = ToWinSerialDevicePath(normalized);

                lock (ioLock) {
                    // The same name and baud rate reuse the existing object even if it is closed.
                    // The normalized key is what gets compared.
                    if (serialPort != null && portName == normalized && baudRate == _baudRate) {
                        if (enableVerboseLog)
                            Debug.Log($"serialPort reuse: {portName} @ {baudRate}");
                        return;
                    }

                    // An open port with the same name but a different baud rate is kept as is, so
                    // the new baud rate does not take effect until ClosePort.
                    if (serialPort != null && serialPort.IsOpen && portName == normalized) {
                        Debug.LogWarning($"串口 {portName} 已打开，忽略重复 Initialize（请求波特率 {_baudRate}，当前 {baudRate}）");
                        return;
                    }

                    // Otherwise the old port is disposed, and a new one is built with the new name
                    // and baud rate.
                    if (serialPort != null) {
                        DisposeSerialPortUnlocked();
                    }

                    portName = normalized;
                    devicePortName = device;
                    baudRate = _baudRate;

                    portFaulted = false;
                    consecutiveReadErrors = 0;
                    consecutiveSendErrors = 0;

                    if (readBuffer == null || readBuffer.Length != readBufferSize) {
                        // The buffer always has at least 256 bytes, even if readBufferSize is
                        // smaller.
                        readBuffer = new byte[Math.Max(256, readBufferSize)];
                    }

                    EnsureSerialPortCreatedUnlocked();

                    if (enableVerboseLog)
                        Debug.Log($"serialPort initialized: {portName} -> {devicePortName} @ {baudRate}");
                }
            } catch (Exception ex) {
                Debug.LogError($"串口初始化失败: {ex.Message}\n{ex.StackTrace}");
            }
        }

        internal override void OpenPort() {
            lock (ioLock) {
                try {
                    EnsureSerialPortCreatedUnlocked();
                    // Without a port name no object can be created, so opening silently does
                    // nothing.
                    if (serialPort == null) return;

                    if (!serialPort.IsOpen) {
                        serialPort.DtrEnable = true;
                        serialPort.RtsEnable = true;
                        try {
                            serialPort.Open();
                        } catch (System.IO.IOException) {
                            // 无调制解调器控制线的串口（如虚拟串口 pty）拒绝 DTR/RTS，关掉后重开
                            serialPort.DtrEnable = serialPort.RtsEnable = false;
                            serialPort.Open();
                        }
                        try {
                            // Drops stale bytes left from before the open, so the receive buffer
                            // starts clean.
                            serialPort.DiscardInBuffer();
                            serialPort.DiscardOutBuffer();
                        } catch {
                            // ignore
                        }
                    }

                    // Resets loop and error state so the next CoroutineReceiveLoop call starts
                    // reading.
                    isRunning = true;
                    receiveLoopRunning = false;
                    portFaulted = false;
                    consecutiveReadErrors = 0;
                    consecutiveSendErrors = 0;
                    ClearReceiveBuffer();
                } catch (Exception ex) {
                    // Failures are logged through the throttle and not rethrown, so callers should
                    // check IsOpen.
                    LogIoErrorThrottled($"打开串口失败 {portName}: {ex.Message}");
                }
            }
        }

        public override void ClosePort() {
            lock (ioLock) {
                // Stops the receive loop at its next check, then releases the port and any
                // buffered received data.
                isRunning = false;
                receiveLoopRunning = false;
                DisposeSerialPortUnlocked();
                ClearReceiveBuffer();
            }
        }

        public override void StopReceiveLoop() {
            // Leaves the port open. Only the coroutine exits, at its next while check.
            isRunning = false;
            receiveLoopRunning = false;
        }

        private void EnsureSerialPortCreatedUnlocked() {
            if (serialPort != null) return;

            if (string.IsNullOrEmpty(devicePortName)) {
                if (string.IsNullOrEmpty(portName)) return;
                devicePortName = ToWinSerialDevicePath(portName);
            }

            serialPort = new SerialPort(devicePortName, baudRate, parity, dataBits, stopBits);
            serialPort.Handshake = Handshake.None;
            serialPort.DtrEnable = true;
            serialPort.RtsEnable = true;
            // Driver buffer sizes are floored. For example, readBufferSize 1024 gives a 4096-byte
            // read buffer and a 2048-byte write buffer.
            serialPort.ReadBufferSize = Math.Max(readBufferSize, 4096);
            serialPort.WriteBufferSize = Math.Max(readBufferSize, 2048);

            serialPort.ReadTimeout = readTimeoutMs;
            serialPort.WriteTimeout = writeTimeoutMs;
        }

        private void DisposeSerialPortUnlocked() {
            if (serialPort == null) return;

            // Each step is guarded so that even a port with a broken handle is disposed and set to
            // null.
            try {
                try { serialPort.DtrEnable = false; } catch { }
                try { serialPort.RtsEnable = false; } catch { }
                if (serialPort.IsOpen) {
                    serialPort.Close();
                }
            } catch (Exception ex) {
                Debug.LogWarning($"关闭串口异常: {ex.Message}");
            }

            try { serialPort.Dispose(); } catch { }
            serialPort = null;
        }

        /// <summary>
        /// 串口数据接收协程 - 只读串口，**不做解析**。
        /// </summary>
        public override IEnumerator CoroutineReceiveLoop(float intervalSeconds = 0.05f) {
            if (receiveLoopRunning) {
                yield break;
            }

            // Re-checks the buffer here because the loop can start without InitializePort having
            // allocated it.
            if (readBuffer == null || readBuffer.Length < 256) {
                readBuffer = new byte[Math.Max(256, readBufferSize)];
            }

            receiveLoopRunning = true;
            isRunning = true;
            consecutiveReadErrors = 0;

            try {
                while (isRunning) {
                    bool open;
                    lock (ioLock) {
                        open = serialPort != null && serialPort.IsOpen;
                    }

                    // While no port is open the loop idles one frame at a time and keeps running,
                    // so reading resumes as soon as the port opens.
                    if (!open) {
                        yield return null;
                        continue;
                    }

                    if (!portFaulted) {
                        DrainAvailableBytes();
                    }
                    else {
                        // A faulted port adds a 0.05 s pause on top of the normal interval, and
                        // nothing is read.
                        yield return new WaitForSeconds(0.05f);
                    }

                    if (intervalSeconds > 0f) {
                        yield return new WaitForSeconds(intervalSeconds);
                    }
                    else {
                        yield return null;
                    }
                }
            } finally {
                // Cleared when the loop ends, so a later call can start a new loop.
                receiveLoopRunning = false;
            }
        }

        private void DrainAvailableBytes() {
            lock (ioLock) {
                if (serialPort == null || !serialPort.IsOpen || !isRunning) return;

                int toRead;
                try {
                    toRead = serialPort.BytesToRead;
                } catch (Exception) {
                    return;
                }

                if (toRead <= 0) return;

                // For example, with maxReadChunk 512 and a 256-byte buffer the chunk is 256. Then
                // 1000 waiting bytes are read as 256, 256, 256 and 232. At most 32 chunks are read
                // per call.
                int chunk = Math.Max(64, Math.Min(maxReadChunk, readBuffer.Length));
                int loops = 0;
                while (toRead > 0 && isRunning && serialPort != null && serialPort.IsOpen && loops++ < 32) {
                    int take = toRead;
                    if (take > chunk) take = chunk;
                    if (take <= 0) return;

                    int n = 0;
                    try {
                        n = serialPort.Read(readBuffer, 0, take);
                        consecutiveReadErrors = 0;
                    } catch (TimeoutException) {
                        return; // BytesToRead 与实际可读不一致时会出 timeout，下一轮再读
                    } catch (ArgumentException) {
                        consecutiveReadErrors++;
                        if (consecutiveReadErrors <= 3) {
                            Debug.LogWarning($"[SerialDataPort] {portName} Read 参数异常，改用更小块重试");
                        }
                        int smaller = Math.Max(1, take / 2);
                        if (smaller > readBuffer.Length) smaller = readBuffer.Length;
                        try {
                            n = serialPort.Read(readBuffer, 0, smaller);
                            consecutiveReadErrors = 0;
                        } catch {
                            try {
                                serialPort.DiscardInBuffer();
                            } catch { }
                            return;
                        }
                    } catch (UnauthorizedAccessException ex) {
                        HandleAccessDenied("Read", ex);
                        return;
                    } catch (System.IO.IOException ex) {
                        if (IsAccessDenied(ex)) {
                            HandleAccessDenied("Read", ex);
                        } else {
                            consecutiveReadErrors++;
                            if (consecutiveReadErrors <= 3)
                                LogIoErrorThrottled($"CoReceiveLoop 串口读取异常: {ex.Message}");
                        }
                        return;
                    } catch (InvalidOperationException) {
                        return;
                    } catch (Exception ex) {
                        consecutiveReadErrors++;
                        if (consecutiveReadErrors <= 3) {
                            LogIoErrorThrottled($"CoReceiveLoop 串口读取异常: {ex.Message}");
                        }
                        return;
                    }

                    if (n <= 0) return;
                    // Passes only the first n bytes to the base class. readBuffer is reused on the
                    // next read.
                    AppendReceivedBytes(readBuffer, n);

                    try {
                        // Refreshes the count so bytes that arrived during this read are drained
                        // in the same call.
                        toRead = serialPort.BytesToRead;
                    } catch {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// 发送报文 - 超时时丢弃输出缓冲后重试一次
        /// </summary>
        public override bool SendData(byte[] bts) {
            // An empty or null frame counts as sent without touching the port.
            if (bts == null || bts.Length == 0) return true;

            lock (ioLock) {
                if (serialPort == null || !serialPort.IsOpen) {
                    if (enableVerboseLog)
                        Debug.LogWarning($"串口未打开，无法发送: {portName}");
                    return false;
                }

                try {
                    if (enableVerboseLog)
                        Debug.LogFormat("串口{0}发送数据,波特率:{1},长度:{2}", portName, baudRate, bts.Length);
                    serialPort.Write(bts, 0, bts.Length);
                    try {
                        serialPort.BaseStream?.Flush();
                    } catch { }
                    consecutiveSendErrors = 0;
                    // A successful write clears portFaulted, which lets the receive loop read
                    // again.
                    portFaulted = false;
                    return true;
                } catch (TimeoutException) {
                    consecutiveSendErrors++;
                    try {
                        // Clears whatever part of the frame is still pending before the single
                        // retry, so the retry does not queue a second copy.
                        serialPort.DiscardOutBuffer();
                    } catch { }
                    try {
                        serialPort.Write(bts, 0, bts.Length);
                        try {
                            serialPort.BaseStream?.Flush();
                        } catch { }
                        consecutiveSendErrors = 0;
                        portFaulted = false;
                        return true;
                    } catch (TimeoutException) {
                        LogIoErrorThrottled($"串口{portName} 发送超时（对端可能未及时读走数据）");
                        return false;
                    } catch (Exception er) {
                        if (IsAccessDenied(er)) HandleAccessDenied("Write", er);
                        else LogIoErrorThrottled($"串口{portName} 发送失败: {er.Message}");
                        return false;
                    }
                } catch (UnauthorizedAccessException ex) {
                    HandleAccessDenied("Write", ex);
                    return false;
                } catch (System.IO.IOException ex) {
                    if (IsAccessDenied(ex)) {
                        HandleAccessDenied("Write", ex);
                    } else {
                        LogIoErrorThrottled($"串口{portName} 发送失败: {ex.Message}");
                    }
                    return false;
                } catch (Exception ex) {
                    LogIoErrorThrottled($"串口{portName} 发送失败: {ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Besides the exception type, the error message is matched in Chinese and English, because
        /// the access-denied case can arrive as an IOException.
        /// </summary>
        private static bool IsAccessDenied(Exception ex) {
            if (ex == null) return false;
            if (ex is UnauthorizedAccessException) return true;
            string msg = ex.Message ?? "";
            return msg.IndexOf("拒绝访问", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   msg.IndexOf("Access is denied", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   msg.IndexOf("access denied", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Marks the port faulted and bumps both counters, whichever operation failed.
        /// </summary>
        private void HandleAccessDenied(string op, Exception ex) {
            portFaulted = true;
            consecutiveSendErrors++;
            consecutiveReadErrors++;
            LogIoErrorThrottled($"串口{portName} {op} 拒绝访问（可能被重复打开/关闭或句柄失效）: {ex.Message}");
        }

        private void LogIoErrorThrottled(string message) {
            // Uses unscaled time so throttling still works when timeScale is zero. Messages within
            // one second of the last logged one are dropped.
            if (Time.unscaledTime < nextIoErrorLogTime) return;
            nextIoErrorLogTime = Time.unscaledTime + 1f;
            Debug.LogWarning(message);
        }
    }

}
