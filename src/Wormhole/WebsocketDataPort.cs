/*
 * Wraps a ClientWebSocket as a data port whose send and receive calls are Unity coroutines. Each
 * call starts a .NET task, yields with WaitUntil until the task completes, then reports through
 * callbacks. InitializePort creates and connects the socket, and IsOpen gates every send and
 * receive. ReceiveBytes and ReceiveString share receiveCts, so starting either one, or calling
 * ClearTask, cancels the loop already running. ClosePort sends a normal close and disposes the
 * socket.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Wormhole
{
    /// <summary>
    /// 基于 <see cref="ClientWebSocket"/> 与 Unity yield 的 WebSocket 数据端口。
    /// </summary>
    public class WebsocketDataPort : DataPortBase
    {
        /// <summary>
        /// Replaced by each InitializePort call; internal, so other code in the same assembly can
        /// reach the socket directly.
        /// </summary>
        internal ClientWebSocket webSocket;

        /// <summary>
        /// 上一次通过 <see cref="SendText"/> 发起的发送任务句柄，
        /// 供协程层轮询等待发送完成，并在发送失败时读取异常信息。
        /// </summary>
        private Task sendTask;

        /// <summary>
        /// 当前接收循环（<see cref="ReceiveBytes"/> / <see cref="ReceiveString"/>）
        /// 的取消令牌源；新的接收循环进入会取消旧的令牌。
        /// </summary>
        private CancellationTokenSource receiveCts;

        /// <summary>
        /// 数据端口是否处于可通信状态。
        /// </summary>
        public override bool IsOpen =>
            webSocket != null && webSocket.State == WebSocketState.Open;

        /// <summary>
        /// 使用给定的 URL 与请求头初始化并连接 WebSocket。
        /// 如已有连接会先尝试关闭旧连接再开新连接。
        /// </summary>
        /// <param name="url">WebSocket 服务地址。</param>
        /// <param name="headerValueDic">连接时附加的 HTTP 请求头。</param>
        public async void InitializePort(string url, Dictionary<string, string> headerValueDic)
        {
            // 重置（已有连接则先断开）
            if (webSocket != null)
            {
                try
                {
                    // The old socket is closed synchronously with Wait before it is disposed,
                    // which blocks the calling thread until the close finishes or throws. On an
                    // exception the old reference stays in the field.
                    webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait();
                    webSocket.Dispose();
                    webSocket = null;
                }
                catch (Exception e)
                {
                    Debug.Log("重置数据站。" + e.Message);
                }
            }
            // An empty url stops after the teardown above, so no new socket is created.
            if (string.IsNullOrEmpty(url)) return;

            webSocket = new ClientWebSocket();

            foreach (KeyValuePair<string, string> kvp in headerValueDic)
            {
                // Headers are set on Options before ConnectAsync, because ClientWebSocket options
                // can no longer be changed once connecting starts.
                webSocket.Options.SetRequestHeader(kvp.Key, kvp.Value);
            }
            try
            {
                // The method is async void, so callers cannot await the connection and must check
                // IsOpen before sending or receiving.
                await webSocket.ConnectAsync(new Uri(url), CancellationToken.None);
                Debug.Log("WebSocket connected.");
            }
            catch (Exception e)
            {
                // A failed connect is only logged; the new socket stays in the field and IsOpen
                // reports false.
                Debug.LogError($"WebSocket connection failed: {e.Message}");
            }

        }
        /// <summary>
        /// 以文本帧发送字符串，使用 UTF-8 编码。
        /// </summary>
        /// <param name="text">要发送的文本。</param>
        /// <param name="doneAction">发送成功完成时的回调参数。</param>
        /// <param name="failedAction">发送失败或发送前校验失败时的单次错误回调。</param>
        public IEnumerator SendText(string text, Action<string> doneAction = null, Action<string> failedAction = null)
        {
            if (!IsOpen)
            {
                failedAction?.Invoke("WebSocket不存在或没有开启");
                yield break;
            }
            // 将字符串编码为字节数组
            var messageBuffer = Encoding.UTF8.GetBytes(text);
            var sendBuffer = new ArraySegment<byte>(messageBuffer);
            // Stored in the field so it outlives this call; SendBytes keeps its own local task
            // instead.
            sendTask = webSocket.SendAsync(sendBuffer, WebSocketMessageType.Text, true, CancellationToken.None);
            // 等待发送任务完成
            yield return new WaitUntil(() => sendTask.IsCompleted);

            // A cancelled task matches neither branch, so no callback runs in that case.
            if (sendTask.Status == TaskStatus.RanToCompletion)
            {
                doneAction?.Invoke("发送状态：" + sendTask.Status.ToString());
            }
            else if (sendTask.Exception != null)
            {
                failedAction?.Invoke("websocket指令发送失败: " + sendTask.Exception.Message);
            }
        }
        /// <summary>
        /// 以二进制帧发送字节数组，通过轮询等待发送任务完成。
        /// </summary>
        /// <param name="byteBuffer">要发送的原始字节。</param>
        /// <param name="doneAction">发送成功完成时的回调参数。</param>
        /// <param name="failedAction">发送失败或发送前校验失败时的单次错误回调。</param>
        public IEnumerator SendBytes(byte[] byteBuffer, Action<string> doneAction = null, Action<string> failedAction = null)
        {
            if (!IsOpen)
            {
                failedAction?.Invoke("WebSocket不存在或没有开启");
                yield break;
            }
            var sendBuffer = new ArraySegment<byte>(byteBuffer);
            // A local task, separate from the sendTask field; the lambda below captures this one.
            Task sendTask = webSocket.SendAsync(sendBuffer, WebSocketMessageType.Binary, true, CancellationToken.None);
            // 等待发送任务完成
            yield return new WaitUntil(() => sendTask.IsCompleted);

            if (sendTask.Status == TaskStatus.RanToCompletion)
            {
                Debug.Log("Data sent successfully.");
                doneAction?.Invoke("Data sent successfully.SendTask.Status：" + sendTask.Status.ToString());
            }
            else if (sendTask.Status == TaskStatus.Faulted)
            {
                Debug.LogError($"Error sending data: {sendTask.Exception.Message}");
                failedAction?.Invoke("Error sending data: " + sendTask.Exception.Message);
            }
            else
            {
                // Any other completed status, such as Canceled, is only logged and invokes neither
                // callback.
                Debug.Log("receiveTask.Status = " + sendTask.Status.ToString());
            }
        }
        /// <summary>
        /// 持续接收字节帧；每收到一条非关闭帧即回调，
        /// 可通过 <paramref name="loop"/> 控制是否循环接收。
        /// </summary>
        /// <param name="doneAction">每次收到字节帧完成时的回调。</param>
        /// <param name="failedAction">接收失败、关闭或前置校验失败时的回调。</param>
        /// <param name="loop">为 <see langword="true"/> 时持续循环接收，否则只接收一次。</param>
        /// <param name="chunkSize">每次接收的缓冲区大小，默认 2048 字节。</param>
        public IEnumerator ReceiveBytes(Action<byte[]> doneAction = null, Action<string> failedAction = null, bool loop = true, int chunkSize = 2048)
        {
            if (!IsOpen)
            {
                failedAction?.Invoke("WebSocket不存在或没有开启");
                yield break;
            }
            // Cancels whichever receive loop is running, so only one loop reads from the socket at
            // a time.
            InterruptReceive();
            // The local copy lets this loop notice when a later receive call or ClearTask replaces
            // or clears the shared field.
            CancellationTokenSource cts = receiveCts = new CancellationTokenSource();
            bool onceAtLeast = true;
            // Parsed as (loop | onceAtLeast) && State == Open. With loop false the body runs once,
            // and a socket that leaves the Open state ends the loop either way.
            while (loop | onceAtLeast && webSocket.State == WebSocketState.Open)
            {
                // Leaving on a mismatch keeps an older loop from starting another read after a
                // newer loop has taken over.
                if (receiveCts != cts)
                    break;

                onceAtLeast = false;
                var buffer = new byte[chunkSize];
                var bytes = new ArraySegment<byte>(buffer);

                // Passing the token lets InterruptReceive cancel a read that is still pending.
                Task<WebSocketReceiveResult> receiveTask = webSocket.ReceiveAsync(bytes, receiveCts.Token);

                yield return new WaitUntil(() => receiveTask.IsCompleted);

                if (receiveTask.Status == TaskStatus.RanToCompletion)
                {
                    var result = receiveTask.Result;
                    // A close frame is reported through failedAction and then answered with a
                    // blocking normal close. State is then no longer Open, so the while condition
                    // ends the loop.
                    if (result.CloseStatus.HasValue)
                    {
                        Debug.Log($"WebSocket closed with status: {result.CloseStatus.Value}");
                        failedAction?.Invoke($"WebSocket closed with status: {result.CloseStatus.Value}");
                        webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait();
                    }
                    else
                    {
                        // 只复制实际读取到的字节数（result.Count）
                        byte[] receivedBytes = new byte[result.Count];
                        // Copies only the result.Count bytes just read; for example, a 300-byte
                        // frame in a 2048-byte buffer yields a 300-byte array. A message longer
                        // than chunkSize arrives as several callbacks, because EndOfMessage is not
                        // checked here.
                        for (int i = 0; i < result.Count && i < bytes.Count; i++)
                        {
                            receivedBytes[i] = bytes[bytes.Offset + i];
                        }
                        doneAction?.Invoke(receivedBytes);
                    }
                }
                else if (receiveTask.Status == TaskStatus.Faulted)
                {
                    Debug.LogError($"Error receiving message: {receiveTask.Exception.Message}");
                    failedAction?.Invoke("Error receiving message: " + receiveTask.Exception.Message);
                }
                else
                {
                    // Reached when the read was cancelled; on the next pass receiveCts no longer
                    // matches cts, so the loop breaks.
                    Debug.Log("receiveTask.Status = " + receiveTask.Status.ToString());
                }

                // Yields one frame after each read before the next read starts.
                yield return null;
            }
        }
        /// <summary>
        /// 中断接收：取消并释放当前的接收令牌源，
        /// 使 <see cref="ReceiveBytes"/> 的下一轮循环退出。
        /// </summary>
        private void InterruptReceive()
        {
            // A source that is already cancelled is left alone. Otherwise it is cancelled,
            // disposed and cleared, so a running loop sees receiveCts differ from its own copy and
            // breaks on its next pass.
            if (receiveCts != null && !receiveCts.IsCancellationRequested)
            {
                receiveCts.Cancel();
                receiveCts.Dispose();
                receiveCts = null;
            }
        }
        /// <summary>
        /// 持续接收文本帧；最终编码为 UTF-8 字符串后再回调。
        /// 收到 Close 帧时会先上报关闭回调，再发送标准关闭请求。
        /// </summary>
        /// <param name="doneAction">收到文本帧并解码完成时的回调。</param>
        /// <param name="failedAction">接收失败、关闭或前置校验失败时的回调。</param>
        /// <param name="loop">为 <see langword="true"/> 时持续循环接收，否则只接收一次。</param>
        /// <param name="chunkSize">每次接收的缓冲区大小，默认 2048 字节。</param>
        public IEnumerator ReceiveString(Action<string> doneAction = null, Action<string> failedAction = null, bool loop = true, int chunkSize = 2048)
        {
            // 检查WebSocket是否已连接
            if (!IsOpen)
            {
                failedAction?.Invoke("WebSocket不存在或没有开启");
                yield break;
            }
            InterruptReceive();
            CancellationTokenSource cts = receiveCts = new CancellationTokenSource();
            bool onceAtLeast = true;
            // Collects the fragments of one message across reads until a chunk marked EndOfMessage
            // arrives.
            var received = new List<byte>();
            // Same precedence as in ReceiveBytes: (loop | onceAtLeast) && State == Open.
            while (loop | onceAtLeast && webSocket.State == WebSocketState.Open)
            {
                if (receiveCts != cts)
                    break;

                onceAtLeast = false;
                // 创建一个缓冲区来接收数据
                var buffer = new byte[chunkSize];
                var bytes = new ArraySegment<byte>(buffer);
                // 启动接收任务
                var receiveTask = webSocket.ReceiveAsync(bytes, receiveCts.Token);

                // 等待接收任务完成
                yield return new WaitUntil(() => receiveTask.IsCompleted);

                if (receiveTask.Status == TaskStatus.RanToCompletion)
                {
                    // 处理接收到的数据
                    var result = receiveTask.Result;
                    if (result.CloseStatus.HasValue)
                    {
                        failedAction?.Invoke($"WebSocke关闭状态: {result.CloseStatus.Value}");
                        webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait();
                    }
                    else
                    {
                        // Appends only the result.Count bytes actually read into this chunk.
                        received.AddRange(new ArraySegment<byte>(bytes.Array, bytes.Offset, result.Count));
                        // A partial message sets onceAtLeast, so even a single-shot call keeps
                        // reading. For example, a 5000-byte message with chunkSize 2048 arrives as
                        // 2048, 2048 and 904 bytes before a single decode.
                        if (!result.EndOfMessage) { onceAtLeast = true; continue; }
                        // 解码接收到的字节数据为字符串
                        var message = Encoding.UTF8.GetString(received.ToArray());
                        // Cleared after decoding, so the next message starts from an empty buffer.
                        received.Clear();
                        doneAction?.Invoke(message);
                    }
                }
                else if (receiveTask.Status == TaskStatus.Faulted)
                {
                    // A faulted read is reported but does not end the loop; with loop true, the
                    // next pass reads again while the socket is Open.
                    failedAction?.Invoke("接收消息出错: " + receiveTask.Exception.Message);
                }
            }
        }
        /// <summary>
        /// 清任务：中断当前的 WebSocket 接收循环。
        /// </summary>
        public void ClearTask()
        {
            // Stops any receive loop without closing the socket, so sends still go through.
            InterruptReceive();
        }
        /// <summary>
        /// 关闭当前 WebSocket 连接；未创建或已关闭时不做处理，关闭异常时记录日志并释放套接字。
        /// </summary>
        public override void ClosePort()
        {
            // A socket already in the Closed state is skipped; in both branches the field keeps
            // its reference to the socket.
            if (webSocket != null && webSocket.State != WebSocketState.Closed)
            {
                try
                {
                    webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait();
                    webSocket.Dispose();
                    Debug.Log("数据站套接字关闭.");
                }
                catch (Exception e)
                {
                    // The socket is disposed on failure too, so it is released whether or not the
                    // close handshake succeeds.
                    webSocket.Dispose();
                    Debug.Log("数据站套接字关闭." + e.Message);
                }
                
            }
        }
    }
}
