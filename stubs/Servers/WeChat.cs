// Stand-in for the WeChat API: /cgi-bin/token (tokens live WeChat:TokenLifetime seconds, 7200 by default) and
// /tcb/invokecloudfunction running SpacePlayer's one cloud function "spaceplayercloud", each cloud env keeping its own records.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using static Servers.SpacePlayerServers;

namespace Servers;

class WeChat
{
    readonly ConcurrentDictionary<string, DateTime> tokens = new();
    class CloudEnv
    {
        public readonly Dictionary<string, JsonObject> orgData = new();
        public readonly Dictionary<(string, string), JsonObject> orders = new();
        public readonly List<JsonObject> actions = new();
    }
    readonly Dictionary<string, CloudEnv> envs = new();

    static IResult Err(int code, string msg) => Json(new JsonObject { ["errcode"] = code, ["errmsg"] = msg });

    public void Map(WebApplication app)
    {
        int lifetime = app.Configuration.GetValue("WeChat:TokenLifetime", 7200);
        app.MapGet("/cgi-bin/token", (HttpRequest r) =>
        {
            if (r.Query["grant_type"] != "client_credential") return Err(40002, "invalid grant_type");
            if (string.IsNullOrEmpty(r.Query["appid"])) return Err(41002, "appid missing");
            // Any non-empty appid and secret get a token here. The real service checks the secret
            // against the appid and answers with an error code for a wrong pair.
            if (string.IsNullOrEmpty(r.Query["secret"])) return Err(41004, "appsecret missing");
            var tok = NewId() + NewId();
            // Every token issued here stays valid until its own expiry, whatever is issued later.
            // The real service retires an earlier token a few minutes after a new one is issued.
            tokens[tok] = DateTime.UtcNow.AddSeconds(lifetime);
            return Json(new JsonObject { ["access_token"] = tok, ["expires_in"] = lifetime });
        });
        app.MapPost("/tcb/invokecloudfunction", async (HttpRequest r) =>
        {
            string tok = r.Query["access_token"];
            if (string.IsNullOrEmpty(tok)) return Err(41001, "access_token missing");
            if (!tokens.TryGetValue(tok, out var exp)) return Err(40001, "invalid credential, access_token is invalid or not latest");
            if (exp < DateTime.UtcNow) return Err(42001, "access_token expired");
            string env = r.Query["env"];
            if (string.IsNullOrEmpty(env) || string.IsNullOrEmpty(r.Query["name"])) return Err(-501000, "env and name are required");
            if (r.Query["name"] != "spaceplayercloud") return Err(-501000, $"FunctionName parameter could not be found: {r.Query["name"]}");
            var b = await Body(r);
            if (b == null) return Err(47001, "data format error");
            JsonNode data;
            lock (envs)
            {
                if (!envs.TryGetValue(env, out var e)) envs[env] = e = new CloudEnv();
                try { data = Call(e, b); } catch (System.Text.Json.JsonException) { data = null; }
            }
            return data == null ? Err(-504002, $"functions execute fail: unknown type '{b["type"]}' or bad data")
                : Json(new JsonObject { ["errcode"] = 0, ["errmsg"] = "ok", ["resp_data"] = Text(new JsonObject { ["data"] = data }) });
        });
    }

    /// <summary>The cloud function: reads and writes the records of one orgID in the env; returns resp_data's "data", or null when refused.</summary>
    static JsonNode Call(CloudEnv e, JsonObject b)
    {
        var (orgData, orders, actions) = (e.orgData, e.orders, e.actions);
        string S(string k) => b[k]?.ToString() ?? "";
        string org = S("orgID"), now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        JsonObject Order() => orders.TryGetValue((org, S("mediaID")), out var o) ? o
            : orders[(org, S("mediaID"))] = new JsonObject { ["mediaID"] = S("mediaID"), ["willPlayNum"] = -2, ["canSetOrder"] = true };
        switch (S("type"))
        {
            case "":
            case "getOrgData":
                return orgData.TryGetValue(org, out var d) ? d.DeepClone() : new JsonObject();
            case "setOrgData":   // {"type":"setOrgData","orgID":..,"data":{..} or its JSON text}: merges the keys
                var set = b["data"] is JsonValue v ? JsonNode.Parse(v.ToString()) : b["data"];
                if (set is not JsonObject so) return null;
                if (!orgData.TryGetValue(org, out var od)) orgData[org] = od = new JsonObject();
                foreach (var kv in so) od[kv.Key] = kv.Value?.DeepClone();
                return od.DeepClone();
            case "getMediaOrder":
                return Order().DeepClone();
            case "setOrderableMediaStatus":   // also how an order is placed: willPlayNum >= 0, canSetOrder false
                var ord = Order();
                if (Int(b["willPlayNum"]) is int n) ord["willPlayNum"] = n;
                if (Bool(b["canSetOrder"]) is bool cs) ord["canSetOrder"] = cs;
                ord["orderID"] = S("orderID");
                ord["updateTime"] = now;
                return ord.DeepClone();
            case "getSPAction":
                return new JsonArray(actions.Where(a => a["orgID"]?.ToString() == org && (S("orderID") == "" || a["orderID"]?.ToString() == S("orderID")))
                    .Select(a => a.DeepClone()).ToArray());
            case "addSPAction":   // a user's click: {"type":"addSPAction","orgID","orderID","userOpenID","nickName","avatarUrl"}
                if (S("userOpenID") == "") return null;
                var act = actions.FirstOrDefault(a => a["orgID"]?.ToString() == org && a["orderID"]?.ToString() == S("orderID")
                    && a["userOpenID"]?.ToString() == S("userOpenID"));
                if (act == null)
                    actions.Add(act = new JsonObject { ["_id"] = NewId(), ["orgID"] = org, ["orderID"] = S("orderID"), ["userOpenID"] = S("userOpenID"),
                        ["clickCount"] = 0, ["startTime"] = now, ["lastTime"] = now });
                act["nickName"] = S("nickName"); act["avatarUrl"] = S("avatarUrl");
                act["clickCount"] = (Int(act["clickCount"]) ?? 0) + 1;
                act["lastStartTime"] = act["lastTime"]?.ToString(); act["lastTime"] = now;
                return act.DeepClone();
            default:
                return null;
        }
    }
}
