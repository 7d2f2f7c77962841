/*
 * Tests that data catchers fetch values from a local HTTP server and a WeChat-style cloud
 * endpoint, then push them through datum drivers onto transforms, sliders, materials and spawned
 * objects. StartServers builds that server on a free loopback port and points the static host URLs
 * of both request utilities at it. Dispose puts those statics back, so no test inherits another's
 * host or token. Each test first calls Player, which puts a BaseSpace on the SpacePlayerManager by
 * reflection after Awake. Components are then wired while inactive so their fields are set before
 * they wake. Results are awaited by stepping the engine with RunUntil and read back from the tips
 * text, logs and errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Microsoft.AspNetCore.Builder;
using SimpleJSON;
using TFFrame.Networking;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.UI;
using Wormhole;
using Xunit;

namespace SpacePlayer.Tests
{
    /// <summary>A driver that takes a whole data node (a unit without dataNodeID); it keeps what it was given.</summary>
    public class WholeNodeDriver : CommonMultiDriveScriptBase
    {
        /// <summary>
        /// Holds one entry per DriveStatus call, so a test can compare exactly which node the
        /// catcher handed over.
        /// </summary>
        public readonly List<string> got = new List<string>();
        /// <summary>
        /// valueNode is non-public on BaseDatumDriver, so it is read by reflection. The node's
        /// ToString gives JSON text, which is what the whole-node test compares against.
        /// </summary>
        public override void DriveStatus() =>
            got.Add(typeof(BaseDatumDriver).GetField("valueNode", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this).ToString());
    }

    /// <summary>Data catchers against the local data and WeChat servers, datum drivers, AI config handed to a loaded source.
    /// Each test starts behind the licence: a SpacePlayerManager whose Awake found no licence is handed a BaseSpace.</summary>
    public class DataCatcherTests : WormholeSceneTest
    {
        /// <summary>
        /// One client is shared by every test in the class, because it is static.
        /// </summary>
        static readonly HttpClient http = new HttpClient();
        /// <summary>
        /// Stays null in tests that never call StartServers, which is why Dispose uses a
        /// null-conditional call.
        /// </summary>
        WebApplication app;
        /// <summary>
        /// The access token that Cloud caches. The WeChat test clears it so that the next Cloud
        /// call fetches a new token once the old one has expired.
        /// </summary>
        string baseUrl, token;

        void StartServers(params string[] args)
        {
            // Port 0 lets the OS pick a free port. Extra arguments such as
            // "--WeChat:TokenLifetime=1" are appended after the URL option.
            app = Servers.SpacePlayerServers.Build(new[] { "--urls", "http://127.0.0.1:0" }.Concat(args).ToArray());
            app.StartAsync().GetAwaiter().GetResult();
            baseUrl = app.Urls.First();
            // Both utilities point at the same app, so the data routes and the WeChat routes are
            // served by one process. The token is cleared so one cached by an earlier test is not
            // reused.
            WebRequestUtility.hostUrl = WeChatRequestUtility.hostUrl = baseUrl;
            WeChatRequestUtility.token = null;
        }

        /// <summary>
        /// Base teardown runs first, then the server stops, then the static hosts and token return
        /// to the values the other tests expect. An empty hostUrl is also the "no host" case used
        /// by the idle catcher.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            app?.DisposeAsync().AsTask().GetAwaiter().GetResult();
            WebRequestUtility.hostUrl = "";
            WeChatRequestUtility.hostUrl = "https://api.weixin.qq.com";
            WeChatRequestUtility.token = null;
        }

        /// <summary>
        /// Binds a listener to port 0 to learn a free port, then stops it so that nothing listens
        /// there. Requests to the returned URL then fail with "Cannot connect to destination host".
        /// </summary>
        static string ClosedPortUrl()
        {
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return "http://127.0.0.1:" + port;
        }

        /// <summary>
        /// Blocks on the request and parses the response body as JSON. It is used both for admin
        /// routes and for cloud invocations.
        /// </summary>
        JSONNode Post(string path, string json) =>
            JSON.Parse(http.PostAsync(baseUrl + path, new StringContent(json, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);

        /// <summary>What the mini program does: a call of the cloud function in an env; returns resp_data's "data".</summary>
        JSONNode Cloud(string env, string json)
        {
            // The token is fetched once per test with the client_credential grant and reused until
            // the field is set back to null.
            token ??= JSON.Parse(http.GetStringAsync(baseUrl + "/cgi-bin/token?grant_type=client_credential&appid=wx-mini&secret=s").Result)["access_token"];
            // The function name is always spaceplayercloud here, whatever name the player's WeChat
            // manager was given.
            var r = Post($"/tcb/invokecloudfunction?access_token={token}&env={env}&name=spaceplayercloud", json);
            // A non-zero errcode fails the test, with the whole response as the message.
            Assert.True(r["errcode"].AsInt == 0, r.ToString());
            // resp_data arrives as a JSON string inside the JSON response, so it is parsed a
            // second time before "data" is taken.
            return JSON.Parse(r["resp_data"].Value)["data"];
        }

        /// <summary>An inspector field, private or inherited.</summary>
        static void Set(object o, string field, object value)
        {
            // Walks from the concrete type up the base chain. GetField on a derived type does not
            // return private fields declared by a base class, so each level is searched with
            // DeclaredOnly.
            for (var t = o.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (f != null) { f.SetValue(o, value); return; }
            }
            // Reached only when no level declares the field, so a misspelt name fails the test
            // instead of being silently skipped.
            throw new MissingFieldException(o.GetType().Name, field);
        }

        /// <summary>A component on a new inactive object, for its inspector fields to be set before it wakes.</summary>
        static T Inactive<T>(string name, Transform parent = null) where T : Component
        {
            // The object is deactivated before AddComponent, so Awake waits until the test
            // reactivates it.
            var go = new GameObject(name); go.SetActive(false);
            if (parent != null) go.transform.SetParent(parent);
            return go.AddComponent<T>();
        }

        /// <summary>
        /// The object is created active, so the component wakes as soon as its parent hierarchy is
        /// active. Under the inactive sources used here, that happens when the source is activated.
        /// </summary>
        static T Child<T>(string name, Transform parent) where T : Component
        {
            var go = new GameObject(name); go.transform.SetParent(parent);
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Reads the text of the tips window built in Player. It serves both as the error text
        /// under test and as an assertion message.
        /// </summary>
        static string Tips => TipsWinManager.Instance.tipsText.text;

        /// <summary>The main scene's player with its tips window; Awake finds no licence. A machine code hands it the space a
        /// licence would hold (InitializePlayer, then the WeChat request manager as Awake adds it), as the code after the check does.
        /// A WeChat env places the scene's own WeChatRequestManager with its inspector fields.</summary>
        SpacePlayerManager Player(string machineCode, string env = null, string functionName = "spaceplayercloud")
        {
            // Builds the canvas, window, content and text chain before TipsWinManager is added, so
            // the Text child already exists when the manager wakes.
            var canvas = new GameObject("ControlCanvas", typeof(RectTransform), typeof(Canvas));
            var tips = new GameObject("TipsWin", typeof(RectTransform)); tips.transform.SetParent(canvas.transform);
            var content = new GameObject("Content", typeof(RectTransform)); content.transform.SetParent(tips.transform);
            new GameObject("Text", typeof(RectTransform), typeof(Text)).transform.SetParent(content.transform);
            tips.AddComponent<TipsWinManager>();
            // The parent is inactive, so the viewer template never wakes. It is registered under
            // its name so that a lookup by that name returns it.
            var prefabs = new GameObject("Prefabs"); prefabs.SetActive(false);
            var viewer = new GameObject("MultiSplitScreenViewer", typeof(MultiSplitScreenViewer)); viewer.transform.SetParent(prefabs.transform);
            Resources.Register("MultiSplitScreenViewer", viewer);
            // The WeChat manager is placed and woken before the player, carrying the app ID,
            // secret, env and function name that the WeChat tests check.
            if (env != null)
            {
                var wechat = Inactive<WeChatRequestManager>("WeChat");
                wechat.appID = "wx-sp"; wechat.appSecret = "secret"; wechat.env = env; wechat.functionName = functionName;
                wechat.gameObject.SetActive(true);
            }
            var spm = Inactive<SpacePlayerManager>("SpacePlayer");
            spm.gameObject.SetActive(true);
            // Confirms that Awake found no licence and left space empty.
            Assert.Null(spm.space);
            if (machineCode != null)
            {
                // Sets the space a licence would hold: a MultiSplitScreen with two vertical edges
                // at z = 2 and one camera rect covering the full view.
                typeof(SpacePlayerManager).GetProperty("space").SetValue(spm, new BaseSpace
                {
                    machineCode = machineCode, orgName = "测试馆", playerName = "一号厅", screenType = SPScreenType.MultiSplitScreen,
                    screenlocalEdgesList = new[] { new EdgeVector3 { point1 = new Vector3(-1, 1, 2), point2 = new Vector3(-1, -1, 2) },
                        new EdgeVector3 { point1 = new Vector3(1, 1, 2), point2 = new Vector3(1, -1, 2) } },
                    camRects = new[] { new Rect(0, 0, 1, 1) },
                });
                // Runs the private initialisation step that follows the licence check.
                typeof(SpacePlayerManager).GetMethod("InitializePlayer", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(spm, null);
                // Added only when no WeChat manager exists, i.e. when env was null, so the placed
                // one is not duplicated.
                if (WeChatRequestManager.Instance == null) spm.gameObject.AddComponent<WeChatRequestManager>();
            }
            // One step lets Start run on everything created above before the test uses the player.
            EngineLoop.Step();
            return spm;
        }

        /// <summary>
        /// The same string serves as name and node ID, so Unit("count", …) drives from the result's
        /// "count" field.
        /// </summary>
        static DatumDriverUnit Unit(string id, params BaseDatumDriver[] drivers) => new DatumDriverUnit { dataName = id, dataNodeID = id, drivers = drivers };

        /// <summary>
        /// Extra component types such as Slider or MeshRenderer are passed to the GameObject
        /// constructor, so they exist when the inspector callback and the driver's Awake run.
        /// </summary>
        static T Driver<T>(string name, Action<T> inspector, params Type[] more) where T : BaseDatumDriver
        {
            var go = new GameObject(name, more); go.SetActive(false);
            var d = go.AddComponent<T>();
            inspector(d);
            go.SetActive(true);
            return d;
        }

        /// <summary>
        /// A linear mapping example: with datum 0..100 and target 0..2, a value of 75 gives 75/100
        /// × 2 = 1.5.
        /// </summary>
        static CommonDatumDriveScale Scale(string name, AxisType axis, float min, float max, float tMin, float tMax) =>
            Driver<CommonDatumDriveScale>(name, d => { d.refAxis = axis; d.datumMinMax = new Vector2(min, max); d.targetMinMax = new Vector2(tMin, tMax); });

        /// <summary>
        /// Counts the log lines "canCatch:True", one per poll that a catcher was able to make.
        /// </summary>
        int Polls => logs.Count(l => l == "canCatch:True");

        [Fact]
        public void DataCatcherDrivesItsUnitsFromTheDataServerEveryFrequentSeconds()
        {
            // The admin route stores data under the machine code. With count 75, the bar reaches
            // 1.5, the needle 75/100 × 180 = 135 and the slider 7.5.
            StartServers();
            Player("MC-0001");
            Post("/admin/data/user/getUsersCount", "{\"machineCode\":\"MC-0001\",\"count\":75,\"online\":true}");
            var bar = Scale("Bar", AxisType.Y, 0, 100, 0, 2);
            var needle = Driver<CommonDatumDriveAngle>("Needle", d => { d.refAxis = AxisType.Z; d.datumMinMax = new Vector2(0, 100); d.targetMinMax = new Vector2(0, 180); });
            var on = new GameObject("OnlineLamp"); var off = new GameObject("OfflineLamp");
            var lamp = Driver<CommonBoolDriveActive>("Lamp", d => { d.equalDriveActiveGameObjects = new[] { on }; d.notEqualDriveActiveGameObjects = new[] { off }; });
            var slider = Driver<CommonDatumDriveSlider>("Slider", d => { d.datumMinMax = new Vector2(0, 100); d.targetMinMax = new Vector2(0, 10); });

            // GET catcher with a query parameter. Its "count" unit drives the bar and needle, and
            // its "online" unit drives the lamp.
            var get = Inactive<DataCatcher>("UsersCatcher");
            Set(get, "requestUrl", "/user/getUsersCount"); Set(get, "methodType", WebRequestUtility.MethodType.GET);
            Set(get, "webRequestParams", new[] { new RequestParamKeyValue { key = "hall", value = "一号厅" } });
            get.frequent = 0.4f;
            get.datumDriverUnits = new[] { Unit("count", bar, needle), Unit("online", lamp) };
            // A second catcher reads the same route by POST, so that both methods are exercised
            // against the same data.
            var post = Inactive<DataCatcher>("SliderCatcher");
            Set(post, "requestUrl", "/user/getUsersCount"); Set(post, "methodType", WebRequestUtility.MethodType.POST);
            post.frequent = 0.4f;
            post.datumDriverUnits = new[] { Unit("count", slider) };
            get.gameObject.SetActive(true); post.gameObject.SetActive(true);

            Assert.True(EngineLoop.RunUntil(() => bar.transform.localScale.y == 1.5f && slider.GetComponent<Slider>().value == 7.5f, 3), Tips);
            Assert.Equal(135f, needle.transform.localEulerAngles.z, 3);
            Assert.True(on.activeSelf); Assert.False(off.activeSelf);

            // The new values are 25, which puts the bar at 0.5, and offline, which swaps the
            // lamps. Polls and time are recorded to measure the poll rate.
            Post("/admin/data/user/getUsersCount", "{\"machineCode\":\"MC-0001\",\"count\":25,\"online\":false}");
            int before = Polls;
            float t0 = Time.time;
            Assert.True(EngineLoop.RunUntil(() => bar.transform.localScale.y == 0.5f && !on.activeSelf, 3));
            Assert.True(off.activeSelf);
            // In 1.2 s at one poll per 0.4 s, each catcher makes about three requests, so six in
            // total. The range allows for frame timing.
            EngineLoop.RunUntil(() => Time.time - t0 > 1.2f, 2);
            Assert.InRange(Polls - before, 4, 8);   // two catchers, one request each per 0.4 s
        }

        [Fact]
        public void DataCatcherGivesWholeResultToMultiDriversAndSkipsEmptyOrMissingUnits()
        {
            // No server is started: ParseDatum is fed JSON directly, without any request.
            Player("MC-0001");
            var whole = Driver<WholeNodeDriver>("Whole", d => { });
            var ignored = Scale("NotMulti", AxisType.X, 0, 10, 0, 1);
            var bar = Scale("Bar", AxisType.X, 0, 10, 0, 1);
            var catcher = Inactive<DataCatcher>("Catcher");
            catcher.frequent = 0;
            // The units are a null entry, a unit with no node ID, one whose ID is absent from the
            // data and a valid one. The ID-less unit hands the whole result to the multi driver,
            // while the plain scale driver in it is left at scale one. "missing" is logged, and
            // "count" 4 on 0..10 → 0..1 gives 0.4.
            catcher.datumDriverUnits = new[] { null, new DatumDriverUnit { drivers = new BaseDatumDriver[] { whole, ignored } }, Unit("missing", bar), Unit("count", bar) };
            catcher.gameObject.SetActive(true);
            catcher.ParseDatum(JSON.Parse("{\"count\":4,\"users\":[\"a\",\"b\"]}"));
            Assert.Equal(new[] { "{\"count\":4,\"users\":[\"a\",\"b\"]}" }, whole.got);
            Assert.Equal(Vector3.one, ignored.transform.localScale);
            Assert.Equal(0.4f, bar.transform.localScale.x, 4);
            Assert.Contains("抓取到的数据中不包含ID为【missing】的数据", logs);
        }

        [Fact]
        public void DataCatcherShowsServerErrorsAndADownServerAndStaysIdleWithoutHost()
        {
            // The server has no data for /screen/status and MC-0001, so the catcher shows the
            // server's message after its error prefix.
            StartServers();
            Player("MC-0001");
            var bar = Scale("Bar", AxisType.X, 0, 10, 0, 1);
            var catcher = Inactive<DataCatcher>("Catcher");
            Set(catcher, "requestUrl", "/screen/status"); catcher.frequent = 0;
            catcher.datumDriverUnits = new[] { Unit("count", bar) };
            catcher.gameObject.SetActive(true);
            // One step so the catcher has started before CatchData is called by hand.
            EngineLoop.Step();
            catcher.CatchData();
            Assert.True(EngineLoop.RunUntil(() => Tips.StartsWith("抓取数据出错"), 3));
            Assert.Equal("抓取数据出错。no data for /screen/status and machine MC-0001", Tips);

            // Same catcher pointed at a closed port. The tips text changes to the connection
            // failure.
            WebRequestUtility.hostUrl = ClosedPortUrl();
            catcher.CatchData();
            Assert.True(EngineLoop.RunUntil(() => Tips != "抓取数据出错。no data for /screen/status and machine MC-0001", 3));
            Assert.Equal("抓取数据出错。Cannot connect to destination host", Tips);

            // With an empty host, the idle catcher only logs "canCatch:False". The bar is still at
            // scale one because both earlier fetches failed.
            WebRequestUtility.hostUrl = "";
            var idle = Inactive<DataCatcher>("Idle");
            Set(idle, "requestUrl", "/user/getUsersCount"); idle.frequent = 0.1f;
            idle.gameObject.SetActive(true);
            EngineLoop.Run(5);
            Assert.Contains("canCatch:False", logs);
            Assert.Equal(Vector3.one, bar.transform.localScale);
        }

        [Fact]
        public void WeChatDataCatcherDrivesFromItsCloudEnvAndKeepsItsTokenFresh()
        {
            // A token lifetime of 1 makes the first token expire during the test.
            StartServers("--WeChat:TokenLifetime=1");
            Player("MC-0002", env: "sp-env-1");
            // Env 1 gets the data the catcher should read. Env 2 gets temperature 0 for the same
            // org, so reading the wrong env would show as 0. 30 on 0..50 → 0..5 gives 3.
            Cloud("sp-env-1", "{\"type\":\"setOrgData\",\"orgID\":\"MC-0002\",\"data\":{\"temperature\":30,\"doorOpen\":true,\"alarm\":true}}");
            Cloud("sp-env-2", "{\"type\":\"setOrgData\",\"orgID\":\"MC-0002\",\"data\":{\"temperature\":0}}");
            var gauge = Driver<CommonDatumDrivePosition>("Gauge", d => { d.refAxis = AxisType.X; d.datumMinMax = new Vector2(0, 50); d.targetMinMax = new Vector2(0, 5); });
            var door = new GameObject("Door").AddComponent<WmhProbe>();
            var doorDriver = Driver<CommonBoolDriveEnable>("DoorDriver", d => d.equalDriveEnableComponents = new MonoBehaviour[] { door });
            // Disabled after its driver has woken, so only a true "doorOpen" can enable it again.
            door.enabled = false;
            // The siren template is inactive, and the driver with duration 0 spawns copies of it
            // under itself.
            var siren = new GameObject("Siren"); siren.SetActive(false);
            var alarm = Driver<CommonBoolDriveNewObj>("Alarms", d => { d.oriObjPrefab = siren; d.duration = 0; });
            var probe = NewProbe();

            var catcher = Inactive<WeChatDataCatcher>("EnvCatcher");
            catcher.frequence = 0.3f;
            catcher.weChatRequestParams = new[] { new RequestParamKeyValue { key = "type", value = "getOrgData" } };
            catcher.datumDriverUnits = new[] { Unit("temperature", gauge), Unit("doorOpen", doorDriver), Unit("alarm", alarm) };
            // The probe records "void" each time the catcher raises catchedEvent.
            UnityEventTools.AddVoidPersistentListener(catcher.catchedEvent, probe.OnVoid);
            catcher.gameObject.SetActive(true);

            Assert.True(EngineLoop.RunUntil(() => gauge.transform.localPosition.x == 3f, 3), Tips);
            Assert.True(door.enabled);
            Assert.Single(alarm.transform.Cast<Transform>());   // not suportMulti: one siren however often "alarm" is true
            Assert.Contains("void", probe.got);

            // The test waits past the first token's one-second life. It then clears its own cached
            // token so that Cloud fetches a valid one for the update.
            float tokenTime = Time.time;
            EngineLoop.RunUntil(() => Time.time - tokenTime > 1.5f, 2);   // past the first token's life
            token = null;
            Cloud("sp-env-1", "{\"type\":\"setOrgData\",\"orgID\":\"MC-0002\",\"data\":{\"temperature\":10,\"doorOpen\":false}}");
            // 10 on 0..50 → 0..5 gives 1, and doorOpen false disables the door. This only arrives
            // if the catcher kept getting data after its token expired.
            Assert.True(EngineLoop.RunUntil(() => gauge.transform.localPosition.x == 1f && !door.enabled, 5), Tips);
            // No fetch error was logged across the expiry.
            Assert.DoesNotContain(logs, l => l.Contains("抓取数据出错"));
            Assert.Single(alarm.transform.Cast<Transform>());
        }

        [Fact]
        public void RemoteOrderRunsTheBehaviourOfThePlayingSourceAndEndsTheOrder()
        {
            StartServers();
            Player("MC-0003", env: "sp-env");
            var src = Inactive<SpaceSourceObj>("SpaceSrcSample");
            src.mediaID = "M-7";
            var intro = new GameObject("Intro"); intro.SetActive(false);
            var detail = new GameObject("Detail"); detail.SetActive(false);
            // Behaviour 0 shows Intro, and behaviour 1 shows Detail and lasts 0.5 s. The probe
            // listens for the end of behaviour 1.
            var b0 = Child<SpaceSrcBehaviour>("Order0", src.transform); b0.willShowTransforms = new[] { intro.transform };
            var b1 = Child<SpaceSrcBehaviour>("Order1", src.transform); b1.willShowTransforms = new[] { detail.transform }; b1.behaviourTime = 0.5f;
            var probe = NewProbe();
            UnityEventTools.AddVoidPersistentListener(b1.eventAfterBehaviour, probe.OnVoid);
            src.orderableBehaviors = new[] { b0, b1 };
            var catcher = Inactive<WeChatOrderableMediaOrderDataCatcher>("OrderCatcher", src.transform);
            catcher.mediaID = "M-7"; catcher.frequence = 1.5f;   // the next poll comes well after the behaviour (0.5 s) has ended the order
            catcher.gameObject.SetActive(true);
            src.gameObject.SetActive(true);

            // the mini program places an order for behaviour 1 and locks ordering
            var placed = Cloud("sp-env", "{\"type\":\"setOrderableMediaStatus\",\"orgID\":\"MC-0003\",\"orderID\":\"CallOrder\",\"mediaID\":\"M-7\",\"willPlayNum\":1,\"canSetOrder\":false}");
            Assert.Equal(1, placed["willPlayNum"].AsInt);
            JSONNode state = null;
            // The cloud state is re-read on each check and assigned to state, so the asserts below
            // see the last reply. That reply should carry willPlayNum -2, ordering unlocked and
            // orderID EndCallOrder.
            Assert.True(EngineLoop.RunUntil(() => probe.got.Count == 1 &&
                (state = Cloud("sp-env", "{\"type\":\"getMediaOrder\",\"orgID\":\"MC-0003\",\"mediaID\":\"M-7\"}"))["willPlayNum"].AsInt == -2, 6), Tips);
            Assert.True(detail.activeSelf); Assert.False(intro.activeSelf);
            Assert.True(state["canSetOrder"].AsBool);
            Assert.Equal("EndCallOrder", state["orderID"].Value);

            int seen = logs.Count;   // idle polls (willPlayNum -2) run nothing
            // The test waits for a later poll that logs orderNum -2, then checks that no behaviour
            // ran again.
            Assert.True(EngineLoop.RunUntil(() => logs.Skip(seen).Any(l => l.EndsWith("orderNum：-2")), 4));
            Assert.Single(probe.got);
            Assert.False(intro.activeSelf);
        }

        [Fact]
        public void ActiveUsersListCatcherListsTheUsersWhoClickedForThisOrg()
        {
            StartServers();
            Player("MC-0004", env: "sp-env");
            // o-1 clicks twice for MC-0004, o-2 once, and o-3 belongs to another org. The expected
            // list is o-1 with 2 clicks, then o-2 with 1, and no o-3.
            foreach (var (org, id, nick) in new[] { ("MC-0004", "o-1", "阿明"), ("MC-0004", "o-2", "小红"), ("MC-0004", "o-1", "阿明"), ("MC-9999", "o-3", "别馆") })
                Cloud("sp-env", $"{{\"type\":\"addSPAction\",\"orgID\":\"{org}\",\"orderID\":\"UpdateUser\",\"userOpenID\":\"{id}\",\"nickName\":\"{nick}\",\"avatarUrl\":\"http://127.0.0.1/{id}.png\"}}");
            List<UserInfoForList> shown = null;
            var catcher = Inactive<WeChatActiveUsersListCatcher>("UsersCatcher");
            catcher.frequence = 0.3f;
            // The callback copies the list it is given, so the assertion checks what was shown at
            // that moment.
            catcher.usersListUIAction = list => shown = list.ToList();
            catcher.gameObject.SetActive(true);
            Assert.True(EngineLoop.RunUntil(() => shown != null, 3), Tips);
            Assert.Equal(new[] { ("o-1", "阿明", 2, "http://127.0.0.1/o-1.png"), ("o-2", "小红", 1, "http://127.0.0.1/o-2.png") },
                shown.Select(u => (u.userOpenID, u.nickName, u.clickCount, u.avatarUrl)));
        }

        [Fact]
        public void WeChatCatcherShowsTheCloudErrorAndADownServer()
        {
            StartServers();
            // The player's WeChat manager calls "othercloud", and the server's error about that
            // name is shown in the tips.
            Player("MC-0005", env: "sp-env", functionName: "othercloud");
            var catcher = Inactive<WeChatDataCatcher>("Catcher");
            catcher.frequence = 0.2f;
            catcher.gameObject.SetActive(true);
            Assert.True(EngineLoop.RunUntil(() => Tips.StartsWith("抓取数据出错"), 3));
            Assert.Equal("抓取数据出错。FunctionName parameter could not be found: othercloud", Tips);

            // The manager is replaced after the token is cleared and the host is moved to a closed
            // port. Its token request then fails, and the failure is logged as an error.
            UnityEngine.Object.DestroyImmediate(WeChatRequestManager.Instance.gameObject);
            WeChatRequestUtility.token = null;
            WeChatRequestUtility.hostUrl = ClosedPortUrl();
            new GameObject("WeChat").AddComponent<WeChatRequestManager>();
            Assert.True(EngineLoop.RunUntil(() => errors.Any(e => e.StartsWith("获取Token出错")), 3));
            Assert.Equal("获取Token出错。Cannot connect to destination host", errors.Last(e => e.StartsWith("获取Token出错")));
        }

        [Fact]
        public void LoadedSourceHandsTheAIConfigToItsWormholes()
        {
            StartServers();
            Player("MC-0006");
            var ai = Inactive<AIChatRequestManager>("AIChat");
            // The AI manager's URL, key and model point at the local server's chat-completions
            // route, so the reply comes from the test server.
            Set(ai, "urlForWmhQStringToAStringByAli", baseUrl + "/compatible-mode/v1/chat/completions");
            Set(ai, "apiKeyForWmhQStringToAStringByAli", "sk-local");
            Set(ai, "modelForWmhQStringToAStringByAli", "qwen-plus");
            ai.gameObject.SetActive(true);
            var src = Inactive<SpaceSourceObj>("SpaceSrcSample");
            // A WormholeSrc sits on the source, and the chat wormhole is its child. The probe
            // receives the string the chat emits.
            src.gameObject.AddComponent<WormholeSrc>();
            var chat = Child<WmhQStringToAStringByAli>("Chat", src.transform);
            var probe = NewProbe();
            UnityEventTools.AddPersistentListener(chat.drivingEventByLastDatum, probe.OnString);
            src.gameObject.SetActive(true);
            EngineLoop.Step();
            chat.StartTransData("今天星期几");
            Assert.True(EngineLoop.RunUntil(() => probe.got.Count > 0, 3), string.Join("\n", errors));
            // The local server echoes the question and its length; "今天星期几" has five characters.
            Assert.Equal("你问的是「今天星期几」，共5个字。", probe.Last);
        }

        [Fact]
        public void AIConfigIsRefusedWithoutLicenceOrForADottedMachineCode()
        {
            StartServers();
            // With a null machine code there is no space and no InitializePlayer.
            var spm = Player(null);
            var ai = Inactive<AIChatRequestManager>("AIChat");
            Set(ai, "urlForWmhQStringToAStringByAli", baseUrl + "/compatible-mode/v1/chat/completions");
            Set(ai, "apiKeyForWmhQStringToAStringByAli", "sk-local");
            Set(ai, "modelForWmhQStringToAStringByAli", "qwen-plus");
            ai.gameObject.SetActive(true);
            // Each pass covers either no space at all or a machine code containing a dot. Both
            // must log the licence error, and the chat must run in test mode.
            foreach (var machineCode in new[] { null, "MC.0007" })
            {
                // The space is swapped on the same player before each new source is created.
                typeof(SpacePlayerManager).GetProperty("space").SetValue(spm, machineCode == null ? null : new BaseSpace { machineCode = machineCode });
                // Cleared so that the exact-equality check sees only this pass's errors.
                errors.Clear(); logs.Clear();
                var src = Inactive<SpaceSourceObj>("Source");
                var chat = Child<WmhQStringToAStringByAli>("Chat", src.transform);
                src.gameObject.SetActive(true);
                EngineLoop.Step();
                Assert.Equal(new[] { "AI功能需要机器码授权方可正常使用" }, errors);
                chat.StartTransData("今天星期几");
                Assert.Contains("URL、apiKey、AI模型名称（model)中的一个或多个没有提供，以测试模式方式运行该虫洞", logs);
            }
        }

        [Fact]
        public void FloatDriversMapLinearlyOrLogarithmicallyOntoOneAxisAndRefuseBadRanges()
        {
            Player("MC-0008");
            // Value 100 on log 1..1000 → 0..3: log10 gives 2 out of 0..3, so x = 2.
            var posLog = Driver<CommonDatumDrivePosition>("PosLog", d => { d.refAxis = AxisType.X; d.distributionType = DistributionType.Logarrithmic; d.datumMinMax = new Vector2(1, 1000); d.targetMinMax = new Vector2(0, 3); });
            // Linear: 100/1000 × 90 = 9 degrees about Y.
            var angleY = Driver<CommonDatumDriveAngle>("AngleY", d => { d.refAxis = AxisType.Y; d.datumMinMax = new Vector2(0, 1000); d.targetMinMax = new Vector2(0, 90); });
            // 1.2 is the linear result, 1 + 100/1000 × 2. An error saying the distribution is
            // handled as linear is expected alongside it.
            var scaleExp = Driver<CommonDatumDriveScale>("ScaleExp", d => { d.refAxis = AxisType.Z; d.distributionType = DistributionType.Exponential10; d.datumMinMax = new Vector2(0, 1000); d.targetMinMax = new Vector2(1, 3); });
            // Log 10..1000 → 0..1: log10(100) = 2 out of 1..3, so 0.5.
            var sliderLog = Driver<CommonDatumDriveSlider>("SliderLog", d => { d.distributionType = DistributionType.Logarrithmic; d.datumMinMax = new Vector2(10, 1000); d.targetMinMax = new Vector2(0, 1); }, typeof(Slider));
            var mat = new Material(Shader.Find("Standard")) { color = new Color(1, 0.5f, 0.25f, 1) };
            // 100/1000 of the way from 0.2 to 1 gives alpha 0.28, while the colour channels are
            // kept.
            var alpha = Driver<CommonFloatDriveAlpha>("Glass", d => { d.datumMinMax = new Vector2(0, 1000); d.targetMinMax = new Vector2(0.2f, 1); d.GetComponent<Renderer>().sharedMaterial = mat; }, typeof(MeshRenderer));
            // Log with a zero bound is refused with an error, and the position stays zero.
            var zeroLog = Driver<CommonDatumDrivePosition>("ZeroLog", d => { d.distributionType = DistributionType.Logarrithmic; d.datumMinMax = new Vector2(0, 10); d.targetMinMax = new Vector2(0, 1); });
            // Equal min and max give no range, so the driver refuses the value and the angle stays
            // zero.
            var point = Driver<CommonDatumDriveAngle>("Point", d => { d.datumMinMax = new Vector2(5, 5); d.targetMinMax = new Vector2(0, 90); });
            var catcher = Inactive<DataCatcher>("Catcher");
            catcher.frequent = 0;
            catcher.datumDriverUnits = new[] { Unit("v", posLog, angleY, scaleExp, sliderLog, alpha, zeroLog, point) };
            catcher.gameObject.SetActive(true);
            catcher.ParseDatum(JSON.Parse("{\"v\":100}"));

            Assert.Equal(new Vector3(2, 0, 0), posLog.transform.localPosition);
            Assert.Equal(9f, angleY.transform.localEulerAngles.y, 3);
            Assert.Equal(1.2f, scaleExp.transform.localScale.z, 4);
            Assert.Equal(0.5f, sliderLog.GetComponent<Slider>().value, 4);
            var c = alpha.GetComponent<Renderer>().material.color;
            Assert.Equal((1f, 0.5f, 0.25f), (c.r, c.g, c.b));
            Assert.Equal(0.28f, c.a, 4);
            Assert.Equal(Vector3.zero, zeroLog.transform.localPosition);
            Assert.Equal(Vector3.zero, point.transform.localEulerAngles);
            Assert.Contains("数据驱动不支持对数分布，自动按线性分布处理", errors);
            Assert.Contains("ZeroLog数据无效，对数分布的情况下数据区间的最小值和最大值都不能为0", errors);
            Assert.Contains(errors, e => e.StartsWith("Point数据无效"));
        }

        [Fact]
        public void NewObjDriverSpawnsOnTrueOncePerLifeOrManyAndDestroysAfterDuration()
        {
            Player("MC-0009");
            var tpl = new GameObject("Balloon"); tpl.SetActive(false);
            // "One" keeps one spawned copy for 0.3 s. "Many" spawns a copy on every true and, with
            // duration 0, keeps them.
            var one = Driver<CommonBoolDriveNewObj>("One", d => { d.oriObjPrefab = tpl; d.duration = 0.3f; });
            var many = Driver<CommonBoolDriveNewObj>("Many", d => { d.oriObjPrefab = tpl; d.suportMulti = true; d.duration = 0; });
            var catcher = Inactive<DataCatcher>("Catcher");
            catcher.frequent = 0;
            catcher.datumDriverUnits = new[] { Unit("go", one, many) };
            catcher.gameObject.SetActive(true);
            // Feeding true, false, true gives one a single child and many two children; false
            // spawns nothing.
            foreach (var v in new[] { "true", "false", "true" }) catcher.ParseDatum(JSON.Parse("{\"go\":" + v + "}"));
            Assert.Single(one.transform.Cast<Transform>());
            Assert.Equal(2, many.transform.Cast<Transform>().Count());
            Assert.True(many.transform.GetChild(0).gameObject.activeSelf);
            // After the 0.3 s duration, one's child is destroyed, so the next true spawns again in
            // one and a third copy in many.
            Assert.True(EngineLoop.RunUntil(() => one.transform.childCount == 0, 2));
            catcher.ParseDatum(JSON.Parse("{\"go\":true}"));
            Assert.Single(one.transform.Cast<Transform>());
            Assert.Equal(3, many.transform.childCount);
        }
    }
}
