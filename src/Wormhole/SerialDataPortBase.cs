/*
 * Serial ports are shared through a static registry keyed by the normalized COM name. Each entry
 * is a component on a child of one persistent host object, and GetSerialDataPortBase picks the
 * native or the managed subclass. Subclasses push raw reads into bytesList through
 * AppendReceivedBytes, which trims the oldest bytes past maxCountOfBytesList. TryDequeueFrame
 * reads frames destructively, while TryGetLatestFrame reads a once-per-frame snapshot from
 * EnsureFrameSnapshot that records each registered protocol's newest frame and drops the bytes it
 * covered. Retain, Release and Rebind keep a binder count, and OnDestroy closes the port and
 * unregisters it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Wormhole
{
    public abstract class SerialDataPortBase : DataPortBase
    {
        /// <summary>
        /// GameObject.Find looks the host up by this name, so a host already in the scene is reused
        /// rather than duplicated.
        /// </summary>
        private const string SerialPortHostName = "[Wormhole.SerialPorts]";
        /// <summary>
        /// Unity's overloaded == makes a destroyed host compare equal to null, so
        /// GetOrCreatePortObject rebuilds it.
        /// </summary>
        private static GameObject serialPortHost;
        /// <summary>
        /// Number of binders counted through Retain and Release; both keep it at zero or above.
        /// </summary>
        private int retainCount;

        /// <summary>
        /// 框架内部统一 COM 索引键（去空白、去 \\.\ 前缀，COM 前缀大写）
        /// </summary>
        public string portName;
        /// <summary>
        /// 连接设备使用的名称（COM 加数字时为 \\.\COMx，否则与 portName 相同）
        /// </summary>
        protected string devicePortName;
        public int baudRate = 9600;

        /// <summary>
        /// 接收字节列表的最大长度，0表示无限制
        /// </summary>
        public int maxCountOfBytesList = 8192;

        /// <summary>
        /// Receive loops keep running while this is true; StopReceiveLoop and ClosePort clear it.
        /// </summary>
        public bool isRunning { get; protected set; }
        public bool enableVerboseLog;

        /// <summary>
        /// Subclasses allocate this to readBufferSize before reading into it.
        /// </summary>
        protected byte[] readBuffer;
        protected int readBufferSize = 4096;

        /// <summary>
        /// Received bytes, oldest first; both frame readers consume from the front.
        /// </summary>
        protected List<byte> bytesList { get; private set; } = new List<byte>();

        /// <summary>
        /// One head/end delimiter pair and the last payload found for it. The payload persists
        /// across snapshots until ClearReceiveBuffer, so TryGetLatestFrame keeps returning the last
        /// frame even when no new one has arrived.
        /// </summary>
        private class FrameProtocol
        {
            public string head;
            public string end;
            public string latestPayload;
            public bool hasLatestPayload;
        }

        /// <summary>
        /// Holds at most one entry per head/end pair; RegisterFrameProtocol skips duplicates.
        /// </summary>
        private readonly List<FrameProtocol> frameProtocols = new List<FrameProtocol>();
        /// <summary>
        /// Time.frameCount of the last snapshot; -1 makes the next EnsureFrameSnapshot rescan even
        /// within the same frame.
        /// </summary>
        private int snapshotFrame = -1;

        /// <summary>
        /// Static, so entries outlive scene loads; GetSerialDataPortBase replaces entries whose
        /// component was destroyed or left a valid scene.
        /// </summary>
        public static Dictionary<string, SerialDataPortBase>
            dicComxToSerialDataPortBases = new Dictionary<string, SerialDataPortBase>();

        /// <summary>
        /// 将 COM 名规范为框架索引键（去空白、无 \\.\ 前缀、COM 前缀大写），如 COM10
        /// </summary>
        public static string NormalizeComPortKey(string com)
        {
            // Null or whitespace-only input is returned as is (null becomes ""), without trimming.
            if (string.IsNullOrWhiteSpace(com))
            {
                return com ?? "";
            }

            com = com.Trim();

            // Drops the four-character Win32 device prefix \\.\ before the COM check.
            if (com.StartsWith("\\\\.\\", StringComparison.OrdinalIgnoreCase))
            {
                com = com.Substring(4);
            }

            // Only the prefix is uppercased: " \\.\com10 " becomes "COM10". A bare "com" (length
            // 3) stays lowercase, and non-COM names pass through trimmed.
            if (com.StartsWith("COM", StringComparison.OrdinalIgnoreCase) && com.Length > 3)
            {
                return "COM" + com.Substring(3);
            }

            return com;
        }

        /// <summary>
        /// 获取底层串口 API 使用的设备路径（Windows 上 COM10+ 需要 \\.\COM10）
        /// </summary>
        public static string ToWinSerialDevicePath(string com)
        {
            string key = NormalizeComPortKey(com);
            if (string.IsNullOrEmpty(key))
            {
                return key;
            }

            // Only COM followed by a digit gets the device prefix: "COM3" becomes \\.\COM3, while
            // "COMX" or "/dev/ttyUSB0" come back unchanged.
            if (key.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                && key.Length > 3
                && char.IsDigit(key[3]))
            {
                return @"\\.\" + key;
            }

            return key;
        }

        protected void SetPortNames(string com)
        {
            // devicePortName is what the native open call receives; portName stays the registry
            // key.
            portName = NormalizeComPortKey(com);
            devicePortName = ToWinSerialDevicePath(portName);
        }

        public static SerialDataPortBase GetSerialDataPortBase(GameObject _gameObject, string com)
        {
            // Callers passing "com10" and "\\.\COM10" get the same entry because lookup uses the
            // normalized key.
            string comKey = NormalizeComPortKey(com);
            if (string.IsNullOrEmpty(comKey))
            {
                Debug.LogError("[SerialDataPort] COM 口名为空，无法创建数据站");
                return null;
            }

            if (dicComxToSerialDataPortBases.TryGetValue(comKey, out var cached))
            {
                if (IsCachedPortUsable(cached))
                {
                    return cached;
                }

                dicComxToSerialDataPortBases.Remove(comKey);
                Debug.LogWarning($"[SerialDataPort] {comKey} 缓存数据站已失效，将重新创建");
            }

            // The native subclass is used only when the settings asset exists, the build is
            // IL2CPP, and the app runs as a Windows player; the editor and other platforms get
            // SerialDataPort.
            bool useNative = WormholeGlobalSetting.Instance != null
                && WormholeGlobalSetting.Instance.builtByIL2CPP
                && Application.platform == RuntimePlatform.WindowsPlayer;

            // Reusing the child named comKey lets GetComponent find a component added earlier
            // instead of adding a second one.
            GameObject portObject = GetOrCreatePortObject(comKey);
            SerialDataPortBase serialDataPortBase;
            if (useNative)
            {
                serialDataPortBase = portObject.GetComponent<SerialNativeDataPort>();
                if (serialDataPortBase == null)
                {
                    serialDataPortBase = portObject.AddComponent<SerialNativeDataPort>();
                }
            }
            else
            {
                serialDataPortBase = portObject.GetComponent<SerialDataPort>();
                if (serialDataPortBase == null)
                {
                    serialDataPortBase = portObject.AddComponent<SerialDataPort>();
                }
            }

            dicComxToSerialDataPortBases[comKey] = serialDataPortBase;
            // portName is filled only when empty; InitializePort later overwrites it through
            // SetPortNames.
            if (string.IsNullOrEmpty(serialDataPortBase.portName))
            {
                serialDataPortBase.portName = comKey;
            }

            return serialDataPortBase;
        }

        /// <summary>
        /// Unity's == returns true for destroyed components, and an object whose scene is not valid
        /// counts as stale, so either case forces re-creation.
        /// </summary>
        private static bool IsCachedPortUsable(SerialDataPortBase cached)
        {
            if (cached == null)
            {
                return false;
            }

            var go = cached.gameObject;
            if (go == null)
            {
                return false;
            }

            if (!go.scene.IsValid())
            {
                return false;
            }

            return true;
        }

        private static GameObject GetOrCreatePortObject(string comKey)
        {
            if (serialPortHost == null)
            {
                var host = GameObject.Find(SerialPortHostName);
                serialPortHost = host != null ? host : new GameObject(SerialPortHostName);
                // DontDestroyOnLoad is applied only in play mode, so the host survives scene loads
                // only while playing.
                if (Application.isPlaying)
                {
                    GameObject.DontDestroyOnLoad(serialPortHost);
                }
            }

            // With a plain name, transform.Find searches only direct children of the host.
            var existing = serialPortHost.transform.Find(comKey);
            if (existing != null)
            {
                return existing.gameObject;
            }

            GameObject portObject = new GameObject(comKey);
            portObject.transform.SetParent(serialPortHost.transform, false);
            return portObject;
        }

        /// <summary>
        /// 绑定者引用计数增加
        /// </summary>
        internal void Retain()
        {
            // Unity's overloaded check makes calls on a destroyed component do nothing.
            if (this == null)
            {
                return;
            }

            if (retainCount < 0)
            {
                retainCount = 0;
            }

            retainCount++;
        }

        /// <summary>
        /// 绑定者引用计数释放，不低于零
        /// </summary>
        internal void Release()
        {
            if (this == null)
            {
                return;
            }

            retainCount--;
            if (retainCount < 0)
            {
                retainCount = 0;
            }
        }

        /// <summary>
        /// 从旧数据站切换到新数据站时统一换绑引用计数
        /// </summary>
        internal static void Rebind(ref SerialDataPortBase current, SerialDataPortBase next)
        {
            // Returning early for the same port keeps the count steady; otherwise a count of 0
            // would go Release to 0 and Retain to 1.
            if (ReferenceEquals(current, next) && current != null)
            {
                return;
            }

            if (current != null)
            {
                current.Release();
            }

            // current is a ref, so the caller's field now points at next.
            current = next;
            if (current != null)
            {
                current.Retain();
            }
        }

        protected void UnregisterFromDictionary()
        {
            // The fast path uses the normalized portName. The value scan that follows finds the
            // entry even if portName changed after registration.
            string key = NormalizeComPortKey(portName);
            if (!string.IsNullOrEmpty(key)
                && dicComxToSerialDataPortBases.TryGetValue(key, out var mapped)
                && mapped == this)
            {
                dicComxToSerialDataPortBases.Remove(key);
                return;
            }

            string foundKey = null;
            foreach (var pair in dicComxToSerialDataPortBases)
            {
                if (pair.Value == this)
                {
                    foundKey = pair.Key;
                    break;
                }
            }

            if (foundKey != null)
            {
                dicComxToSerialDataPortBases.Remove(foundKey);
            }
        }

        protected void AppendReceivedBytes(byte[] buffer, int count)
        {
            if (buffer == null || count <= 0)
            {
                return;
            }

            // Copies at most buffer.Length bytes even if count is larger.
            int useCount = Math.Min(count, buffer.Length);
            if (useCount <= 0)
            {
                return;
            }

            // Grows capacity once, to double or to the exact need, so the Add loop does not
            // reallocate repeatedly.
            if (bytesList.Capacity < bytesList.Count + useCount)
            {
                bytesList.Capacity = Math.Max(bytesList.Capacity * 2, bytesList.Count + useCount);
            }

            for (int i = 0; i < useCount; i++)
            {
                bytesList.Add(buffer[i]);
            }

            EnforceBytesListLimit();
        }

        /// <summary>
        /// 按 maxCountOfBytesList 上限丢弃最旧的接收字节
        /// </summary>
        protected void EnforceBytesListLimit()
        {
            // A limit of 0 or below means unlimited. With the default 8192 and 8200 stored bytes,
            // the 8 oldest are dropped.
            if (maxCountOfBytesList <= 0 || bytesList.Count <= maxCountOfBytesList)
            {
                return;
            }

            int excess = bytesList.Count - maxCountOfBytesList;
            bytesList.RemoveRange(0, excess);
            Debug.LogWarning($"[SerialDataPort] {portName} 接收缓冲超限，已丢弃最旧 {excess} 字节");
        }

        internal string GetLatestString()
        {
            if (bytesList.Count <= 0)
            {
                return "";
            }
            // Decodes the whole buffer without consuming it; Encoding.ASCII turns bytes above 127
            // into '?'.
            return Encoding.ASCII.GetString(bytesList.ToArray());
        }

        internal void RegisterFrameProtocol(string headStr, string endStr)
        {
            // A null head becomes "", meaning no head. Pairs with an empty end are ignored because
            // they cannot delimit frames.
            headStr = headStr ?? "";
            endStr = endStr ?? "";
            if (string.IsNullOrEmpty(endStr))
            {
                return;
            }

            for (int i = 0; i < frameProtocols.Count; i++)
            {
                if (frameProtocols[i].head == headStr && frameProtocols[i].end == endStr)
                {
                    return;
                }
            }

            frameProtocols.Add(new FrameProtocol
            {
                head = headStr,
                end = endStr
            });
        }

        internal bool TryGetLatestFrame(string headStr, string endStr, out string payload)
        {
            payload = null;
            headStr = headStr ?? "";
            endStr = endStr ?? "";
            if (string.IsNullOrEmpty(endStr))
            {
                return false;
            }

            // Registers the pair on first use. If this frame's snapshot already ran, the new pair
            // gets no payload until the next frame.
            RegisterFrameProtocol(headStr, endStr);
            EnsureFrameSnapshot();

            for (int i = 0; i < frameProtocols.Count; i++)
            {
                var protocol = frameProtocols[i];
                if (protocol.head != headStr || protocol.end != endStr)
                {
                    continue;
                }

                // Stays false until some snapshot has found a complete frame for this pair.
                if (!protocol.hasLatestPayload || protocol.latestPayload == null)
                {
                    return false;
                }

                payload = protocol.latestPayload;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs at most once per Time.frameCount and scans each protocol independently. It then
        /// consumes up to the furthest frame end found by any protocol: with end ";" and "A1;B2;x",
        /// 6 bytes go and "x" stays for later.
        /// </summary>
        private void EnsureFrameSnapshot()
        {
            int frame = Time.frameCount;
            if (snapshotFrame == frame)
            {
                return;
            }

            snapshotFrame = frame;
            int maxConsumeLen = 0;

            for (int i = 0; i < frameProtocols.Count; i++)
            {
                var protocol = frameProtocols[i];
                string payload;
                int consumeLen;
                if (TryFindLatestCompleteFrame(bytesList, protocol.head, protocol.end, out payload, out consumeLen))
                {
                    protocol.hasLatestPayload = true;
                    protocol.latestPayload = payload;
                    if (consumeLen > maxConsumeLen)
                    {
                        maxConsumeLen = consumeLen;
                    }
                }
            }

            // When no protocol found a complete frame, the buffer is left untouched.
            if (maxConsumeLen <= 0)
            {
                return;
            }

            if (maxConsumeLen < bytesList.Count)
            {
                bytesList.RemoveRange(0, maxConsumeLen);
            }
            else
            {
                bytesList.Clear();
            }
        }

        /// <summary>
        /// Takes the last end marker, then starts the payload after the last head before it, or
        /// after the previous end marker, or at 0. With data "#12;#34;", head "#" and end ";",
        /// endIndex is 7, consumeLen is 8 and the payload is "34".
        /// </summary>
        private static bool TryFindLatestCompleteFrame(List<byte> data, string headStr, string endStr, out string payload, out int consumeLen)
        {
            payload = null;
            consumeLen = 0;
            if (data == null || data.Count == 0 || string.IsNullOrEmpty(endStr))
            {
                return false;
            }

            byte[] endBytes = Encoding.ASCII.GetBytes(endStr);
            int endIndex = LastIndexOfSequence(data, endBytes, 0, data.Count);
            if (endIndex < 0)
            {
                return false;
            }

            consumeLen = endIndex + endBytes.Length;

            int payloadStart;
            if (string.IsNullOrEmpty(headStr))
            {
                // Without a head, the payload runs from the previous end marker: "ab;cd;" with ";"
                // gives "cd".
                int prevEnd = LastIndexOfSequence(data, endBytes, 0, endIndex);
                payloadStart = prevEnd < 0 ? 0 : prevEnd + endBytes.Length;
            }
            else
            {
                byte[] headBytes = Encoding.ASCII.GetBytes(headStr);
                int headIndex = LastIndexOfSequence(data, headBytes, 0, endIndex);
                // The head must finish at or before the end marker; otherwise the previous end
                // marker is used as the boundary.
                if (headIndex >= 0 && headIndex + headBytes.Length <= endIndex)
                {
                    payloadStart = headIndex + headBytes.Length;
                }
                else
                {
                    int prevEnd = LastIndexOfSequence(data, endBytes, 0, endIndex);
                    payloadStart = prevEnd < 0 ? 0 : prevEnd + endBytes.Length;
                }
            }

            int payloadLen = endIndex - payloadStart;
            payload = Encoding.ASCII.GetString(GetRangeBytes(data, payloadStart, payloadLen));
            return true;
        }

        /// <summary>
        /// Removes the first complete frame. With "xx#5;", head "#" and end ";", "xx" is dropped,
        /// the payload is "5", and the remaining 3 bytes are removed.
        /// </summary>
        internal bool TryDequeueFrame(string headStr, string endStr, out string payload)
        {
            payload = null;
            if (bytesList.Count == 0)
            {
                return false;
            }

            if (string.IsNullOrEmpty(endStr))
            {
                Debug.LogWarning("[SerialDataPort] endStr 为空，无法定界");
                return false;
            }

            headStr = headStr ?? "";
            byte[] headBytes = headStr.Length == 0 ? null : Encoding.ASCII.GetBytes(headStr);
            byte[] endBytes = Encoding.ASCII.GetBytes(endStr);

            int payloadStart;
            // Without a head, the frame starts at the front of the buffer.
            if (headBytes == null || headBytes.Length == 0)
            {
                payloadStart = 0;
            }
            else
            {
                int headStart = IndexOfSequence(bytesList, headBytes, 0);
                if (headStart < 0)
                {
                    // No head present: nothing is removed, so the bytes wait for more data.
                    return false;
                }

                if (headStart > 0)
                {
                    // Garbage before the head is discarded even if no end marker follows yet; the
                    // head stays at index 0 for the next call.
                    bytesList.RemoveRange(0, headStart);
                }

                payloadStart = headBytes.Length;
            }

            int endIndex = IndexOfSequence(bytesList, endBytes, payloadStart);
            if (endIndex < 0)
            {
                return false;
            }

            int payloadLength = endIndex - payloadStart;
            if (payloadLength < 0)
            {
                return false;
            }

            // Payload and removal both come from one search, so the payload excludes both
            // delimiters.
            payload = Encoding.ASCII.GetString(GetRangeBytes(bytesList, payloadStart, payloadLength));

            int removeLength = endIndex + endBytes.Length;
            if (removeLength > 0 && removeLength <= bytesList.Count)
            {
                bytesList.RemoveRange(0, removeLength);
            }
            else
            {
                bytesList.Clear();
            }

            return true;
        }

        /// <summary>
        /// Forward search from start. An empty pattern returns start, a negative start becomes 0,
        /// and -1 means no match.
        /// </summary>
        private static int IndexOfSequence(List<byte> data, byte[] pattern, int start)
        {
            if (data == null || pattern == null || pattern.Length == 0)
            {
                return start;
            }

            if (start < 0)
            {
                start = 0;
            }

            int lastStart = data.Count - pattern.Length;
            for (int s = start; s <= lastStart; s++)
            {
                bool matched = true;
                for (int j = 0; j < pattern.Length; j++)
                {
                    if (data[s + j] != pattern[j])
                    {
                        matched = false;
                        break;
                    }
                }

                if (matched)
                {
                    return s;
                }
            }

            return -1;
        }

        /// <summary>
        /// Backward search for a match lying wholly inside [start, endExclusive). Returns -1 when
        /// there is none or when the pattern is empty.
        /// </summary>
        private static int LastIndexOfSequence(List<byte> data, byte[] pattern, int start, int endExclusive)
        {
            if (data == null || pattern == null || pattern.Length == 0)
            {
                return -1;
            }

            if (start < 0)
            {
                start = 0;
            }

            if (endExclusive > data.Count)
            {
                endExclusive = data.Count;
            }

            int lastStart = endExclusive - pattern.Length;
            for (int s = lastStart; s >= start; s--)
            {
                bool matched = true;
                for (int j = 0; j < pattern.Length; j++)
                {
                    if (data[s + j] != pattern[j])
                    {
                        matched = false;
                        break;
                    }
                }

                if (matched)
                {
                    return s;
                }
            }

            return -1;
        }

        private static byte[] GetRangeBytes(List<byte> data, int index, int count)
        {
            // A zero or negative count yields an empty array; callers pass ranges already inside
            // the list.
            if (count <= 0)
            {
                return Array.Empty<byte>();
            }
            byte[] result = new byte[count];
            for (int i = 0; i < count; i++)
            {
                result[i] = data[index + i];
            }
            return result;
        }

        /// <summary>
        /// 清空接收缓冲（用于串口重打开后丢弃脏数据）
        /// </summary>
        public void ClearReceiveBuffer()
        {
            // Resetting snapshotFrame lets the next snapshot rescan in the same frame. Clearing
            // payloads stops frames from an earlier session being returned.
            bytesList.Clear();
            snapshotFrame = -1;
            for (int i = 0; i < frameProtocols.Count; i++)
            {
                frameProtocols[i].hasLatestPayload = false;
                frameProtocols[i].latestPayload = null;
            }
        }

        internal abstract void InitializePort(string _portName, int baudRate);

        internal abstract void OpenPort();

        /// <summary>
        /// Subclass loops keep reading until isRunning turns false.
        /// </summary>
        public abstract IEnumerator CoroutineReceiveLoop(float intervalSeconds = 0.05f);

        public abstract bool SendData(byte[] bts);

        public virtual void StopReceiveLoop()
        {
            isRunning = false;
        }

        protected virtual void LateUpdate()
        {
            // Only when protocols exist: this keeps snapshots advancing every frame, so complete
            // frames are consumed even if no caller asks for them.
            if (frameProtocols.Count > 0)
            {
                EnsureFrameSnapshot();
            }
        }

        protected virtual void OnDisable()
        {
            // Disabling only stops the receive loop; the port stays open.
            StopReceiveLoop();
        }

        protected virtual void OnDestroy()
        {
            // Closes the port before removing the registry entry, using portName to find the key.
            ClosePort();
            UnregisterFromDictionary();
        }
    }
}
