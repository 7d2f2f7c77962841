/*
 * Tests for SpacePlayer's player that build its main scene under xUnit and drive it the way a
 * person or a scene author would: by clicks, typing, key presses, frame steps and direct calls.
 * SpacePlayerSceneTest supplies the shared fixture. Its constructor points the app's folders and
 * HOME at a fresh temporary folder and gives it one 320x180 display. BuildScene must run before
 * EnterBehindGate, which feeds a BaseSpace to the steps that follow the licence check. Dispose
 * restores the environment and fails the test if any exception was logged. SpacePlayerTests checks
 * display setup, viewer geometry, the saved custom list, source loading and switching, orders,
 * capture and the list and parameter windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GeneralBehaviour;
using SimpleJSON;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;

namespace SpacePlayer.Tests
{
    /// <summary>
    /// SpacePlayer's main scene as the example builds it (the player with its canvases and lights, the windows of 003 and 005,
    /// the viewer and VideoPlayer prefabs), with the app's folders and HOME in a temporary folder. The licence check refuses as the
    /// scene wakes; a test that works behind it hands a BaseSpace to what runs after the check (EnterBehindGate).
    /// </summary>
    public abstract class SpacePlayerSceneTest : SceneTest
    {
        /// <summary>
        /// The variables the app reads for its folders. Each one is paired by index with an entry
        /// of dirs in the constructor, so both arrays must keep the same order.
        /// </summary>
        static readonly string[] envNames = { "UNITY_STREAMING_ASSETS_PATH", "UNITY_PERSISTENT_DATA_PATH", "HOME", "XDG_CONFIG_HOME" };
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the values from before
        /// the test. Dispose writes them back by index.
        /// </summary>
        readonly string[] envSaved = envNames.Select(Environment.GetEnvironmentVariable).ToArray();
        /// <summary>
        /// The display list from before the test, which Dispose restores after tests that replace
        /// it.
        /// </summary>
        readonly Display[] displaysSaved = Display.displays;
        /// <summary>
        /// One folder per test instance, named with a GUID in "N" format (32 hex digits without
        /// hyphens), so parallel or repeated runs never share files. Dispose deletes it
        /// recursively.
        /// </summary>
        protected readonly string tmp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sp-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// The text of every message logged while the fixture is hooked, whatever its type.
        /// </summary>
        protected readonly List<string> logs = new List<string>();
        /// <summary>
        /// Messages of type Exception only. Dispose asserts this list is empty, so an exception
        /// logged inside the engine fails a test even when all of its own assertions passed.
        /// </summary>
        readonly List<string> exceptions = new List<string>();

        /// <summary>
        /// These stay null until BuildScene copies them from the built scene.
        /// </summary>
        protected SpacePlayerManager manager;
        protected UIManager uiManager;
        protected ListWin listWin;
        protected ParaWin paraWin;
        protected Transform rootPanel;

        /// <summary>
        /// These match the folders the constructor creates for UNITY_STREAMING_ASSETS_PATH and
        /// UNITY_PERSISTENT_DATA_PATH. Desktop lies under the folder given as HOME.
        /// </summary>
        protected string Streaming => Path.Combine(tmp, "Streaming");
        protected string Persistent => Path.Combine(tmp, "Persistent");
        protected string Desktop => Path.Combine(tmp, "Home", "Desktop");

        protected SpacePlayerSceneTest()
        {
            // Index-paired with envNames: Streaming, Persistent, Home, and Home/.config for
            // XDG_CONFIG_HOME. CreateDirectory also makes missing parents and returns the absolute
            // path through FullName.
            string[] dirs = { "Streaming", "Persistent", "Home", "Home/.config" };
            for (int i = 0; i < envNames.Length; i++)
                Environment.SetEnvironmentVariable(envNames[i], Directory.CreateDirectory(Path.Combine(tmp, dirs[i])).FullName);
            // Made up front so that capture tests can list it for the saved PNG.
            Directory.CreateDirectory(Desktop);
            // A single 320x180 display, the same size as the test space's pixels. Tests that need
            // more displays replace this list.
            Display.displays = new[] { new Display(320, 180) };
            // Hooked before any scene is built, so messages logged while the scene wakes are
            // recorded too.
            Application.logMessageReceived += OnLog;
        }

        void OnLog(string text, string stack, LogType type)
        {
            logs.Add(text);
            if (type == LogType.Exception) exceptions.Add(text);
        }

        /// <summary>
        /// Teardown order matters. Unhooking first keeps teardown messages out of the lists, and
        /// scenes are unloaded before the folders they may use are deleted. The exception assertion
        /// comes last, so a failure there still leaves the environment restored.
        /// </summary>
        public override void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            base.Dispose();
            while (SceneManager.sceneCount > 1) SceneManager.UnloadSceneAsync(SceneManager.GetSceneAt(1));
            SceneManager.SetActiveScene(SceneManager.GetSceneAt(0));
            for (int i = 0; i < envNames.Length; i++) Environment.SetEnvironmentVariable(envNames[i], envSaved[i]);
            Display.displays = displaysSaved;
            Directory.Delete(tmp, true);
            Assert.Empty(exceptions);
        }

        /// <summary>The main scene as the start builds it (example/MainScene.cs), with local links; the licence check runs as it wakes.</summary>
        protected void BuildScene()
        {
            // Copies the five handles the tests drive out of the built scene.
            var scene = MainScene.Build();
            (manager, uiManager, listWin, paraWin, rootPanel) = (scene.manager, scene.uiManager, scene.listWin, scene.paraWin, scene.rootPanel);
            // The window's links point at the loopback address, so nothing here reaches an outside
            // server.
            paraWin.helpUrl = "http://127.0.0.1/help";
            paraWin.webSiteUrl = "http://127.0.0.1/";
            paraWin.updateUrl = "http://127.0.0.1/update";
        }

        /// <summary>What runs after a passed licence check (InitializePlayerConfig and the rest of Awake, in the player), with this space.</summary>
        protected void EnterBehindGate(BaseSpace space)
        {
            // The space is set before the calls below, so they all run with it. The custom list is
            // read before InitializeSpaceObjsList; the custom list test expects the licence's
            // spaces first and then the list's, in that order.
            Set(manager, "space", space);
            Call(manager, "InitializePlayer");
            // persistentDataPath resolves to the Persistent folder through the variable set in the
            // constructor. A test writes Custom.json there before calling this to get a custom
            // list.
            string customUrl = Path.Combine(Application.persistentDataPath, "Custom.json");
            Set(manager, "customUrl", customUrl);
            // Without the file, customExist stays as the scene left it and no custom list is read.
            if (File.Exists(customUrl))
            {
                Set(manager, "customExist", true);
                Call(manager, "InitializeCustomList");
            }
            Call(manager, "InitializeSpaceObjsList");
            manager.InitializeAssistantCamera();
        }

        /// <summary>A space whose pivot stands 1 m up, turned 90° about y; the eye is at the pivot. Screens, in pivot space, 2 m ahead:
        /// smooth: one curved screen of three upright edges; split: two flat screens (edges 0-1 and 2-3), the second angled; non-rect:
        /// two parts with their output UVs.</summary>
        protected static BaseSpace Space(SPScreenType type)
        {
            // One upright screen edge at (x, z) in pivot space, running from y = 1 down to y = -1,
            // so every screen is 2 m tall and centred on the pivot height.
            EdgeVector3 E(float x, float z) => new EdgeVector3 { point1 = new Vector3(x, 1, z), point2 = new Vector3(x, -1, z) };
            // The pivot and the eye share one pose: 1 m up, turned 90° about y. This is why every
            // world point in the tests is the pivot point turned and lifted.
            var space = new BaseSpace
            {
                machineCode = "TEST-0000", orgName = "Org", playerName = "Hall", screenType = type,
                position = new Vector3(0, 1, 0), localEulur = new Vector3(0, 90, 0), size = new Vector3(4, 2, 6),
                cameraPosition = new Vector3(0, 1, 0), cameraLocalEulur = new Vector3(0, 90, 0), camFOV = 50,
                pixelWidth = 320, pixelsHeight = 180,
                spaceObjs = new List<SpaceObj> { new SpaceObj { ID = "S1", name = "Hall frame", url = "hall.spo" } },
            };
            switch (type)
            {
                case SPScreenType.MultiSmoothScreen:
                    // The middle edge sits at z = 2.5 and the ends at z = 2, so the curve bows
                    // away from the eye. Both halves are sqrt(1 + 0.25) ≈ 1.118 m long.
                    space.screenlocalEdgesList = new[] { E(-1, 2), E(0, 2.5f), E(1, 2) };
                    break;
                case SPScreenType.MultiSplitScreen:
                    // Edges 0 and 1 form a flat 1 m screen at z = 2. Edges 2 and 3 run from (0, 2)
                    // to (1.5, 1), which angles the second screen toward the eye. The two camRects
                    // are the left and right halves of the output.
                    space.screenlocalEdgesList = new[] { E(-1, 2), E(0, 2), E(0, 2), E(1.5f, 1) };
                    space.camRects = new[] { new Rect(0, 0, 0.5f, 1), new Rect(0.5f, 0, 0.5f, 1) };
                    break;
                default:
                    // For this type the assertions read the fields differently. A camRect gives a
                    // part camera's local position as (x, 0, y) and its Euler angles as (width,
                    // height, 0), and an edge's z turns its part (30° for the second part).
                    space.screenlocalEdgesList = new[] { E(-1, 0), E(0, 0), E(0, 30), E(1, 30) };
                    space.camRects = new[] { new Rect(-0.5f, 0, 0, -20), new Rect(0.5f, 0, 0, 20) };
                    // Going by the UVs the non-rect test expects, each Vector4 gives an edge's top
                    // UV in x and y and its bottom UV in z and w. So the first part spans u = 0 to
                    // 0.5 and the second spans u = 0.5 to 1.
                    space.screenMeshEdgeUV = new[] { new Vector4(0, 1, 0, 0), new Vector4(0.5f, 1, 0.5f, 0), new Vector4(0.5f, 1, 0.5f, 0), new Vector4(1, 1, 1, 0) };
                    break;
            }
            return space;
        }

        // ---- input as a person gives it ----
        protected static void Click(Button button) =>
            ExecuteEvents.Execute(button.gameObject, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }, ExecuteEvents.pointerClickHandler);

        /// <summary>Selects the field, types the text, then selects nothing (the field ends its edit).</summary>
        protected static void Type(InputField field, string text)
        {
            // The text is set in a single assignment, so only the final value is seen, never one
            // keystroke at a time. Deselecting afterwards ends the edit.
            EventSystem.current.SetSelectedGameObject(field.gameObject);
            field.text = text;
            EventSystem.current.SetSelectedGameObject(null);
        }

        /// <summary>
        /// The key is held for one frame and released for the next, so code polling for a key going
        /// down or coming up sees each exactly once.
        /// </summary>
        protected static void Press(KeyCode key)
        {
            Input.SetKey(key, true);
            EngineLoop.Step();
            Input.SetKey(key, false);
            EngineLoop.Step();
        }

        /// <summary>
        /// A window counts as open when its CanvasGroup takes input, not when it is merely active
        /// or visible.
        /// </summary>
        protected static bool Open(StaticWindow win) => win.GetComponent<CanvasGroup>().interactable;

        /// <summary>
        /// Creates any missing parent folders and overwrites an existing file. It returns the path
        /// so a call can be used inline.
        /// </summary>
        protected string WriteFile(string path, string text = "bundle")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        // ---- members the code after the licence check reaches ----
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// A property of that name wins. Otherwise FieldOf looks for a field up through the base
        /// types, and throws if there is none.
        /// </summary>
        protected static void Set(object o, string name, object value)
        {
            var p = o.GetType().GetProperty(name, Any);
            if (p != null) p.SetValue(o, value); else FieldOf(o, name).SetValue(o, value);
        }
        /// <summary>
        /// When the property is absent or returns null, the value comes from a field of the same
        /// name instead. The result is then cast, so asking for the wrong type throws an
        /// InvalidCastException.
        /// </summary>
        protected static T Get<T>(object o, string name) => (T)(o.GetType().GetProperty(name, Any)?.GetValue(o) ?? FieldOf(o, name).GetValue(o));
        /// <summary>
        /// GetMethod matches by name only, so an overloaded name throws AmbiguousMatchException.
        /// args must match the parameter types exactly, and an exception inside the method arrives
        /// wrapped in a TargetInvocationException.
        /// </summary>
        protected static object Call(object o, string name, params object[] args) => o.GetType().GetMethod(name, Any).Invoke(o, args);
        static FieldInfo FieldOf(object o, string name)
        {
            // Each type is asked for its own declared fields in turn, because a lookup on the
            // derived type alone does not return private fields declared in a base class.
            for (var t = o.GetType(); t != null; t = t.BaseType)
                if (t.GetField(name, Any | BindingFlags.DeclaredOnly) is FieldInfo f) return f;
            throw new MissingFieldException(o.GetType().Name, name);
        }
    }

    /// <summary>SpacePlayerManager's jobs behind the licence check, its viewers and the source root, as a scene author runs them.</summary>
    public class SpacePlayerTests : SpacePlayerSceneTest
    {
        /// <summary>
        /// Passes when the two points are less than eps apart, 1 mm by default, and names both in
        /// the failure message.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual, float eps = 1e-3f) =>
            Assert.True((expected - actual).magnitude < eps, $"expected {expected}, got {actual}");
        /// <summary>
        /// Compares only x and y. This lets a viewport point's z, its depth from the camera, differ
        /// freely.
        /// </summary>
        static void NearXY(Vector2 expected, Vector3 actual, float eps = 1e-3f) =>
            Assert.True((expected - new Vector2(actual.x, actual.y)).magnitude < eps, $"expected {expected}, got {actual}");

        [Fact]
        public void DisplayInfoComesFromCustomConfigAndSetsTheCanvasesAndCameras()
        {
            // Three displays give indices 0 to 2, so a configured index of 5 is out of range.
            Display.displays = new[] { new Display(320, 180), new Display(320, 180), new Display(320, 180) };
            File.WriteAllText(Path.Combine(Streaming, "CustomConfig.json"), "{\"AssistantDisplay\":1,\"RenderingDisplayLeft\":5,\"RenderingDisplayRight\":2}");
            BuildScene();
            Assert.Equal(1, manager.assistantDisplay);
            // The configured 5 is clamped to the last index, 2.
            Assert.Equal(2, manager.renderingDisplayLeft); // clamped to the last display
            Assert.Equal(2, manager.renderingDisplayRight);
            Assert.Equal(2, manager.transform.Find("ExtendCanvas").GetComponent<Canvas>().targetDisplay);

            // Assistant display 1 differs from rendering display 2, so the eye camera has a screen
            // of its own and is expected to be enabled.
            EnterBehindGate(Space(SPScreenType.MultiSplitScreen));
            Assert.Equal(1, manager.InteractiveCam.targetDisplay);
            Assert.True(manager.InteractiveCam.enabled); // the assistant display is not the rendering one
            Assert.Equal(1, manager.transform.Find("ControlCanvas").GetComponent<Canvas>().targetDisplay);
            Assert.All(manager.SpaceViewer.GetComponentsInChildren<Camera>(), c => Assert.Equal(2, c.targetDisplay));
            // One frame runs Start, which is expected to activate all three displays.
            EngineLoop.Step();
            Assert.All(Display.displays, d => Assert.True(d.active)); // Start activates every display
        }

        [Theory]
        [InlineData(SPScreenType.MultiSmoothScreen, typeof(MultiSmoothScreenViewer))]
        [InlineData(SPScreenType.MultiSplitScreen, typeof(MultiSplitScreenViewer))]
        [InlineData(SPScreenType.MultiNonRectPartsScreen, typeof(NonRectPartsInOneScreenViewer))]
        public void InitializePlayerPosesTheSpaceAndMakesTheViewerOfItsScreenType(SPScreenType type, Type viewerType)
        {
            BuildScene();
            var space = Space(type);
            EnterBehindGate(space);
            // Like every later scene lookup, this finds the pivot by name through GameObject.Find.
            var pivot = GameObject.Find("SpacePivotRoot").transform;
            Near(new Vector3(0, 1, 0), pivot.position);
            Near(new Vector3(0, 90, 0), pivot.eulerAngles);
            // pivot space (x, y, z) is world (z, y + 1, -x)
            Assert.Equal(space.screenlocalEdgesList.Length, space.screenEdgesInWorld.Count);
            // A point (x, y, z) in pivot space, turned 90° about y, becomes (z, y, -x); lifting it
            // by the pivot's 1 m gives (z, y + 1, -x). For example, the top of E(-1, 2), (-1, 1,
            // 2), lands at (2, 2, 1) in the world.
            for (int i = 0; i < space.screenlocalEdgesList.Length; i++)
            {
                Vector3 p1 = space.screenlocalEdgesList[i].point1, p2 = space.screenlocalEdgesList[i].point2;
                Near(new Vector3(p1.z, p1.y + 1, -p1.x), space.screenEdgesInWorld[i].point1);
                Near(new Vector3(p2.z, p2.y + 1, -p2.x), space.screenEdgesInWorld[i].point2);
            }
            Assert.IsType(viewerType, manager.SpaceViewer);
            Assert.Same(manager.transform, manager.SpaceViewer.transform.parent);
            Assert.NotNull(manager.SpaceViewer.GetComponent<Head>());
            // With no Custom.json there is no custom list, so the only request parameter is the
            // licence's machine code.
            var param = Assert.Single(Get<RequestParamKeyValue[]>(manager, "webRequestBaseParams"));
            Assert.Equal(("machineCode", "TEST-0000"), (param.key, param.value));
            // Only the licence's one space, since no custom list adds more.
            Assert.Equal(new[] { "Hall frame" }, manager.SpaceObjsList.Select(o => o.name));
            // the eye: the interactive camera at the space's camera pose
            Near(new Vector3(0, 1, 0), manager.InteractiveCam.transform.position);
            Assert.Equal(50, manager.InteractiveCam.fieldOfView);
        }

        [Fact]
        public void SmoothViewerProjectsTheCurvedScreenOffAxisAndUnrollsItOntoTheOutputGrid()
        {
            BuildScene();
            EnterBehindGate(Space(SPScreenType.MultiSmoothScreen));
            // Two frames give the viewer's own start-up time to place its camera and build its
            // grid.
            EngineLoop.Run(2);
            var viewer = (MultiSmoothScreenViewer)manager.SpaceViewer;
            var cam = viewer.GetComponent<Camera>();
            Near(new Vector3(0, 1, 0), viewer.transform.position);
            // The pivot's forward (0, 0, 1), turned 90° about y, becomes world +x. Screens at
            // pivot z = 2 therefore stand at world x = 2.
            Near(Vector3.right, viewer.transform.forward); // facing the screen (world x = 2)
            Assert.Equal(new Vector2(320, 180), new Vector2(cam.targetTexture.width, cam.targetTexture.height));
            // the ends of the screen fill the render camera's view; the farther middle edge is shorter
            var edges = manager.space.screenEdgesInWorld;
            // The frustum is off-axis and fitted to the screen's two ends, which are 2 m away. The
            // middle edge's top is 2.5 m away, so it projects to 1 × 2 / 2.5 = 0.8 on a plane
            // spanning -1 to 1. Its viewport y is then (0.8 + 1) / 2 = 0.9 at x = 0.5, as checked
            // below.
            NearXY(new Vector2(0, 1), cam.WorldToViewportPoint(edges[0].point1));
            NearXY(new Vector2(0, 0), cam.WorldToViewportPoint(edges[0].point2));
            NearXY(new Vector2(1, 1), cam.WorldToViewportPoint(edges[2].point1));
            NearXY(new Vector2(1, 0), cam.WorldToViewportPoint(edges[2].point2));
            NearXY(new Vector2(0.5f, 0.9f), cam.WorldToViewportPoint(edges[1].point1));
            // the output grid: the screen unrolled to the output camera's view 1 m ahead, UVs where each edge is in the render
            var grid = viewer.GetComponentInChildren<OutputScreenGrid>();
            // Layer 6 is the one the non-rect test's output camera culls to.
            Assert.Equal(6, grid.gameObject.layer);
            Assert.Same(cam.targetTexture, grid.GetComponent<MeshRenderer>().material.mainTexture);
            var mesh = grid.GetComponent<MeshFilter>().mesh;
            // Half the height and half the width of a 60° vertical view 1 m ahead at 320:180: y =
            // tan 30° ≈ 0.577 and x ≈ 1.026.
            float y = Mathf.Tan(30 * Mathf.Deg2Rad), x = y * 320 / 180;
            // Vertices come in top-bottom pairs from left to right, with each vertex's UV at the
            // same index.
            Vector3[] v = mesh.vertices;
            Vector2[] uv = mesh.uv;
            Assert.Equal(v.Length, uv.Length);
            // n pairs make n - 1 strips of two triangles, six indices each. For example, 20
            // vertices give 10 pairs, 9 strips and 54 indices.
            Assert.Equal((v.Length / 2 - 1) * 6, mesh.triangles.Length);
            Near(new Vector3(-x, y, 0), v[0]);
            Near(new Vector3(-x, -y, 0), v[1]);
            Near(new Vector3(x, y, 0), v[v.Length - 2]);
            Near(new Vector3(x, -y, 0), v[v.Length - 1]);
            // The grid's top-left takes the render's top-left UV and its bottom-right the render's
            // bottom-right, so the unrolled screen covers the whole texture.
            NearXY(new Vector2(0, 1), uv[0]);
            NearXY(new Vector2(1, 0), uv[uv.Length - 1]);
            // Some pair lies exactly on the middle edge, with the UV where that edge projects in
            // the render.
            Assert.Contains(uv, u => (u - new Vector2(0.5f, 0.9f)).magnitude < 1e-3f);
            // Each pair's x is at or right of the one before it (within 1e-5), so no strip folds
            // back.
            for (int i = 2; i < v.Length; i += 2) Assert.True(v[i].x >= v[i - 2].x - 1e-5f);
            // the two halves are equally long: even steps, no zero-width strip after an edge and none missing before the next
            float[] Steps(Mesh m) => Enumerable.Range(1, m.vertices.Length / 2 - 1).Select(i => m.vertices[i * 2].x - m.vertices[i * 2 - 2].x).ToArray();
            // Because both halves are equally long, even sampling puts every step at the same
            // width to four decimals, with no zero-width strip at the middle edge.
            Assert.All(Steps(mesh), d => Assert.Equal(Steps(mesh)[0], d, 4));
            // Built by hand as a sibling of the grid, 1 m ahead like it, to show that
            // OutputMultiScreensGrid spaces its steps the same way.
            var multi = new GameObject("OutputMultiScreensGrid", typeof(MeshFilter)); // the same unrolling for screens of several parts
            multi.transform.SetParent(grid.transform.parent, false);
            multi.transform.localPosition = new Vector3(0, 0, 1);
            // Passes the world edges, the render camera and a 0.02 step. The arguments must match
            // the method's parameters exactly for the reflective call to bind.
            Call(multi.AddComponent<OutputMultiScreensGrid>(), "InitializeScreenGrid", edges.ToArray(), cam, 0.02f);
            Assert.All(Steps(multi.GetComponent<MeshFilter>().mesh), d => Assert.Equal(Steps(mesh)[0], d, 4));
        }

        [Fact]
        public void SplitViewerGivesEachScreenACameraProjectingOntoItsRect()
        {
            BuildScene();
            EnterBehindGate(Space(SPScreenType.MultiSplitScreen));
            EngineLoop.Run(2);
            var viewer = (MultiSplitScreenViewer)manager.SpaceViewer;
            Near(new Vector3(0, 1, 0), viewer.transform.position);
            var edges = manager.space.screenEdgesInWorld;
            // Screen i is bounded by edges 2i and 2i + 1. Its camera's frustum corners are
            // expected to land on their tops and bottoms.
            for (int i = 0; i < 2; i++)
            {
                var cam = viewer.transform.Find("ScreenCam" + i).GetComponent<Camera>();
                Assert.Equal(manager.space.camRects[i], cam.rect);
                Near(viewer.transform.position, cam.transform.position);
                NearXY(new Vector2(0, 1), cam.WorldToViewportPoint(edges[i * 2].point1));
                NearXY(new Vector2(0, 0), cam.WorldToViewportPoint(edges[i * 2].point2));
                NearXY(new Vector2(1, 1), cam.WorldToViewportPoint(edges[i * 2 + 1].point1));
                NearXY(new Vector2(1, 0), cam.WorldToViewportPoint(edges[i * 2 + 1].point2));
            }
            // The angled screen runs along pivot direction (1.5, 0, -1), which is world (-1, 0,
            // -1.5). World (1.5, 0, -1) is perpendicular to it (-1.5 + 1.5 = 0) and points away
            // from the eye, so the camera faces it square.
            Near(new Vector3(1.5f, 0, -1).normalized, viewer.transform.Find("ScreenCam1").forward); // the angled screen's normal
        }

        [Fact]
        public void NonRectViewerPlacesPartCamerasAndBuildsEachPartsQuad()
        {
            BuildScene();
            var space = Space(SPScreenType.MultiNonRectPartsScreen);
            EnterBehindGate(space);
            var viewer = (NonRectPartsInOneScreenViewer)manager.SpaceViewer;
            var units = Get<SubScreenUnit[]>(viewer, "subScreenUnits");
            var camsRoot = viewer.transform.Find("CamsRoot");
            Near(new Vector3(0, 1, 0), camsRoot.position);
            Assert.Equal(2, units.Length);
            for (int i = 0; i < 2; i++)
            {
                var unit = units[i];
                Rect r = space.camRects[i];
                // The camRect fields are used as a pose, not as a viewport: rect 0 puts its camera
                // at (-0.5, 0, 0) turned -20° about y, and rect 1 at (0.5, 0, 0) turned 20°.
                Near(new Vector3(r.x, 0, r.y), unit.subScreenCam.transform.localPosition);
                Near(Quaternion.Euler(r.width, r.height, 0) * Vector3.forward, unit.subScreenCam.transform.localRotation * Vector3.forward);
                Assert.Equal(50, unit.subScreenCam.fieldOfView);
                // Each part renders at the space's full 320x180 into a texture of its own, which
                // is the one its camera draws into and its quad shows.
                Assert.Equal((320, 180), (unit.subRenderTexture.width, unit.subRenderTexture.height));
                Assert.Same(unit.subRenderTexture, unit.subScreenCam.targetTexture);
                Assert.NotNull(unit.subScreenCam.GetComponent<EPOOutline.Outliner>());
                Assert.Equal(6, unit.screenGridTran.gameObject.layer);
                Assert.Same(unit.subRenderTexture, unit.screenGridTran.GetComponent<MeshRenderer>().material.mainTexture);
            }
            var quad0 = units[0].screenGridTran.GetComponent<MeshFilter>().mesh;
            // Quad 0 joins edges 0 and 1 (x = -1 and 0) with heights ±1 and z dropped. Vertices go
            // top-left, bottom-left, bottom-right, top-right, forming the triangles 0-1-2 and
            // 2-3-0.
            Assert.Equal(new[] { new Vector3(-1, 1, 0), new Vector3(-1, -1, 0), new Vector3(0, -1, 0), new Vector3(0, 1, 0) }, quad0.vertices);
            Assert.Equal(new[] { new Vector2(0, 1), new Vector2(0, 0), new Vector2(0.5f, 0), new Vector2(0.5f, 1) }, quad0.uv);
            Assert.Equal(new[] { 0, 1, 2, 2, 3, 0 }, quad0.triangles);
            var quad1 = units[1].screenGridTran;
            // The second part's UVs come from the third and fourth Vector4s, so its quad shows the
            // right half of its texture.
            Assert.Equal(new[] { new Vector2(0.5f, 1), new Vector2(0.5f, 0), new Vector2(1, 0), new Vector2(1, 1) }, quad1.GetComponent<MeshFilter>().mesh.uv);
            Assert.Equal(30, quad1.localEulerAngles.z, 3); // a part turns by its first edge's z
            var output = viewer.transform.Find("OutScreenRoot/OutputCam").GetComponent<Camera>();
            Assert.True(output.orthographic);
            // The size is half the height it covers: 6 / 2 = 3.
            Assert.Equal(3, output.orthographicSize); // size.z / 2
            // Only layer 6 is drawn, which is where the part quads sit.
            Assert.Equal(1 << 6, output.cullingMask);
            Near(new Vector3(0, 1, -2), output.transform.position);
            // a URP reference camera without a post-process layer: every part's camera takes its settings
            var refCam = new GameObject("RefCam").AddComponent<Camera>();
            refCam.useOcclusionCulling = false;
            refCam.gameObject.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>().renderPostProcessing = true;
            Call(viewer, "SetRendererCameraParam", refCam);
            // The null-conditional read gives null when a camera lacks the URP data component. The
            // bool? cast makes that case fail the tuple comparison instead of throwing.
            Assert.All(units, u => Assert.Equal((false, (bool?)true), (u.subScreenCam.useOcclusionCulling, u.subScreenCam.GetComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>()?.renderPostProcessing)));
        }

        [Fact]
        public void CustomListLoadsFromCustomJsonAndSavesImportsAndRemovals()
        {
            string customPath = Path.Combine(Persistent, "Custom.json");
            // playMode 2 is read as PlayMode.Random, and the space is stored as not visible. The
            // source carries a full transform to check that it round-trips.
            File.WriteAllText(customPath, "{\"spaceObjs\":[{\"ID\":\"C1\",\"name\":\"Cave\",\"url\":\"cave.spo\",\"visible\":false}],"
                + "\"srcs\":[{\"name\":\"Intro\",\"url\":\"intro.sps\",\"fixedSpaceID\":\"C1\",\"mediaID\":\"M1\",\"active\":true,"
                + "\"localPosition\":{\"x\":1,\"y\":2,\"z\":3},\"localEulerAngles\":{\"x\":0,\"y\":45,\"z\":0},\"localScale\":{\"x\":2,\"y\":2,\"z\":2}}],\"playMode\":2}");
            BuildScene();
            EnterBehindGate(Space(SPScreenType.MultiSplitScreen));
            Assert.True(manager.customExist);
            Assert.Equal(PlayMode.Random, manager.customList.playMode);
            var intro = Assert.Single(manager.customList.srcs);
            Assert.Equal(("Intro", "intro.sps", "C1", "M1", true), (intro.name, intro.url, intro.fixedSpaceID, intro.mediaID, intro.active));
            Near(new Vector3(1, 2, 3), intro.localPosition);
            Near(new Vector3(2, 2, 2), intro.localScale);
            // Spaces are listed in a fixed order: first those from the licence, then those from
            // the custom list.
            Assert.Equal(new[] { "Hall frame", "Cave" }, manager.SpaceObjsList.Select(o => o.name)); // the licence's spaces, then the list's

            // A space is imported by absolute path and a source by relative path. Each import is
            // written to Custom.json straight away, which the re-read below checks.
            manager.ImportSpaceObjToCustomList(Path.Combine(tmp, "frames", "dome.spo"));
            manager.ImportSourceToCustomList("clips/show.mp4");
            var saved = JSONNode.Parse(File.ReadAllText(customPath));
            var dome = saved["spaceObjs"][1];
            // The new space's ID starts with a fixed prefix, and its name is the file name without
            // extension. A new source gets an empty fixed space, is active, and has unit scale.
            Assert.StartsWith("CSO", dome["ID"].Value);
            Assert.Equal(("dome", Path.Combine(tmp, "frames", "dome.spo"), false), (dome["name"].Value, dome["url"].Value, dome["visible"].AsBool));
            var show = saved["srcs"][1];
            Assert.Equal(("show", "clips/show.mp4", "", true, 1f), (show["name"].Value, show["url"].Value, show["fixedSpaceID"].Value, show["active"].AsBool, show["localScale"]["x"].AsFloat));
            // The play mode read at load is written back unchanged.
            Assert.Equal(2, saved["playMode"].AsInt);

            bool done = false;
            string failed = null;
            // Success is checked without stepping a frame, so both the callback and the file write
            // happen before RemoveSrc returns.
            manager.RemoveSrc(intro, () => done = true, e => failed = e);
            Assert.True(done);
            saved = JSONNode.Parse(File.ReadAllText(customPath));
            Assert.Equal((1, "show"), (saved["srcs"].Count, saved["srcs"][0]["name"].Value));
            // The same source is no longer in the list, so a second removal takes the failure
            // callback with its error text.
            manager.RemoveSrc(intro, () => { }, e => failed = e);
            Assert.Equal("移除失败", failed);
        }

        [Fact]
        public void LoadSourcePlacesAPrefabBundleThenSwitchesToASceneBundleWithFades()
        {
            BuildScene();
            EnterBehindGate(Space(SPScreenType.MultiSmoothScreen));
            EngineLoop.Step();
            string failed = null;
            // A relative url resolves against the Persistent folder, and a missing file fails at
            // once with that full path plus a fixed suffix.
            manager.LoadSource(new SpaceSrc { url = "none.sps" }, null, e => failed = e);
            Assert.Equal(Path.Combine(Persistent, "none.sps") + "不存在", failed);

            // The file's extension picks the kind of load: .sps is placed as a prefab and .spss is
            // loaded as a scene.
            WriteFile(Path.Combine(Persistent, "show.sps"));
            WriteFile(Path.Combine(Persistent, "tour.spss"));
            var show = new SpaceSrc { name = "Show", url = "show.sps", mediaID = "M-SHOW", localPosition = new Vector3(0, 0.5f, 2), localEulerAngles = new Vector3(0, 30, 0), localScale = Vector3.one * 2 };
            var progress = new List<float>();
            show.progressAction = progress.Add;
            int done = 0;
            manager.LoadSource(show, () => done++);
            // RunUntil steps frames until the condition holds or the limit passes, and returns
            // whether the condition held.
            Assert.True(EngineLoop.RunUntil(() => done == 1, 5));
            var root = show.srcGO;
            Assert.Equal(("SpaceSourceObj", "SpacePivotRoot"), (root.name, root.transform.parent.name));
            Near(show.localPosition, root.transform.localPosition);
            Near(show.localEulerAngles, root.transform.localEulerAngles);
            Near(show.localScale, root.transform.localScale);
            var sso = root.GetComponent<SpaceSourceObj>();
            Assert.Equal("M-SHOW", sso.mediaID);
            // The field name is spelled as declared on SpaceSourceObj.
            Assert.Same(show, Get<SpaceSrc>(sso, "sourse"));
            Assert.NotNull(Get<Action>(sso, "switchNextAction"));
            Assert.False(Get<bool>(sso, "isSceneSrc"));
            // fade in to the 3D output: background off, output grid on, the black panel fades away; preset lights on
            var fading = manager.transform.Find("ExtendCanvas/FadingPanel").gameObject;
            Assert.False(rootPanel.Find("BG").gameObject.activeSelf);
            Assert.True(manager.SpaceViewer.GetComponentInChildren<OutputScreenGrid>(true).gameObject.activeSelf);
            Assert.True(fading.activeSelf);
            Assert.True(manager.transform.Find("PresetLights").gameObject.activeSelf);
            // The panel is expected to switch itself off once its alpha reaches 0.
            Assert.True(EngineLoop.RunUntil(() => !fading.activeSelf, 2));
            Assert.Equal(0, fading.GetComponent<Image>().color.a, 3);
            // Progress is reported more than twice while the source plays, rises, and stays at or
            // below 1.
            Assert.True(progress.Count > 2 && progress.Last() > progress.First() && progress.Last() <= 1);

            // to the scene bundle: the prefab fades out and goes, the scene loads additively and becomes active
            var tour = new SpaceSrc { name = "Tour", url = "tour.spss", localPosition = new Vector3(0, 0, 1), localScale = Vector3.one };
            manager.LoadSource(tour, () => done++);
            // The switch counts as under way once the scene bundle has been added beside the main
            // scene.
            Assert.True(EngineLoop.RunUntil(() => SceneManager.sceneCount == 2, 5));
            // Progress is reported as -1 when the playing source is replaced.
            Assert.Equal(-1, progress.Last());
            Assert.Null(show.srcGO);
            Assert.Equal("tour", SceneManager.GetActiveScene().name);
            Assert.False(manager.transform.Find("PresetLights").gameObject.activeSelf); // the scene brings its own light
            // The test creates the root by hand once the scene is active. The manager is expected
            // to find it by name, and done waits for that.
            var content = new GameObject("SpaceSrcSample").AddComponent<SpaceSourceObj>(); // the scene's root, as the bundle's scene holds it
            content.mediaID = "M-TOUR";
            Assert.True(EngineLoop.RunUntil(() => done == 2, 2));
            // Unity overloads == to compare true once an object is destroyed, while the C#
            // reference stays non-null. This is why destruction is checked with == null and not
            // with Assert.Null.
            Assert.True(root == null);
            Assert.Same(content.gameObject, tour.srcGO);
            // Tour had no media id of its own, so it takes the id the scene's root carries.
            Assert.Equal("M-TOUR", tour.mediaID); // the source takes the root's media id when it has none
            Assert.True(Get<bool>(content, "isSceneSrc"));
            Near(new Vector3(0, 0, 1), content.transform.localPosition);

            // back to a prefab: the scene is unloaded with its objects, the preset lights return
            manager.LoadSource(show, () => done++);
            // Switching back unloads the scene, and the root created in it goes with it.
            Assert.True(EngineLoop.RunUntil(() => done == 3, 5));
            Assert.Equal(1, SceneManager.sceneCount);
            Assert.True(content == null);
            Assert.True(manager.transform.Find("PresetLights").gameObject.activeSelf);
        }

        [Fact]
        public void LoadSourcePlaysAVideoOnTheVideoPanelThenFadesItOutForTheNextSource()
        {
            BuildScene();
            EnterBehindGate(Space(SPScreenType.MultiSplitScreen));
            EngineLoop.Step();
            // An absolute path outside Persistent, with a .mp4 extension, is played as video
            // rather than loaded as a bundle.
            string clipPath = WriteFile(Path.Combine(tmp, "media", "clip.mp4"));
            WriteFile(Path.Combine(Persistent, "show.sps"));
            var clip = new SpaceSrc { name = "Clip", url = clipPath };
            var progress = new List<float>();
            clip.progressAction = progress.Add;
            manager.LoadSource(clip);
            EngineLoop.Run(3);
            var player = manager.SpaceViewer.GetComponentInChildren<VideoPlayer>();
            var panel = manager.transform.Find("ExtendCanvas/VideoPanel").gameObject;
            Assert.Equal(clipPath, player.url);
            Assert.True(player.isPlaying);
            Assert.True(panel.activeSelf);
            Assert.Same(player.targetTexture, panel.GetComponent<RawImage>().texture);
            Assert.Equal((320, 180), (player.targetTexture.width, player.targetTexture.height));
            Assert.False(rootPanel.Find("BG").gameObject.activeSelf);
            // Until the clip's length is known, 60 s is assumed. Three frames into the clip,
            // progress is therefore just above 0 and well below 5%.
            Assert.InRange(progress.Last(), 0.0001f, 0.05f); // over the 60 s a video is given until its length is known

            // an MP4 whose movie header gives 90 s: its length is known once the player is prepared
            var mp4 = new byte[116]; // a moov box holding a version-0 mvhd: timescale 1000, duration 90 000
            // The MP4 layout: a 116-byte moov box whose type sits at offset 4, holding a 108-byte
            // mvhd box whose type sits at offset 12. Both sizes are big-endian, so only their low
            // bytes (offsets 3 and 11) are non-zero.
            System.Text.Encoding.ASCII.GetBytes("moov").CopyTo(mp4, 4);
            System.Text.Encoding.ASCII.GetBytes("mvhd").CopyTo(mp4, 12);
            (mp4[3], mp4[11]) = (116, 108);
            // In a version-0 mvhd, version and flags fill offsets 16-19 and the creation and
            // modification times fill 20-27. The timescale therefore sits at 28 and the duration
            // at 32, and 90 000 / 1000 gives 90 s.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(mp4.AsSpan(28), 1000);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(mp4.AsSpan(32), 90000);
            File.WriteAllBytes(Path.Combine(tmp, "media", "long.mp4"), mp4);
            var longClip = new SpaceSrc { name = "Long", url = Path.Combine(tmp, "media", "long.mp4"), progressAction = progress.Add };
            bool shown = false;
            manager.LoadSource(longClip, () => shown = true);
            Assert.True(EngineLoop.RunUntil(() => shown, 5));
            // The length read from the header replaces the assumed 60 s.
            Assert.Equal(90, longClip.duration);

            bool done = false;
            var show = new SpaceSrc { name = "Show", url = "show.sps", localScale = Vector3.one };
            // Loading a bundle after a video fades the video out first: progress ends at -1, the
            // player stops and the panel hides.
            manager.LoadSource(show, () => done = true);
            Assert.True(EngineLoop.RunUntil(() => done, 5));
            Assert.Equal(-1, progress.Last());
            Assert.False(player.isPlaying);
            Assert.False(panel.activeSelf);
            Assert.NotNull(show.srcGO.GetComponent<SpaceSourceObj>());
        }

        [Fact]
        public void EachEndedSourceSwitchesToTheNextByThePlayMode()
        {
            BuildScene();
            EnterBehindGate(Space(SPScreenType.MultiSplitScreen));
            EngineLoop.Step();
            // Imported in order, so a, b and c sit at indices 0, 1 and 2 of the list.
            foreach (var n in new[] { "a", "b", "c" })
            {
                WriteFile(Path.Combine(Persistent, n + ".sps"));
                manager.ImportSourceToCustomList(n + ".sps");
            }
            // The licence's space S1 points at hall.spo, so it can load when c asks for it.
            WriteFile(Path.Combine(Persistent, "hall.spo"));
            var srcs = manager.customList.srcs;
            srcs[1].active = false;
            srcs[2].fixedSpaceID = "S1"; // c plays in the hall frame
            var played = new List<int>();
            var seen = new HashSet<GameObject>();
            // each source's root ends after 0.1 s and fades in 0.05 s, as its prefab would set them
            bool Pump(Func<bool> until, float seconds) => EngineLoop.RunUntil(() =>
            {
                // On each frame, any root not seen before gets a 0.1 s duration and a 0.05 s fade,
                // and its source index is added to played. The played list thus records the order
                // in which new roots appear.
                for (int i = 0; i < srcs.Count; i++)
                {
                    // Roots are tracked by object, so a source replaying on the same root is not
                    // counted again.
                    if (srcs[i].srcGO == null || !seen.Add(srcs[i].srcGO)) continue;
                    var sso = srcs[i].srcGO.GetComponent<SpaceSourceObj>();
                    sso.duration = 0.1f;
                    sso.fadeOutTime = 0.05f;
                    played.Add(i);
                }
                return until();
            }, seconds);

            // CurPlayingNum is set before loading so that the manager counts onward from a.
            manager.SetPlayMode(0); // LoopList: skips the inactive b, wraps round
            manager.CurPlayingNum = 0;
            manager.LoadSource(srcs[0]);
            // LoopList goes a, c (b is inactive), then back to a, while c's fixed space loads the
            // hall frame into the pivot.
            Assert.True(Pump(() => played.Count == 3 && manager.SpaceObjsList[0].spaceGO != null, 5)); // the hall frame loads beside c
            Assert.Equal(new[] { 0, 2, 0 }, played);
            Assert.Equal("SpaceFrame", GameObject.Find("SpacePivotRoot").GetComponentInChildren<SimpleSpaceObj>().name);

            // LoopOne replays a on the same root, so no new root appears over more than three 0.1
            // s durations. The Pump times out and returns false.
            manager.SetPlayMode(1); // LoopOne: the same root replays
            var a = srcs[0].srcGO;
            Assert.False(Pump(() => played.Count > 3, 0.35f));
            Assert.True(a != null);
            Assert.Equal(0, manager.CurPlayingNum);

            // ListOnce plays on to c, the last active source, and then stops with CurPlayingNum at
            // -1.
            manager.SetPlayMode(3); // ListOnce: to the end, then the last fades out
            Assert.True(Pump(() => manager.CurPlayingNum == -1, 5));
            Assert.Equal(new[] { 0, 2, 0, 2 }, played);
            // After the list ends, the last root fades out and is destroyed.
            Assert.True(EngineLoop.RunUntil(() => srcs[2].srcGO == null, 1));

            manager.SetPlayMode(2); // Random: only active sources
            manager.CurPlayingNum = 0;
            manager.LoadSource(srcs[0]);
            var picked = new HashSet<int>();
            // The condition never holds, so Pump runs the full 0.6 s, gathering every index the
            // random mode picks.
            Pump(() => { picked.Add(manager.CurPlayingNum); return false; }, 0.6f);
            // Every pick is 0 or 2. Inactive b is never played.
            Assert.Subset(new HashSet<int> { 0, 2 }, picked);
            Assert.DoesNotContain(1, played);
        }

        [Fact]
        public void CreateSpaceObjLoadsTheSpaceBundleIntoThePivotAndDestroySpaceObjRemovesIt()
        {
            BuildScene();
            EnterBehindGate(Space(SPScreenType.MultiSplitScreen));
            EngineLoop.Step();
            var hall = manager.SpaceObjsList[0];
            string failed = null;
            int done = 0;
            // A space without a URL fails at once, before any load starts.
            manager.CreateSpaceObj(new SpaceObj { name = "Nowhere" }, () => done++, e => failed = e);
            Assert.Equal("背景空间URL为空", failed);
            // A URL whose file is absent fails later, as the load runs, with the full path plus a
            // fixed suffix.
            manager.CreateSpaceObj(hall, () => done++, e => failed = e);
            Assert.True(EngineLoop.RunUntil(() => failed.EndsWith("加载失败"), 5));
            Assert.Equal(Path.Combine(Persistent, "hall.spo") + "加载失败", failed);

            WriteFile(Path.Combine(Persistent, "hall.spo"));
            manager.CreateSpaceObj(hall, () => done++, e => failed = e);
            Assert.True(EngineLoop.RunUntil(() => done == 1, 5));
            // Two more frames check that done is not called a second time.
            EngineLoop.Run(2);
            Assert.Equal(1, done); // once, when loaded
            var frame = hall.spaceGO;
            Assert.Equal(("SpaceFrame", "SpacePivotRoot"), (frame.name, frame.transform.parent.name));
            Near(Vector3.zero, frame.transform.localPosition);
            Assert.NotNull(frame.GetComponent<SimpleSpaceObj>());
            Assert.True(hall.visible && manager.loadedSpaceObj);
            // While a space is up, a new request completes at once and loads nothing.
            manager.CreateSpaceObj(new SpaceObj { url = "other.spo" }, () => done++); // a space is up: done at once, nothing loaded
            Assert.Equal(2, done);

            manager.DestroySpaceObj(hall);
            // Destroy takes effect at the end of the frame, so one step is needed before the frame
            // compares equal to null.
            EngineLoop.Step();
            Assert.True(frame == null);
            Assert.Null(hall.spaceGO);
            Assert.False(hall.visible);
        }

        [Fact]
        public void OrdersOfTheCurrentSourceRunByPageKeysAndByCallOrder()
        {
            BuildScene();
            EnterBehindGate(Space(SPScreenType.MultiSplitScreen));
            EngineLoop.Step();
            WriteFile(Path.Combine(Persistent, "tour.spss"));
            var tour = new SpaceSrc { name = "Tour", url = "tour.spss", mediaID = "M-TOUR", localScale = Vector3.one };
            int done = 0;
            manager.LoadSource(tour, () => done++);
            Assert.True(EngineLoop.RunUntil(() => SceneManager.sceneCount == 2, 5));
            // the scene's content: its root with two orderable behaviours (open the door; light the lamp and close the door)
            var root = new GameObject("SpaceSrcSample");
            var sso = root.AddComponent<SpaceSourceObj>();
            Transform Part(string name) { var t = new GameObject(name).transform; t.SetParent(root.transform); t.gameObject.SetActive(false); return t; }
            Transform door = Part("Door"), lamp = Part("Lamp");
            SpaceSrcBehaviour Behaviour(string name, Transform[] show, Transform[] hide)
            {
                var b = new GameObject(name).AddComponent<SpaceSrcBehaviour>();
                b.transform.SetParent(root.transform);
                b.willShowTransforms = show;
                b.willHideTransforms = hide;
                return b;
            }
            // Order 0 shows the door. Order 1 shows the lamp and hides the door.
            sso.orderableBehaviors = new[] { Behaviour("OpenDoor", new[] { door }, null), Behaviour("LightLamp", new[] { lamp }, new[] { door }) };
            Assert.True(EngineLoop.RunUntil(() => done == 1, 2));
            Assert.Equal("M-TOUR", sso.mediaID); // the source's media id names its root

            // Each PageDown runs the next order and PageUp runs the one before, so the sequence is
            // order 0, then 1, then 0 again.
            Press(KeyCode.PageDown);
            Assert.True(door.gameObject.activeSelf && !lamp.gameObject.activeSelf);
            Press(KeyCode.PageDown);
            Assert.True(lamp.gameObject.activeSelf && !door.gameObject.activeSelf);
            Press(KeyCode.PageUp);
            Assert.True(door.gameObject.activeSelf);

            lamp.gameObject.SetActive(false);
            bool orderDone = false;
            // The order's show and hide take effect at once, while the done callback waits out the
            // behaviour's time.
            manager.CallOrder("M-TOUR", 1, () => orderDone = true);
            Assert.True(lamp.gameObject.activeSelf && !door.gameObject.activeSelf);
            Assert.True(EngineLoop.RunUntil(() => orderDone, 2)); // after the behaviour's time

            door.gameObject.SetActive(true);
            // An order is refused when its media id differs from the playing source's, and a tip
            // explains why.
            manager.CallOrder("M-OTHER", 0);
            Assert.Equal("当前播放资源的ID与指令所要控制的ID不一致，不执行该命令", TipsWinManager.Instance.tipsText.text);
            // -2 lies outside the behaviour list, so nothing changes.
            sso.ExecuteOrder(-2, null); // out of range (a remote idle order): ignored
            Assert.True(lamp.gameObject.activeSelf && door.gameObject.activeSelf);
        }

        [Fact]
        public void SwitchInteractiveCameraTogglesTheEyeCameraOnlyWithoutASecondDisplay()
        {
            BuildScene();
            EnterBehindGate(Space(SPScreenType.MultiSplitScreen));
            EngineLoop.Step();
            var cam = manager.InteractiveCam;
            // With one display, the assistant and the output share it, so the eye camera starts
            // off.
            Assert.False(cam.enabled); // assistant and output on the one display
            Click(paraWin.switchInterCamBtn);
            Assert.True(cam.enabled);
            Assert.Equal("没有副屏，切换回输出屏幕模式", TipsWinManager.Instance.tipsText.text);
            Assert.Equal("点击切到输出画面", paraWin.switchInterCamBtn.GetComponentInChildren<Text>().text); // the eye camera shows now
            Press(KeyCode.F11);
            Assert.False(cam.enabled);

            // With a second display, F11 leaves the camera as it was.
            Display.displays = new[] { new Display(320, 180), new Display(320, 180) }; // a second display shows the eye camera
            Press(KeyCode.F11);
            Assert.False(cam.enabled);
        }

        static (int w, int h) PngSize(string path)
        {
            // The first four bytes must be the PNG signature. After the 8-byte signature come the
            // IHDR chunk's length and type, so the width is the big-endian int at offset 16 and
            // the height the one at 20.
            byte[] b = File.ReadAllBytes(path);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, b.Take(4));
            return ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
        }

        [Fact]
        public void CaptureOfTheSmoothScreenShowsTheVirtualScreenAndSavesAPngToTheDesktop()
        {
            BuildScene();
            EnterBehindGate(Space(SPScreenType.MultiSmoothScreen));
            EngineLoop.Run(2);
            var canvasGroup = manager.transform.Find("ControlCanvas").GetComponent<CanvasGroup>();
            // The control canvas is hidden in the same call as the click, so the capture does not
            // show it.
            Click(paraWin.saveEffectImgBtn);
            Assert.Equal(0, canvasGroup.alpha); // the control UI is hidden while capturing
            Assert.True(EngineLoop.RunUntil(() => Directory.GetFiles(Desktop, "SpacePlayerScreenShot_*.png").Length == 1, 2));
            Assert.Equal((320, 180), PngSize(Directory.GetFiles(Desktop)[0]));
            Assert.Equal(1, canvasGroup.alpha);
            // The eye camera goes back to the state it had before the capture, which is off on a
            // single display.
            Assert.False(manager.InteractiveCam.enabled); // as it was
            // the virtual screen: the real screen's shape in the pivot, textured where each edge is in the render
            var screen = GameObject.Find("SpacePivotRoot").transform.Find("VirtualScreen");
            // Layer 7 is the only layer the effect camera draws.
            Assert.Equal(7, screen.gameObject.layer);
            var mesh = screen.GetComponent<MeshFilter>().mesh;
            // Vertices are in pivot space. The first is the top of edge 0 and the last the bottom
            // of edge 2.
            Near(new Vector3(-1, 1, 2), mesh.vertices[0]);
            Near(new Vector3(1, -1, 2), mesh.vertices.Last());
            // Steps are measured as 3D distances along the curve, so equal halves give equal
            // steps.
            var steps = Enumerable.Range(1, mesh.vertices.Length / 2 - 1).Select(i => Vector3.Distance(mesh.vertices[i * 2], mesh.vertices[i * 2 - 2])).ToArray();
            Assert.All(steps, d => Assert.Equal(steps[0], d, 4)); // even steps along both equal halves of the curve
            NearXY(new Vector2(0, 1), mesh.uv[0]);
            NearXY(new Vector2(1, 0), mesh.uv.Last());
            var effectCam = manager.SpaceViewer.transform.Find("EffectCam").GetComponent<Camera>();
            // The effect camera uses the space's FOV, draws only layer 7, and stays disabled
            // except while capturing.
            Assert.Equal((50f, 1 << 7, false), (effectCam.fieldOfView, effectCam.cullingMask, effectCam.enabled));
        }

        [Fact]
        public void CaptureOfSplitScreensBuildsTheVirtualScreenBodyAndSavesAPngToTheDesktop()
        {
            BuildScene();
            EnterBehindGate(Space(SPScreenType.MultiSplitScreen));
            EngineLoop.Step();
            Press(KeyCode.F12);
            Assert.True(EngineLoop.RunUntil(() => Directory.GetFiles(Desktop, "SpacePlayerScreenShot_*.png").Length == 1, 2));
            Assert.Equal((320, 180), PngSize(Directory.GetFiles(Desktop)[0]));
            // After saving, the desktop folder is opened.
            Assert.Equal(Desktop, Application.lastOpenedURL);
            Assert.True(EngineLoop.RunUntil(() => manager.transform.Find("ControlCanvas").GetComponent<CanvasGroup>().alpha == 1, 1));
            var body = GameObject.Find("SpacePivotRoot").transform.Find("VirtualScreenBody");
            Assert.Equal(7, body.gameObject.layer);
            var mesh = body.GetComponent<MeshFilter>().mesh;
            var edges = manager.space.screenlocalEdgesList;
            // The body's vertices are each edge's top then bottom, in pivot space and in list
            // order.
            Assert.Equal(edges.SelectMany(e => new[] { e.point1, e.point2 }), mesh.vertices);
            // Each screen's UVs span its camera rect: screen 0 covers u = 0 to 0.5 and screen 1
            // covers u = 0.5 to 1.
            Assert.Equal(new[] { new Vector2(0, 1), new Vector2(0, 0), new Vector2(0.5f, 1), new Vector2(0.5f, 0),
                new Vector2(0.5f, 1), new Vector2(0.5f, 0), new Vector2(1, 1), new Vector2(1, 0) }, mesh.uv); // each screen's camera rect
            // Each screen is two triangles over its four vertices, 0-2-1 and 1-2-3, with the
            // second screen's indices shifted by 4.
            Assert.Equal(new[] { 0, 2, 1, 1, 2, 3, 4, 6, 5, 5, 6, 7 }, mesh.triangles);

            // a refresh without saving: the body's new image replaces (and frees) the old one; no PNG, no folder opened
            File.Delete(Directory.GetFiles(Desktop)[0]);
            // The old texture is kept so that its release can be checked after the refresh.
            var image = body.GetComponent<MeshRenderer>().material.GetTexture("_MainTex");
            bool done = false;
            // false refreshes without saving. The lambda is cast to Action so the argument array
            // carries a delegate of the parameter's type.
            Call(Get<VirtualScreenBody>(manager, "virtualScreenBody"), "UpdateLatestImage", false, (Action)(() => done = true));
            Assert.True(EngineLoop.RunUntil(() => done, 2));
            // One more frame lets the destruction of the old texture take effect.
            EngineLoop.Step();
            Assert.True(image == null);
            Assert.NotNull(body.GetComponent<MeshRenderer>().material.GetTexture("_MainTex"));
            Assert.Empty(Directory.GetFiles(Desktop));
        }

        [Fact]
        public void ListWinListsSpacesAndSourcesAndStartsThem()
        {
            // Only tour.sps is written, so clicking Intro later hits a missing file.
            File.WriteAllText(Path.Combine(Persistent, "Custom.json"), "{\"srcs\":[{\"name\":\"Intro\",\"url\":\"intro.sps\",\"active\":true},{\"name\":\"Tour\",\"url\":\"tour.sps\",\"active\":true}]}");
            WriteFile(Path.Combine(Persistent, "hall.spo"));
            WriteFile(Path.Combine(Persistent, "tour.sps"));
            BuildScene();
            EnterBehindGate(Space(SPScreenType.MultiSplitScreen));
            EngineLoop.Step();
            // Every button under the template's parent except the template itself, that is, one
            // item per entry.
            Button[] Items(Button template) => template.transform.parent.GetComponentsInChildren<Button>().Where(b => b != template).ToArray();
            string Name(Button b) => b.GetComponentInChildren<Text>().text;
            Assert.Equal(new[] { "Hall frame" }, Items(listWin.spaceObjItemTemplate).Select(Name));
            Assert.Equal(new[] { "Intro", "Tour" }, Items(listWin.srcItemTemplate).Select(Name));

            var hall = manager.SpaceObjsList[0];
            // The first click on a space item loads it. The second click removes it, and the
            // removal is visible without a frame step.
            Click(Items(listWin.spaceObjItemTemplate)[0]);
            Assert.True(EngineLoop.RunUntil(() => hall.spaceGO != null, 5));
            Click(Items(listWin.spaceObjItemTemplate)[0]);
            Assert.Null(hall.spaceGO);

            var tour = manager.customList.srcs[1];
            // Clicking an item sets the playing index at once and opens that source's parameter
            // panel.
            Click(Items(listWin.srcItemTemplate)[1]);
            Assert.Equal(1, manager.CurPlayingNum);
            Assert.True(EngineLoop.RunUntil(() => tour.srcGO != null, 5));
            var panel = paraWin.sourceSettingParent.GetChild(0);
            Assert.Equal(("Tour", "tour.sps"), (panel.Find("NameItem/Panel/InputField").GetComponent<InputField>().text, panel.Find("PathItem/Panel/InputField").GetComponent<InputField>().text));

            Click(Items(listWin.srcItemTemplate)[0]); // a missing file: the tip says so
            Assert.Equal(Path.Combine(Persistent, "intro.sps") + "不存在", TipsWinManager.Instance.tipsText.text);
        }

        [Fact]
        public void SourceParameterPanelMovesTheSourceSavesAndDeletesIt()
        {
            string customPath = Path.Combine(Persistent, "Custom.json");
            File.WriteAllText(customPath, "{\"srcs\":[{\"name\":\"Tour\",\"url\":\"tour.sps\",\"fixedSpaceID\":\"\",\"active\":true}]}");
            WriteFile(Path.Combine(Persistent, "tour.sps"));
            BuildScene();
            EnterBehindGate(Space(SPScreenType.MultiSplitScreen));
            EngineLoop.Step();
            var tour = manager.customList.srcs[0];
            // Child 0 is the template, so the first item is child 1.
            Click(listWin.srcItemTemplate.transform.parent.GetChild(1).GetComponent<Button>());
            Assert.True(EngineLoop.RunUntil(() => tour.srcGO != null, 5));
            var panel = paraWin.sourceSettingParent.GetChild(0);
            InputField F(string path) => panel.Find(path).GetComponent<InputField>();
            // The source in Custom.json has no transform, so the fields show position 0 and scale
            // 1.
            Assert.Equal(("0", "1"), (F("PosItem/Panel/InputFieldX").text, F("ScaleItem/Panel/InputFieldX").text));

            // Each field applies to the source and its loaded root as soon as its edit ends.
            Type(F("PosItem/Panel/InputFieldX"), "1.5");
            Type(F("RotationItem/Panel/InputFieldY"), "90");
            Type(F("ScaleItem/Panel/InputFieldZ"), "3");
            Near(new Vector3(1.5f, 0, 0), tour.localPosition);
            Near(new Vector3(1.5f, 0, 0), tour.srcGO.transform.localPosition); // the source moves as it is edited
            Near(new Vector3(0, 90, 0), tour.srcGO.transform.localEulerAngles);
            Near(new Vector3(1, 1, 3), tour.srcGO.transform.localScale);
            // An empty entry is dropped and the field shows the value still in force.
            Type(F("PosItem/Panel/InputFieldX"), ""); // a cleared field keeps the value in force
            Assert.Equal("1.5", F("PosItem/Panel/InputFieldX").text);
            Near(new Vector3(1.5f, 0, 0), tour.localPosition);
            var spaces = panel.Find("SpaceObjItem/Panel/Dropdown").GetComponent<Dropdown>();
            // Option 0 means no fixed space. The spaces follow in list order, so choosing value 1
            // sets S1.
            Assert.Equal(new[] { "不指定", "Hall frame" }, spaces.options.Select(o => o.text));
            spaces.value = 1;
            Assert.Equal("S1", tour.fixedSpaceID);

            // The first save writes the edits to Custom.json. A second save with nothing changed
            // only shows a tip.
            Click(panel.Find("SaveParaBtn").GetComponent<Button>());
            var saved = JSONNode.Parse(File.ReadAllText(customPath))["srcs"][0];
            Assert.Equal((1.5f, 90f, 3f, "S1"), (saved["localPosition"]["x"].AsFloat, saved["localEulerAngles"]["y"].AsFloat, saved["localScale"]["z"].AsFloat, saved["fixedSpaceID"].Value));
            Click(panel.Find("SaveParaBtn").GetComponent<Button>());
            Assert.Equal("没有参数改变，无需保存", TipsWinManager.Instance.tipsText.text);

            // Delete asks first, and ButtonA confirms. The source then leaves the file, its panel
            // and its list item.
            Click(panel.Find("DeleteButton").GetComponent<Button>());
            Assert.True(Open(MsgWinManager.Instance));
            Click(MsgWinManager.Instance.transform.Find("Bottom/ButtonA").GetComponent<Button>());
            EngineLoop.Step();
            Assert.Equal(0, JSONNode.Parse(File.ReadAllText(customPath))["srcs"].Count);
            Assert.Equal(0, paraWin.sourceSettingParent.childCount);
            // Inactive objects are counted too, so the template is included and nothing else
            // should remain.
            Assert.Single(listWin.srcItemTemplate.transform.parent.GetComponentsInChildren<Button>(true)); // only the template is left
        }

        [Fact]
        public void SwitchingSourceAfterAnEditAsksOnceAndSavesOnlyOnSave()
        {
            string customPath = Path.Combine(Persistent, "Custom.json");
            File.WriteAllText(customPath, "{\"srcs\":[{\"name\":\"Intro\",\"url\":\"intro.sps\",\"active\":true},{\"name\":\"Tour\",\"url\":\"tour.sps\",\"active\":true}]}");
            WriteFile(Path.Combine(Persistent, "intro.sps"));
            WriteFile(Path.Combine(Persistent, "tour.sps"));
            BuildScene();
            EnterBehindGate(Space(SPScreenType.MultiSplitScreen));
            EngineLoop.Step();
            var msgWin = MsgWinManager.Instance;
            // The offset of one skips the template at child 0.
            Button Item(int i) => listWin.srcItemTemplate.transform.parent.GetChild(i + 1).GetComponent<Button>();
            // The newest parameter panel is the last child, the one opened by the latest click.
            InputField PosX() => paraWin.sourceSettingParent.GetChild(paraWin.sourceSettingParent.childCount - 1).Find("PosItem/Panel/InputFieldX").GetComponent<InputField>();
            // Reads Tour's saved x, since Tour is the second source in the file.
            float SavedX() => JSONNode.Parse(File.ReadAllText(customPath))["srcs"][1]["localPosition"]["x"].AsFloat;

            // The first round saves 1.5 with ButtonA. The second round discards 2.5 with ButtonB,
            // so the file still holds 1.5.
            foreach (var (x, answer) in new[] { ("1.5", "Bottom/ButtonA"), ("2.5", "Bottom/ButtonB") }) // 保存, then 不保存
            {
                Click(Item(1));
                Type(PosX(), x);
                Click(Item(0));
                Assert.True(Open(msgWin));
                Click(msgWin.transform.Find(answer).GetComponent<Button>());
                Assert.Equal(1.5f, SavedX());
                Assert.False(Open(msgWin));
                // Once the question is answered, opening Tour again does not ask a second time.
                Click(Item(1)); // the question is answered: the next source shows without asking again
                Assert.False(Open(msgWin));
            }
        }
    }
}
