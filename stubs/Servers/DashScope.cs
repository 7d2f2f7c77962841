// Stand-in for Alibaba DashScope: chat (compatible mode), agent apps, TTS and realtime ASR websockets, file transcription.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using static Servers.SpacePlayerServers;

namespace Servers;

class DashScope
{
    class FileTask { public string Id, Key, FileUrl, Model, Lang, Status = "PENDING", Text, Error, Code; public int Polls, Rate; public long Ms; }

    readonly ConcurrentDictionary<string, List<string>> sessions = new();
    readonly ConcurrentDictionary<string, FileTask> tasks = new();
    static readonly HttpClient http = new();

    public void Map(WebApplication app)
    {
        // This filter checks only that a non-empty Bearer key is present, so any such key is
        // accepted, unlike DashScope, which answers 401 InvalidApiKey for keys it did not issue.
        var g = app.MapGroup("").AddEndpointFilter(async (c, next) => Key(c.HttpContext.Request) == null
            ? Err(401, "InvalidApiKey", "Invalid API-key provided.") : await next(c));
        g.MapPost("/compatible-mode/v1/chat/completions", (Delegate)Chat);
        g.MapPost("/api/v1/apps/{appId}/completion", Agent);
        g.MapPost("/api/v1/services/audio/asr/transcription", (Delegate)Transcribe);
        g.MapGet("/api/v1/tasks/{id}", Query);
        app.MapGet("/transcripts/{id}.json", (string id) => tasks.TryGetValue(id, out var t) && t.Status == "SUCCEEDED"
            ? Json(new JsonObject { ["file_url"] = t.FileUrl, ["properties"] = new JsonObject { ["audio_format"] = "wav", ["original_sampling_rate"] = t.Rate,
                ["original_duration_in_milliseconds"] = t.Ms }, ["transcripts"] = new JsonArray(new JsonObject { ["channel_id"] = 0,
                ["content_duration_in_milliseconds"] = t.Ms, ["text"] = t.Text, ["sentences"] = new JsonArray(new JsonObject {
                    ["begin_time"] = 0, ["end_time"] = t.Ms, ["text"] = t.Text }) }) })
            : Results.NotFound());
        app.Map("/api-ws/v1/inference", Socket);
        app.Map("/api-ws/v1/realtime", Socket);
    }

    static string Key(HttpRequest r)
    {
        string a = r.Headers.Authorization;
        return a != null && a.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && a.Length > 7 ? a[7..].Trim() : null;
    }

    static IResult Err(int status, string code, string msg) =>
        Json(new JsonObject { ["code"] = code, ["message"] = msg, ["request_id"] = NewId() }, status);

    static IEnumerable<string> Pieces(string s, int n) { for (int i = 0; i < s.Length; i += n) yield return s.Substring(i, Math.Min(n, s.Length - i)); }

    static async Task Sse(HttpContext c, string evt)
    {
        await c.Response.WriteAsync(evt);
        await c.Response.Body.FlushAsync();
        await Task.Delay(30);
    }

    /// <summary>OpenAI-compatible chat: one JSON answer, or SSE chunks when "stream" is true.</summary>
    async Task<IResult> Chat(HttpContext c)
    {
        var b = await Body(c.Request);
        var model = b?["model"]?.ToString();
        if (b?["messages"] is not JsonArray msgs || msgs.Count == 0 || string.IsNullOrEmpty(model))
            return Err(400, "InvalidParameter", "model and messages are required");
        var users = msgs.Where(m => m?["role"]?.ToString() == "user").Select(m => m["content"]?.ToString() ?? "").ToList();
        var q = users.LastOrDefault() ?? "";
        // The reply is a fixed sentence quoting the last user message and its character count, not
        // a model's answer, and the model name is echoed back without checking that such a model
        // exists.
        var answer = $"你问的是「{q}」，共{q.Length}个字" + (users.Count > 1 ? $"，这是对话中的第{users.Count}个问题" : "") + "。";
        // Token counts here are character counts of the message contents and of the answer, unlike
        // DashScope, which counts the model's tokens, so usage figures differ from the real
        // service.
        int inTok = msgs.Sum(m => m?["content"]?.ToString().Length ?? 0);
        var id = "chatcmpl-" + NewId();
        long created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        JsonObject Usage() => new() { ["prompt_tokens"] = inTok, ["completion_tokens"] = answer.Length, ["total_tokens"] = inTok + answer.Length };
        if (Bool(b["stream"]) != true)
            return Json(new JsonObject { ["id"] = id, ["object"] = "chat.completion", ["created"] = created, ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = answer },
                    ["finish_reason"] = "stop" }), ["usage"] = Usage() });
        c.Response.ContentType = "text/event-stream; charset=utf-8";
        string Chunk(JsonObject delta, string finish, JsonObject usage = null) => "data: " + Text(new JsonObject { ["id"] = id,
            ["object"] = "chat.completion.chunk", ["created"] = created, ["model"] = model, ["choices"] = new JsonArray(new JsonObject {
                ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finish }), ["usage"] = usage }) + "\n\n";
        await Sse(c, Chunk(new JsonObject { ["role"] = "assistant", ["content"] = "" }, null));
        foreach (var p in Pieces(answer, 4)) await Sse(c, Chunk(new JsonObject { ["content"] = p }, null));
        await Sse(c, Chunk(new JsonObject { ["content"] = "" }, "stop", Usage()));
        await Sse(c, "data: [DONE]\n\n");
        return Results.Empty;
    }

    /// <summary>Agent app completion: the answer recalls the session's earlier questions; native SSE when X-DashScope-SSE is enable.</summary>
    async Task<IResult> Agent(HttpContext c, string appId)
    {
        var b = await Body(c.Request);
        var q = b?["input"]?["prompt"]?.ToString();
        if (string.IsNullOrEmpty(q)) return Err(400, "InvalidParameter", "input.prompt is required");
        var sid = b["input"]["session_id"]?.ToString();
        if (string.IsNullOrEmpty(sid)) sid = NewId();
        var hist = sessions.GetOrAdd(sid, _ => new List<string>());
        string answer;
        lock (hist)
        {
            // The agent reply is built only from the question history kept in memory for the
            // session id, with no model behind it, and appId is taken as given, so an unknown app
            // still gets an answer.
            answer = $"智能体{appId}收到第{hist.Count + 1}个问题「{q}」" + (hist.Count == 0 ? "，这是本次会话的第一个问题。"
                : "，本次会话之前你问过：" + string.Join("、", hist.Select(h => $"「{h}」")) + "。");
            hist.Add(q);
        }
        bool incremental = Bool(b["parameters"]?["incremental_output"]) == true;
        var reqId = NewId();
        JsonObject Ev(string text, string finish, int outTok) => new() {
            ["output"] = new JsonObject { ["session_id"] = sid, ["finish_reason"] = finish, ["text"] = text },
            ["usage"] = new JsonObject { ["models"] = new JsonArray(new JsonObject { ["model_id"] = "qwen-plus", ["input_tokens"] = q.Length, ["output_tokens"] = outTok }) },
            ["request_id"] = reqId };
        if (!string.Equals(c.Request.Headers["X-DashScope-SSE"], "enable", StringComparison.OrdinalIgnoreCase))
            return Json(Ev(answer, "stop", answer.Length));
        c.Response.ContentType = "text/event-stream; charset=utf-8";
        int n = 0, sent = 0;
        foreach (var p in Pieces(answer, 4))
        {
            sent += p.Length;
            await Sse(c, $"id:{++n}\nevent:result\n:HTTP_STATUS/200\ndata:{Text(Ev(incremental ? p : answer[..sent], "null", sent))}\n\n");
        }
        await Sse(c, $"id:{++n}\nevent:result\n:HTTP_STATUS/200\ndata:{Text(Ev(incremental ? "" : answer, "stop", sent))}\n\n");
        return Results.Empty;
    }

    /// <summary>Async file transcription: the task fetches the WAV at file_urls[0] and measures it.</summary>
    async Task<IResult> Transcribe(HttpContext c)
    {
        if (!string.Equals(c.Request.Headers["X-DashScope-Async"], "enable", StringComparison.OrdinalIgnoreCase))
            return Err(403, "AccessDenied", "current user api does not support synchronous calls");
        var b = await Body(c.Request);
        var url = b?["input"]?["file_urls"]?[0]?.ToString();
        var model = b?["model"]?.ToString();
        if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(model)) return Err(400, "InvalidParameter", "model and input.file_urls are required");
        var t = new FileTask { Id = NewId(), Key = Key(c.Request), FileUrl = url, Model = model, Lang = b["parameters"]?["language_hints"]?[0]?.ToString() ?? "auto" };
        tasks[t.Id] = t;
        _ = Task.Run(async () =>
        {
            try
            {
                var u = new Uri(url);
                var data = u.IsFile ? await File.ReadAllBytesAsync(u.LocalPath) : await http.GetByteArrayAsync(u);
                var (s, rate) = Audio.ReadWav(data);
                t.Rate = rate; t.Ms = s.Length * 1000L / rate;
                // The transcript is a sentence stating the audio's duration and loudness, with a
                // tag prefix for sensevoice models, not the spoken words that DashScope's
                // recognition would return.
                t.Text = (model.StartsWith("sensevoice") ? $"<|{t.Lang}|><|NEUTRAL|><|Speech|>" : "") + Audio.Describe(s.Length / (double)rate, Audio.Rms(s), t.Lang);
                t.Status = "SUCCEEDED";
            }
            catch (Exception e) { t.Error = e.Message; t.Code = e is InvalidDataException ? "InvalidFile.DecodeFailed" : "InvalidFile.DownloadFailed"; t.Status = "FAILED"; }
        });
        return Json(new JsonObject { ["output"] = new JsonObject { ["task_status"] = "PENDING", ["task_id"] = t.Id }, ["request_id"] = NewId() });
    }

    /// <summary>Task state: PENDING at the first query, RUNNING at the second, then the outcome once the work is done.</summary>
    IResult Query(HttpContext c, string id)
    {
        if (!tasks.TryGetValue(id, out var t) || t.Key != Key(c.Request)) return Err(404, "NotFound", $"task {id} not found");
        int polls = Interlocked.Increment(ref t.Polls);
        // The status follows only the number of queries (PENDING at the first, RUNNING at the
        // second, the outcome from the third on once the work is done), not the progress DashScope
        // reports.
        var st = polls == 1 ? "PENDING" : polls == 2 || t.Status == "PENDING" ? "RUNNING" : t.Status;
        var o = new JsonObject { ["task_id"] = id, ["task_status"] = st };
        if (st == "SUCCEEDED")
            o["results"] = new JsonArray(new JsonObject { ["file_url"] = t.FileUrl, ["subtask_status"] = "SUCCEEDED",
                ["transcription_url"] = $"{c.Request.Scheme}://{c.Request.Host}/transcripts/{id}.json" });
        if (st == "FAILED")
        {
            o["code"] = t.Code; o["message"] = t.Error;
            o["results"] = new JsonArray(new JsonObject { ["file_url"] = t.FileUrl, ["subtask_status"] = "FAILED", ["code"] = t.Code, ["message"] = t.Error });
        }
        if (st is "SUCCEEDED" or "FAILED")
            o["task_metrics"] = new JsonObject { ["TOTAL"] = 1, ["SUCCEEDED"] = st == "SUCCEEDED" ? 1 : 0, ["FAILED"] = st == "FAILED" ? 1 : 0 };
        var res = new JsonObject { ["request_id"] = NewId(), ["output"] = o };
        if (st == "SUCCEEDED") res["usage"] = new JsonObject { ["duration"] = (t.Ms + 999) / 1000 };
        return Json(res);
    }

    /// <summary>run-task / continue-task / finish-task websocket: "tts" speaks with espeak-ng, "asr" measures the PCM it receives.</summary>
    async Task Socket(HttpContext c)
    {
        if (Key(c.Request) == null) { c.Response.StatusCode = 401; return; }
        if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
        using var ws = await c.WebSockets.AcceptWebSocketAsync();
        var gate = new SemaphoreSlim(1);
        string taskId = null, kind = null;
        JsonObject pars = null;
        Task chain = Task.CompletedTask;
        int rate = 0, chars = 0, sentences = 0;   // JSON frames stay small: the TTS client reads 4096-byte chunks
        long bytes = 0;
        double sumSq = 0;

        async Task Send(byte[] d, WebSocketMessageType type)
        {
            await gate.WaitAsync();
            try { if (ws.State == WebSocketState.Open) await ws.SendAsync(d, type, true, default); }
            catch (WebSocketException) { }
            finally { gate.Release(); }
        }
        Task Event(string ev, JsonObject payload = null, JsonObject header = null)
        {
            var h = header ?? new JsonObject();
            h["task_id"] = taskId; h["event"] = ev; h["attributes"] = new JsonObject();
            return Send(Encoding.UTF8.GetBytes(Text(new JsonObject { ["header"] = h, ["payload"] = payload ?? new JsonObject() })), WebSocketMessageType.Text);
        }
        Task Fail(string code, string msg) => Event("task-failed", null, new JsonObject { ["error_code"] = code, ["error_message"] = msg });
        void Then(Func<Task> f) { var prev = chain; chain = Run(); async Task Run() { await prev; await f(); } }
        void Say(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            Then(async () =>
            {
                try
                {
                    // Speech comes from a local espeak-ng process that reads only volume, rate and
                    // pitch from the parameters and ignores the voice, unlike DashScope, which
                    // synthesizes with the named CosyVoice model and voice.
                    var (s, from) = await Audio.Espeak(text, pars);
                    var pcm = Audio.Pcm16(s, from, rate);
                    for (int o = 0; o < pcm.Length; o += 4096)
                    {
                        var f = pcm[o..Math.Min(o + 4096, pcm.Length)];
                        // Raising the first byte changes the audio itself, which DashScope sends
                        // unaltered, so a chunk that starts with '{' and ends with '}' differs
                        // slightly from the synthesized samples.
                        if (f[0] == '{' && f[^1] == '}') f[0]++;   // the client takes a chunk framed by braces for JSON
                        await Send(f, WebSocketMessageType.Binary);
                    }
                    chars += text.Length;
                    await Event("result-generated", new JsonObject { ["output"] = new JsonObject { ["sentence"] = new JsonObject { ["index"] = sentences++, ["words"] = new JsonArray() } },
                        ["usage"] = new JsonObject { ["characters"] = chars } });
                }
                catch (Exception e) { await Fail("InternalError.Synthesis", e.Message); }
            });
        }
        async Task<bool> TooLong(JsonNode text)   // one text of a tts task holds at most 2000 characters
        {
            if ((text?.ToString().Length ?? 0) <= 2000) return false;
            await Fail("InvalidParameter", "text length must not exceed 2000 characters");
            return true;
        }
        Task Sentence(bool end)
        {
            double sec = bytes / 2.0 / rate;
            return Event("result-generated", new JsonObject { ["output"] = new JsonObject { ["sentence"] = new JsonObject {
                ["begin_time"] = 0, ["end_time"] = (long)(sec * 1000), ["text"] = Audio.Describe(sec, Math.Sqrt(sumSq / Math.Max(1, bytes / 2))),
                ["sentence_end"] = end, ["heartbeat"] = false } } });
        }

        var buf = new byte[65536];
        var ms = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                ms.SetLength(0);
                WebSocketReceiveResult r;
                do { r = await ws.ReceiveAsync(buf, c.RequestAborted); ms.Write(buf, 0, r.Count); } while (!r.EndOfMessage);
                if (r.MessageType == WebSocketMessageType.Close) break;
                var msg = ms.ToArray();
                if (r.MessageType == WebSocketMessageType.Binary)
                {
                    if (kind != "asr") { await Fail("InvalidParameter", "binary audio is taken only by a running asr task"); continue; }
                    long before = bytes;
                    for (int i = 0; i + 1 < msg.Length; i += 2) { double v = BitConverter.ToInt16(msg, i) / 32768.0; sumSq += v * v; }
                    bytes += msg.Length & ~1;
                    // Each result names the length and loudness of the audio received so far
                    // rather than recognized text; with 16-bit samples, bytes / rate grows by one
                    // every half second of audio, for example at 16000 Hz once per 16000 bytes.
                    if (bytes / rate > before / rate) await Sentence(false);   // a report every 0.5 s of audio
                    continue;
                }
                JsonNode j;
                try { j = JsonNode.Parse(msg); } catch (Exception) { await Fail("InvalidParameter", "text frames must be JSON"); continue; }
                var payload = j?["payload"];
                switch (j?["header"]?["action"]?.ToString())
                {
                    case "run-task":
                        taskId = j["header"]["task_id"]?.ToString() ?? NewId();
                        kind = payload?["task"]?.ToString();
                        pars = payload?["parameters"] as JsonObject ?? new JsonObject();
                        if (kind != "tts" && kind != "asr") { await Fail("InvalidParameter", "payload.task must be tts or asr"); kind = null; break; }
                        var model = payload["model"]?.ToString() ?? "";
                        // Only the model name's prefix is checked, so any name starting with
                        // cosyvoice or paraformer starts a task, where DashScope accepts only
                        // models that exist.
                        if (!model.StartsWith(kind == "tts" ? "cosyvoice" : "paraformer")) { await Fail("ModelNotFound", $"Model not found ({model})!"); kind = null; break; }
                        if (await TooLong(payload["input"]?["text"])) { kind = null; break; }
                        rate = Int(pars["sample_rate"]) is int sr && sr > 0 ? sr : kind == "tts" ? 22050 : 16000;
                        bytes = 0; sumSq = 0; chars = 0; sentences = 0;
                        await Event("task-started");
                        if (kind == "tts")
                        {
                            Say(payload?["input"]?["text"]?.ToString());
                            if (j["header"]["streaming"]?.ToString() != "duplex") Then(() => Event("task-finished", new JsonObject { ["usage"] = new JsonObject { ["characters"] = chars } }));
                        }
                        break;
                    case "continue-task" or "finish-task" when kind == null || j["header"]["task_id"]?.ToString() != taskId:
                        await Fail("InvalidParameter", kind == null ? "no task is running" : $"task {j["header"]["task_id"]} not found");
                        kind = null;
                        break;
                    case "continue-task":
                        if (kind == "tts" && await TooLong(payload?["input"]?["text"])) kind = null;
                        else if (kind == "tts") Say(payload?["input"]?["text"]?.ToString());
                        break;
                    case "finish-task":
                        if (kind == "tts") Then(() => Event("task-finished", new JsonObject { ["usage"] = new JsonObject { ["characters"] = chars } }));
                        else { await Sentence(true); await Event("task-finished", new JsonObject { ["usage"] = new JsonObject { ["duration"] = bytes / 2 / rate } }); }
                        kind = null;
                        break;
                    default:
                        await Fail("InvalidParameter", "header.action must be run-task, continue-task or finish-task");
                        break;
                }
            }
            await chain;
            if (ws.State == WebSocketState.CloseReceived) await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    }
}

/// <summary>Audio for the TTS and transcription stand-ins: espeak-ng speech, WAV reading, resampling, measuring.</summary>
static class Audio
{
    /// <summary>What was heard, in the hinted language (English for "en", else Chinese).</summary>
    public static string Describe(double sec, double rms, string lang = "zh") =>
        lang == "en" ? Inv($"heard {sec:F2} s of audio, mean loudness {rms:F3}") : Inv($"收到音频 {sec:F2} 秒, 平均音量 {rms:F3}");

    public static double Rms(float[] s) => Math.Sqrt(s.Sum(x => (double)x * x) / Math.Max(1, s.Length));

    /// <summary>Speaks the text with espeak-ng (Mandarin voice for Chinese text); DashScope's volume/rate/pitch map to -a/-s/-p.</summary>
    public static async Task<(float[], int)> Espeak(string text, JsonObject p)
    {
        var psi = new ProcessStartInfo("espeak-ng") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false) };
        string voice = text.Any(ch => ch >= 0x3400 && ch <= 0x9FFF) ? "cmn" : "en";
        int amp = Math.Clamp((Int(p?["volume"]) ?? 50) * 2, 0, 200), speed = Math.Clamp((int)(175 * (Int(p?["rate"]) ?? 1)), 80, 450),
            pitch = Math.Clamp(50 * (Int(p?["pitch"]) ?? 1), 0, 99);
        foreach (var a in new[] { "--stdout", "-b", "1", "-v", voice, "-a", $"{amp}", "-s", $"{speed}", "-p", $"{pitch}" }) psi.ArgumentList.Add(a);
        using var pr = Process.Start(psi);
        var wav = new MemoryStream();
        var copy = pr.StandardOutput.BaseStream.CopyToAsync(wav);
        var err = pr.StandardError.ReadToEndAsync();
        await pr.StandardInput.WriteAsync(text);
        pr.StandardInput.Close();
        await copy;
        await pr.WaitForExitAsync();
        if (pr.ExitCode != 0) throw new InvalidOperationException("espeak-ng: " + await err);
        return ReadWav(wav.ToArray());
    }

    /// <summary>Mono samples in [-1,1] and the rate of a RIFF WAV (PCM 8/16/24/32-bit or float); channels are averaged.</summary>
    public static (float[], int) ReadWav(byte[] d)
    {
        if (d.Length < 12 || Encoding.ASCII.GetString(d, 0, 4) != "RIFF" || Encoding.ASCII.GetString(d, 8, 4) != "WAVE")
            throw new InvalidDataException("not a WAV file");
        int p = 12, fmt = 0, ch = 1, rate = 0, bits = 0;
        while (p + 8 <= d.Length)
        {
            string id = Encoding.ASCII.GetString(d, p, 4);
            long len = BitConverter.ToUInt32(d, p + 4);
            if (id == "fmt ")
            {
                fmt = BitConverter.ToUInt16(d, p + 8); ch = BitConverter.ToUInt16(d, p + 10); rate = BitConverter.ToInt32(d, p + 12); bits = BitConverter.ToUInt16(d, p + 22);
                if (fmt == 0xFFFE) fmt = BitConverter.ToUInt16(d, p + 32);
            }
            else if (id == "data")
            {
                if (rate <= 0 || ch <= 0 || !(fmt == 1 && bits is 8 or 16 or 24 or 32 || fmt == 3 && bits is 32 or 64))
                    throw new InvalidDataException($"unsupported WAV encoding (format {fmt}, {bits} bits)");
                int bs = bits / 8, n = (int)(Math.Min(len, d.Length - p - 8) / (bs * ch));
                var s = new float[n];
                for (int i = 0; i < n; i++)
                {
                    float sum = 0;
                    for (int k = 0; k < ch; k++)
                    {
                        int o = p + 8 + (i * ch + k) * bs;
                        sum += fmt == 3 ? (bits == 32 ? BitConverter.ToSingle(d, o) : (float)BitConverter.ToDouble(d, o)) : bits switch {
                            8 => (d[o] - 128) / 128f, 16 => BitConverter.ToInt16(d, o) / 32768f,
                            24 => (d[o] | d[o + 1] << 8 | (sbyte)d[o + 2] << 16) / 8388608f, _ => BitConverter.ToInt32(d, o) / 2147483648f };
                    }
                    s[i] = sum / ch;
                }
                return (s, rate);
            }
            p += 8 + (int)Math.Min(len + (len & 1), d.Length);
        }
        throw new InvalidDataException("WAV file has no data chunk");
    }

    /// <summary>Linear resampling to raw PCM s16le mono.</summary>
    public static byte[] Pcm16(float[] s, int from, int to)
    {
        int n = s.Length == 0 ? 0 : (int)((long)s.Length * to / from);
        var b = new byte[n * 2];
        for (int i = 0; i < n; i++)
        {
            double x = (double)i * from / to, f = x - (int)x;
            int k = Math.Min((int)x, s.Length - 1);
            double v = s[k] + (s[Math.Min(k + 1, s.Length - 1)] - s[k]) * f;
            short q = (short)Math.Clamp(Math.Round(v * 32767), -32768, 32767);
            b[2 * i] = (byte)q; b[2 * i + 1] = (byte)(q >> 8);
        }
        return b;
    }
}
