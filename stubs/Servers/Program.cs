// Stand-in for the outside servers SpacePlayer talks to (DashScope AI, WeChat API, SpacePlayer data server): one local web host.
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Servers;

/// <summary>Run: dotnet run --project stubs/Servers -- --urls http://127.0.0.1:PORT. Tests: Build(args), StartAsync, read Urls.</summary>
public class SpacePlayerServers
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.UseWebSockets();
        new DashScope().Map(app);
        new WeChat().Map(app);
        new DataServer().Map(app);
        return app;
    }

    static readonly JsonSerializerOptions Opts = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    internal static string Text(JsonNode n) => n.ToJsonString(Opts);
    internal static IResult Json(JsonNode n, int status = 200) => Results.Text(Text(n), "application/json", Encoding.UTF8, status);
    internal static string NewId() => Guid.NewGuid().ToString("N");
    internal static string Inv(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>The request body as a JSON object, or null when it is none.</summary>
    internal static async Task<JsonObject> Body(HttpRequest r)
    {
        var s = await new StreamReader(r.Body, Encoding.UTF8).ReadToEndAsync();
        try { return string.IsNullOrWhiteSpace(s) ? null : JsonNode.Parse(s) as JsonObject; } catch (JsonException) { return null; }
    }

    /// <summary>A number or a numeric string; null when absent or not a number.</summary>
    internal static int? Int(JsonNode n) => n is JsonValue v ? (v.TryGetValue(out int i) ? i : v.TryGetValue(out double d) ? (int)d
        : v.TryGetValue(out string s) && int.TryParse(s, out i) ? i : null) : null;

    /// <summary>A bool or "true"/"false".</summary>
    internal static bool? Bool(JsonNode n) => n is JsonValue v ? (v.TryGetValue(out bool b) ? b
        : v.TryGetValue(out string s) && bool.TryParse(s, out b) ? b : null) : null;
}
