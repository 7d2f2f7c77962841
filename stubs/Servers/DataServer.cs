// Stand-in for the SpacePlayer data server (WebRequestUtility.hostUrl) that DataCatcher polls: {"code","result","errMsg"}.
using System.Text.Json.Nodes;
using static Servers.SpacePlayerServers;

namespace Servers;

class DataServer
{
    readonly Dictionary<string, JsonObject> store = new();   // "path|machineCode" -> values

    static IResult Reply(JsonObject result, string err) => Json(new JsonObject { ["code"] = err == "" ? 1 : 0, ["result"] = result, ["errMsg"] = err });

    /// <summary>Request parameters: the query string, then the JSON body's keys.</summary>
    static async Task<JsonObject> Params(HttpRequest r)
    {
        var p = new JsonObject();
        foreach (var q in r.Query) p[q.Key] = q.Value.ToString();
        foreach (var kv in await Body(r) ?? new JsonObject()) p[kv.Key] = kv.Value?.DeepClone();
        return p;
    }

    public void Map(WebApplication app)
    {
        // Storing: POST /admin/data/<path> {"machineCode":"..", key: value...} merges the values that <path> answers for that machine.
        app.MapPost("/admin/data/{**path}", async (HttpRequest r, string path) =>
        {
            var p = await Params(r);
            var mc = p["machineCode"]?.ToString();
            if (string.IsNullOrEmpty(mc)) return Reply(null, "machineCode is required");
            p.Remove("machineCode");
            lock (store)
            {
                if (!store.TryGetValue($"/{path}|{mc}", out var v)) store[$"/{path}|{mc}"] = v = new JsonObject();
                foreach (var kv in p.ToList()) v[kv.Key] = kv.Value?.DeepClone();
                return Reply((JsonObject)v.DeepClone(), "");
            }
        });
        // Reading: any other path, GET or POST, with machineCode in the query or the JSON body.
        app.MapFallback(async (HttpRequest r) =>
        {
            var mc = (await Params(r))["machineCode"]?.ToString();
            if (string.IsNullOrEmpty(mc)) return Reply(null, "machineCode is required");
            lock (store)
                return store.TryGetValue($"{r.Path}|{mc}", out var v) ? Reply((JsonObject)v.DeepClone(), "")
                    : Reply(null, $"no data for {r.Path} and machine {mc}");
        });
    }
}
