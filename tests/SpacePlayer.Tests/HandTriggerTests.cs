/*
 * Integration tests of the hand input as SpacePlayerManager drives it. The constructor builds the
 * scene and lets the licence check refuse. It then sets the space by reflection, calls the private
 * InitializePlayer and attaches a MouseHand as the main hand. Each test places boxes with
 * colliders, aims the mouse at the pixel showing a world point and steps the engine loop. It then
 * reads either the probe's log, fed by persistent listeners on trigger events, or a LoggingActor's
 * log of hand calls. Any exception logged during a test fails it in Dispose.
 */
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace SpacePlayer.Tests
{
    /// <summary>Scene-side recorder: events wired to Mark(tag) log the tag.</summary>
    public class HandProbe : MonoBehaviour
    {
        /// <summary>
        /// Tags in arrival order; tests clear it between phases.
        /// </summary>
        public readonly List<string> log = new List<string>();
        public void Mark(string tag) => log.Add(tag);
        /// <summary>
        /// Joins the tags with spaces, so a whole event sequence can be compared as one string.
        /// </summary>
        public string Text => string.Join(" ", log);
    }

    /// <summary>An object a hand can hit that logs what the hand calls on it.</summary>
    public class LoggingActor : Actor
    {
        public readonly List<string> log = new List<string>();
        public string Text => string.Join(" ", log);
        public override void DoWnHandEnter(Hand hand) => log.Add("enter");
        public override void DoWnHandExit(Hand hand) => log.Add("exit");
        /// <summary>
        /// Calls the base press handler before logging, so Actor's own press handling still runs;
        /// the other overrides only log.
        /// </summary>
        public override void DoWnFuncBtnDn(Hand hand) { base.DoWnFuncBtnDn(hand); log.Add("down"); }
        public override void DoWnFuncBtnUp(Hand hand) => log.Add("up");
        public override void DoWnFuncBtnDoubleClick(Hand hand) => log.Add("double");
        public override void DoWnMenuBtnDn(Hand hand) => log.Add("menuDown");
        public override void DoWnMenuBtnUp(Hand hand) => log.Add("menuUp");
        public override void Select(Hand hand) => log.Add("select");
        public override void Unselect(Hand hand) => log.Add("unselect");
    }

    /// <summary>
    /// The hand as SpacePlayerManager drives it each frame, behind the licence check: a flat 2 m x 2 m screen stands 2 m in front of
    /// the eye, as a split-screen space of two parts (its left and right halves, each with its own camera on one half of the
    /// 1920x1080 display); the mouse is set frame by frame and the hand's ray goes through the screen point under it into the scene.
    /// </summary>
    public class HandTriggerTests : SceneTest
    {
        /// <summary>
        /// Set in StartPlayer; hand is also the manager's main hand.
        /// </summary>
        SpacePlayerManager manager;
        MouseHand hand;
        readonly HandProbe probe;
        /// <summary>
        /// Messages of exceptions logged by Unity during the test, checked in Dispose.
        /// </summary>
        readonly List<string> exceptions = new List<string>();

        public HandTriggerTests()
        {
            // Subscribes before the scene is built, so exceptions thrown during start-up are
            // caught too.
            Application.logMessageReceived += OnLog;
            // Lifts all three mouse buttons and clears touches, then runs two frames, so input
            // left by an earlier test does not leak in.
            for (int b = 0; b < 3; b++) Input.SetMouseButton(b, false);
            Input.SetTouches();
            EngineLoop.Run(2);
            StartPlayer();
            probe = new GameObject("Probe").AddComponent<HandProbe>();
        }

        void OnLog(string text, string stack, LogType type)
        {
            // Only exceptions are collected; errors and warnings pass.
            if (type == LogType.Exception) exceptions.Add(text);
        }

        public override void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            base.Dispose();
            // Asserting after base.Dispose means the scene is torn down even when the check fails.
            Assert.Empty(exceptions);
        }

        /// <summary>The scene: event system, tips and progress windows, the player; the licence check refuses, then what runs after it.</summary>
        void StartPlayer()
        {
            // The tips and progress windows are built before the player because tests reach them
            // through TipsWinManager.Instance and ProgressWin.Instance.
            new GameObject("EventSystem").AddComponent<EventSystem>();
            var tips = Window("TipsWin");
            new GameObject("Content", typeof(RectTransform)).transform.SetParent(tips.transform, false);
            Child(tips.transform.Find("Content"), "Text", typeof(Text));
            tips.AddComponent<TipsWinManager>();
            var progress = Window("ProgressWin");
            Child(progress.transform, "TipsText", typeof(Text));
            Child(progress.transform, "ProgressValueText", typeof(TextMeshProUGUI));
            Child(progress.transform, "ProgressSlider", typeof(Slider));
            progress.AddComponent<ProgressWin>();

            var prefabs = new GameObject("Prefabs");
            // The inactive parent keeps the registered prefab from starting itself; the player
            // loads it by name through Resources.
            prefabs.SetActive(false);
            Child(prefabs.transform, "MultiSplitScreenViewer", typeof(MultiSplitScreenViewer));
            Resources.Register("MultiSplitScreenViewer", prefabs.transform.Find("MultiSplitScreenViewer").gameObject);

            var player = new GameObject("SpacePlayer");
            // Kept inactive until its InteractiveCam child exists, so Awake finds it.
            player.SetActive(false);
            manager = player.AddComponent<SpacePlayerManager>();
            Child(player.transform, "InteractiveCam", typeof(Camera));
            player.SetActive(true); // Awake: the licence check refuses
            Assert.Null(manager.space);
            // The refusal shows up as a tip, and no space is loaded.
            Assert.Equal("没有正确的许可证", TipsWinManager.Instance.tipsText.text);

            // Behind the check: the space a licence would carry, then what Awake runs after the check.
            var space = new BaseSpace
            {
                machineCode = "TEST-MACHINE",
                screenType = SPScreenType.MultiSplitScreen,
                screenlocalEdgesList = new[]
                {
                    Edge(-1), Edge(0), // left part, shown on the display's left half
                    Edge(0), Edge(1),  // right part, on its right half
                },
                camRects = new[] { new Rect(0, 0, 0.5f, 1), new Rect(0.5f, 0, 0.5f, 1) },
                spaceObjs = new List<SpaceObj>(),
            };
            // Sets the space by reflection; the private InitializePlayer then runs the setup Awake
            // skipped, followed by the assistant camera and the hand.
            typeof(SpacePlayerManager).GetProperty("space").SetValue(manager, space);
            typeof(SpacePlayerManager).GetMethod("InitializePlayer", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(manager, null);
            manager.InitializeAssistantCamera();
            var handGO = Child(player.transform, "MouseHand");
            manager.mainHand = hand = handGO.AddComponent<MouseHand>();
            hand.Initialize();
            EngineLoop.Step();
        }

        /// <summary>
        /// A vertical screen edge at x on the plane z = 2, from y = 1 down to y = -1. Pairs (-1,0)
        /// and (0,1) give the left and right halves.
        /// </summary>
        static EdgeVector3 Edge(float x) => new EdgeVector3 { point1 = new Vector3(x, 1, 2), point2 = new Vector3(x, -1, 2) };

        /// <summary>A window of 003 without a canvas: it keeps its texts but never covers the pointer.</summary>
        static GameObject Window(string name) => new GameObject(name, typeof(RectTransform), typeof(CanvasGroup));

        static GameObject Child(Transform parent, string name, params System.Type[] components)
        {
            // Components are given at construction, before the object is parented, with local
            // values kept.
            var go = new GameObject(name, components);
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>A box the hand can hit, with a renderer of its size, at a world position.</summary>
        static GameObject Box(string name, Vector3 position, Vector3 size)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            go.AddComponent<BoxCollider>().size = size;
            // A mesh of just the two opposite corners gives the renderer bounds of the box's size.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { -size / 2, size / 2 } };
            go.AddComponent<MeshRenderer>();
            return go;
        }

        /// <summary>Adds the component with its inspector fields set before Awake, as a scene loads it.</summary>
        static T Attach<T>(GameObject go, System.Action<T> set = null) where T : Component
        {
            // Inactive while the component is added and set, so inspector-style fields and
            // listeners exist before Awake.
            go.SetActive(false);
            var c = go.AddComponent<T>();
            set?.Invoke(c);
            go.SetActive(true);
            return c;
        }

        /// <summary>
        /// Adds a persistent listener with a string argument, stored on the event as inspector
        /// wiring would be, calling probe.Mark(tag).
        /// </summary>
        void On(UnityEventBase e, string tag) => UnityEventTools.AddStringPersistentListener(e, probe.Mark, tag);

        /// <summary>Puts the mouse on the pixel through which the eye sees the world point (the screen is the plane z = 2, x and y in -1..1).</summary>
        static void Aim(Vector3 world) => Input.SetMousePosition(new Vector3(960f * (1f + 2f * world.x / world.z), 540f * (1f + 2f * world.y / world.z), 0f));

        static void Button(bool down, int button = 0)
        {
            Input.SetMouseButton(button, down);
            EngineLoop.Step();
        }

        static void Click(Vector3 at)
        {
            // The extra frame lets the hand register the hover (enter) before the press frame;
            // press and release then get a frame each.
            Aim(at);
            EngineLoop.Step();
            Button(true);
            Button(false);
        }

        static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
            Assert.True((expected - actual).magnitude < tolerance, $"expected {expected} got {actual}");

        [Fact]
        public void ClickTriggersOnReleaseOverTheSameObject()
        {
            // The click event fires on release when press and release both happen over the box.
            Attach<CommonClickableTrigger>(Box("Button", new Vector3(0, 0, 4), Vector3.one * 0.4f), t => On(t.triggerEvent, "clicked"));
            Click(new Vector3(0, 0, 4));
            Assert.Equal("clicked", probe.Text);

            // pressed beside it and released over it: no click
            Aim(new Vector3(1, 0, 4)); EngineLoop.Step();
            Button(true);
            Aim(new Vector3(0, 0, 4)); EngineLoop.Step();
            Button(false);
            Assert.Equal("clicked", probe.Text);
        }

        [Fact]
        public void HandCallsTheActorItPointsAt()
        {
            var a = Attach<LoggingActor>(Box("A", new Vector3(-0.5f, 0, 4), Vector3.one * 0.4f));
            var b = Attach<LoggingActor>(Box("B", new Vector3(0.5f, 0, 4), Vector3.one * 0.4f));
            // Hovering A, then B, then empty space gives each box one enter and one exit.
            Aim(new Vector3(-0.5f, 0, 4)); EngineLoop.Step();
            Aim(new Vector3(0.5f, 0, 4)); EngineLoop.Step();
            Aim(new Vector3(0, 1, 4)); EngineLoop.Step();
            Assert.Equal("enter exit", a.Text);
            Assert.Equal("enter exit", b.Text);

            Aim(new Vector3(-0.5f, 0, 4)); EngineLoop.Step();
            // Button 1 is the menu button: a press and release over A log menuDown and menuUp.
            Button(true, 1); Button(false, 1);   // right button pressed and released on A
            Button(true, 1);
            Aim(new Vector3(0.5f, 0, 4)); EngineLoop.Step();
            // Pressed over A and moved to B, A gets menuDown then exit. The release over B calls
            // neither box, so B only logs enter.
            Button(false, 1);                    // released on B: no menu release
            Assert.Equal("enter exit enter menuDown menuUp menuDown exit", a.Text);
            Assert.Equal("enter exit enter", b.Text);

            // Selecting B unselects A, which was selected just before.
            hand.Select(a); hand.Select(b);
            Assert.EndsWith("select unselect", a.Text);
            Assert.EndsWith("select", b.Text);
        }

        [Fact]
        public void DoubleClickWithinTheInterval()
        {
            EngineLoop.RunUntil(() => Time.time > 0.5f, 1f);   // the first release must not pair with the start of time
            var a = Attach<LoggingActor>(Box("A", new Vector3(0, 0, 4), Vector3.one * 0.4f));
            Click(new Vector3(0, 0, 4));
            // The second press and release right after the first click add "double" after their
            // own down and up.
            Button(true); Button(false);
            Assert.Equal("enter down up down up double", a.Text);

            a.log.Clear();
            // After a 0.4 s gap the same press and release give only down and up, so 0.4 s is
            // already outside the double-click interval.
            EngineLoop.RunUntil(() => false, 0.4f);
            Button(true); Button(false);
            Assert.Equal("down up", a.Text);
        }

        [Fact]
        public void PointerOverUiBlocksTheHand()
        {
            Attach<CommonClickableTrigger>(Box("Button", new Vector3(0, 0, 4), Vector3.one * 0.4f), t => On(t.triggerEvent, "clicked"));
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            var panel = Child(canvas.transform, "Panel", typeof(Image));
            ((RectTransform)panel.transform).sizeDelta = new Vector2(200, 200);
            Click(new Vector3(0, 0, 4));
            Assert.Equal("", probe.Text);
            // Once the canvas is disabled, the same click reaches the trigger.
            canvas.SetActive(false);
            Click(new Vector3(0, 0, 4));
            Assert.Equal("clicked", probe.Text);
        }

        [Fact]
        public void TouchOneFingerClicksTwoFingersPressTheMenu()
        {
            var a = Attach<LoggingActor>(Box("A", new Vector3(0, 0, 4), Vector3.one * 0.4f));
            Aim(new Vector3(0, 0, 4));
            // The touch uses the pixel Aim chose for the box.
            var at = (Vector2)Input.mousePosition;
            foreach (var phase in new[] { TouchPhase.Began, TouchPhase.Stationary, TouchPhase.Ended })
            {
                Input.SetTouches(new Touch { fingerId = 3, position = at, phase = phase });
                EngineLoop.Step();
            }
            // A frame with no touches separates the gestures, so the next one starts fresh.
            Input.SetTouches(); EngineLoop.Step();
            Assert.Equal("enter down up", a.Text);

            foreach (var phase in new[] { TouchPhase.Began, TouchPhase.Moved, TouchPhase.Ended })
            {
                // While finger 3 rests, finger 4 going through Began, Moved and Ended gives
                // menuDown and menuUp, not another click.
                Input.SetTouches(new Touch { fingerId = 3, position = at, phase = TouchPhase.Stationary }, new Touch { fingerId = 4, position = at, phase = phase });
                EngineLoop.Step();
            }
            Input.SetTouches(); EngineLoop.Step();
            Assert.Equal("enter down up menuDown menuUp", a.Text);
        }

        [Fact]
        public void SwitchStatusCyclesAndSwitchesByIndexAndId()
        {
            var sw = Attach<CommonSwitchStatusTrigger>(Box("Switch", new Vector3(0, 0, 4), Vector3.one * 0.4f), t =>
            {
                t.eventStatuses = new[] { new EventStatus { statusID = "a" }, new EventStatus { statusID = "b" }, new EventStatus { statusID = "c" } };
                foreach (var st in t.eventStatuses)
                {
                    st.enterStatusEvent = new UnityEvent(); st.exitStatusEvent = new UnityEvent();
                    On(st.enterStatusEvent, "+" + st.statusID); On(st.exitStatusEvent, "-" + st.statusID);
                }
            });
            // No status is entered before the first click, so it only logs "+a". Each later click
            // exits the current status before entering the next, and the fourth click wraps from c
            // back to a.
            for (int i = 0; i < 4; i++) Click(new Vector3(0, 0, 4));
            Assert.Equal("+a -a +b -b +c -c +a", probe.Text);

            probe.log.Clear();
            // From a: index 2 goes to c, and id "b" goes to b. The unknown id "x" changes nothing.
            // Index 7 lands on c, the last status, as the log's final "-b +c" shows.
            sw.SwitchToStatus(2); sw.SwitchToStatus("b"); sw.SwitchToStatus("x"); sw.SwitchToStatus(7);
            Assert.Equal("-a +c -c +b -b +c", probe.Text);

            probe.log.Clear();
            // With looping off, clicking on the last status exits c without entering a.
            sw.loop = false;
            Click(new Vector3(0, 0, 4));
            Assert.Equal("-c", probe.Text);
            Click(new Vector3(0, 0, 4));
            Assert.DoesNotContain("+", probe.Text);   // no way back to the first status
        }

        [Fact]
        public void RotatableTurnsWithTheDragWithinItsPitchLimit()
        {
            var knob = Attach<CommonRotatableTrigger>(Box("Knob", new Vector3(0, 0, 4), Vector3.one * 0.4f), t =>
            {
                On(t.triggerEvent, "released");
                t.rotationLimit = new Vector2(-30, 30);
            });
            // Two frames so the hand registers the hover before the press.
            Aim(new Vector3(0, 0, 4)); EngineLoop.Run(2);   // the mouse rests on the knob
            Button(true);
            var pos = Input.mousePosition;
            // A horizontal drag of 100 px yaws the knob: forward swings to negative x while
            // staying level.
            for (int i = 0; i < 20; i++) { pos.x += 5; Input.SetMousePosition(pos); EngineLoop.Step(); }
            Assert.True(knob.transform.forward.x < -0.05f && Mathf.Abs(knob.transform.forward.y) < 1e-3f, knob.transform.forward.ToString());
            var yawed = knob.transform.forward;
            for (int i = 0; i < 500; i++) { pos.y += 2; Input.SetMousePosition(pos); EngineLoop.Step(); }   // small steps: the frame crossing the limit drops its turn
            Button(false);
            // The vertical drag pitches from the yawed direction, ending above 20° and no further
            // than the 30° limit.
            float pitch = Vector3.Angle(yawed, knob.transform.forward);
            Assert.True(pitch <= 30.01f && pitch > 20f, "pitch " + pitch);
            // The trigger event fires once, on release.
            Assert.Equal("released", probe.Text);
        }

        [Fact]
        public void RotatableAlreadyTurnedYawsAboutItsOwnUpAndPitchesAboutTheViewersRight()
        {
            var knob = Attach<CommonRotatableTrigger>(Box("Knob", new Vector3(0, 0, 4), Vector3.one * 0.4f));
            // Rolled 90° about z, the knob's up points along world -x, parallel to the viewer's
            // right axis.
            knob.transform.rotation = Quaternion.Euler(0, 0, 90);   // its up is the world's left, along the viewer's right axis
            Aim(new Vector3(0, 0, 4)); EngineLoop.Run(2);
            Button(true);
            var pos = Input.mousePosition;
            for (int i = 0; i < 20; i++) { pos.x += 5; Input.SetMousePosition(pos); EngineLoop.Step(); }
            // A horizontal drag yaws about the knob's own up, which leaves that up unchanged, so
            // forward turns within the y–z plane.
            Near(-Vector3.right, knob.transform.up);
            Assert.True(Mathf.Abs(knob.transform.forward.x) < 1e-3f && knob.transform.forward.z < 0.999f, knob.transform.forward.ToString());
            var yawed = knob.transform.forward;
            for (int i = 0; i < 20; i++) { pos.y += 5; Input.SetMousePosition(pos); EngineLoop.Step(); }
            Button(false);
            // Pitch turns about the viewer's right, which here is parallel to the knob's up, so up
            // still holds while forward moves by more than 1°.
            Near(-Vector3.right, knob.transform.up);
            Assert.True(Vector3.Angle(yawed, knob.transform.forward) > 1f);
        }

        [Fact]
        public void HoldableForPositionDragsOnItsPlaneWithinLimitsAndSnaps()
        {
            var quad = new GameObject("WorkPlane").transform;
            quad.position = new Vector3(0, 0, 4);
            var slider = Attach<CommonHoldableTriggerForPosition>(Box("Slider", new Vector3(0, 0, 4), Vector3.one * 0.2f), t =>
            {
                // Dragging projects onto the plane through the work plane's position, clamps to
                // the x and y limits and snaps to 0.25 steps.
                t.constraintQuadTransform = quad;
                t.limitXMinMaxOnConstraintPlane = new Vector2(-0.5f, 0.5f);
                t.limitYMinMaxOnConstraintPlane = new Vector2(-0.3f, 0.3f);
                t.snapingValue = 0.25f;
                On(t.triggerEvent, "placed");
            });
            Aim(new Vector3(0, 0, 4)); EngineLoop.Step();
            Button(true);
            Aim(new Vector3(0.3f, 0.1f, 3.9f)); EngineLoop.Step();
            // The ray meets z = 4 at about (0.308,0.103). Counted in 0.25 steps from the lower
            // limits -0.5 and -0.3, these come to 0.25 and 0.2.
            Near(new Vector3(0.25f, 0.2f, 4), slider.transform.position);
            // The collider is off while held and comes back on release.
            Assert.False(slider.GetComponent<Collider>().enabled);
            Aim(new Vector3(0.9f, -0.9f, 3.9f)); EngineLoop.Step();
            // An aim far outside the limits clamps to the corner (0.5,-0.3).
            Near(new Vector3(0.5f, -0.3f, 4), slider.transform.position);
            Button(false);
            Assert.Equal("placed", probe.Text);
            Assert.True(slider.GetComponent<Collider>().enabled);
        }

        [Fact]
        public void HoldableForAngleTurnsAboutThePlaneNormalWithinLimitsAndSnaps()
        {
            var quad = new GameObject("WorkPlane").transform;
            quad.position = new Vector3(0, 0, 4);
            var wheel = Attach<CommonHoldableTriggerForAngle>(Box("Wheel", new Vector3(0, 0, 4), new Vector3(1, 1, 0.1f)), t =>
            {
                t.constraintQuadTransform = quad;
                t.limitAngleMinMaxAroundNormal = new Vector2(-45, 45);
                t.snapingAngleValue = 15;
                On(t.triggerEvent, "turned");
            });
            // At gives a point at radius 0.4 and the given angle in front of the wheel. Turned is
            // the wheel's expected right vector after turning by that angle about z.
            Vector3 At(float degrees) => new Vector3(0.4f * System.MathF.Cos(degrees * Mathf.Deg2Rad), 0.4f * System.MathF.Sin(degrees * Mathf.Deg2Rad), 3.95f);
            Vector3 Turned(float degrees) => new Vector3(System.MathF.Cos(degrees * Mathf.Deg2Rad), System.MathF.Sin(degrees * Mathf.Deg2Rad), 0);
            Aim(At(0)); EngineLoop.Step();
            Button(true);
            Aim(At(20)); EngineLoop.Step();
            // The wheel turns about the plane normal (z); its right vector shows the angle.
            Near(Turned(15), wheel.transform.right);   // 20° snaps to 15°
            Aim(At(90)); EngineLoop.Step();
            // 90° is held at the upper limit, 45°.
            Near(Turned(45), wheel.transform.right);   // held at the limit
            Aim(At(0)); EngineLoop.Step();
            Near(Turned(0), wheel.transform.right);
            Button(false);
            Assert.Equal("turned", probe.Text);
        }

        [Fact]
        public void HoldableForAngleOrPositionWithoutAWorkPlaneWakesAndTriggersOnRelease()
        {
            Attach<CommonHoldableTriggerForAngle>(Box("Wheel", new Vector3(-0.5f, 0, 4), new Vector3(0.5f, 0.5f, 0.1f)), t => On(t.triggerEvent, "turned"));
            Attach<CommonHoldableTriggerForPosition>(Box("Slider", new Vector3(0.5f, 0, 4), new Vector3(0.5f, 0.5f, 0.1f)), t => On(t.triggerEvent, "placed"));
            // Neither trigger logs an exception on start without a work plane.
            Assert.Empty(exceptions);
            Click(new Vector3(-0.5f, 0, 4));
            Click(new Vector3(0.5f, 0, 4));
            Assert.Equal("turned placed", probe.Text);
        }

        /// <summary>A trigger dragged over three path colliders lying on the plane z = 5 behind it.</summary>
        CommonHoldableTriggerForPath PathScene(System.Action<CommonHoldableTriggerForPath> set)
        {
            var path = new Collider[3];
            // Three path boxes centred at x = -0.6, 0 and 0.6 on the plane z = 5; the token starts
            // at z = 4 in front of the first.
            for (int i = 0; i < 3; i++) path[i] = Box("Path" + i, new Vector3(-0.6f + 0.6f * i, 0, 5), new Vector3(0.5f, 0.5f, 0.1f)).GetComponent<Collider>();
            // set runs last, so each test can add to or override these fields.
            return Attach<CommonHoldableTriggerForPath>(Box("Token", new Vector3(-0.6f, 0, 4), Vector3.one * 0.2f), t =>
            {
                t.pathColliders = path;
                t.pathTrailMaterial = new Material(Shader.Find("Standard"));
                On(t.triggerEvent, "done");
                On(t.failedEvent, "failed");
                set(t);
            });
        }

        void DragAlong(params float[] xs)
        {
            // Presses on the token, then aims at each path point on z = 5, one frame per point.
            Aim(new Vector3(-0.6f, 0, 4)); EngineLoop.Step();
            Button(true);
            foreach (var x in xs) { Aim(new Vector3(x, 0, 5)); EngineLoop.Step(); }
        }

        [Fact]
        public void HoldableForPathFollowedToItsEndTriggers()
        {
            var target = new GameObject("Slot").transform;
            target.position = new Vector3(1, 1, 6);
            var token = PathScene(t => { t.targetPoseRefTran = target; t.releaseAtEndSeriously = true; });
            DragAlong(-0.6f, 0f, 0.6f);
            // The trail renderer is on while the token is dragged along the path.
            Assert.True(token.GetComponent<TrailRenderer>().enabled);
            Button(false);
            Assert.Equal("done", probe.Text);
            // With a target pose, finishing the path parents the token to the target and moves it
            // onto the target's position.
            Assert.Same(target, token.transform.parent);
            Near(target.position, token.transform.position);

            // without a target pose the token disappears
            foreach (var c in token.pathColliders) Object.DestroyImmediate(c.gameObject);
            var token2 = PathScene(t => { });
            probe.log.Clear();
            Aim(new Vector3(-0.6f, 0, 4)); EngineLoop.Step();
            Button(true);
            foreach (var x in new[] { -0.6f, 0f, 0.6f }) { Aim(new Vector3(x, 0, 5)); EngineLoop.Step(); }
            Button(false);
            Assert.Equal("done", probe.Text);
            // Without a target pose, finishing the path turns off the token's renderer and
            // collider.
            Assert.False(token2.GetComponent<Renderer>().enabled);
            Assert.False(token2.GetComponent<Collider>().enabled);
        }

        [Fact]
        public void HoldableForPathFailsWhenReleasedBeforeItsEnd()
        {
            var token = PathScene(t => { });
            DragAlong(-0.6f, 0f);
            Button(false);
            Assert.Equal("failed", probe.Text);
            // Releasing before the end fires failedEvent, puts the token back at its start and
            // shows the failure tip.
            Near(new Vector3(-0.6f, 0, 4), token.transform.position);
            Assert.Equal("该位置不是该物体的目标终点位置，物体回到原位了。", TipsWinManager.Instance.tipsText.text);

            // Covering only the last box in a new drag still counts as an unfinished path.
            DragAlong(0.6f);   // a new drag over the end alone has not covered the path
            Button(false);
            Assert.Equal("failed failed", probe.Text);
        }

        [Fact]
        public void HoldableForPathHeldSeriouslyFailsOnceWhenLeavingThePath()
        {
            var token = PathScene(t => t.overSeriously = true);
            DragAlong(-0.6f, 0f, 0f);
            // With overSeriously set, leaving the path while still holding fails at once and sends
            // the token back.
            Aim(new Vector3(0, 1, 5)); EngineLoop.Step();   // off the path
            Assert.Equal("failed", probe.Text);
            Near(new Vector3(-0.6f, 0, 4), token.transform.position);
            EngineLoop.Run(5);
            Button(false);
            // The later release does not report a second failure.
            Assert.Equal("failed", probe.Text);
        }

        [Fact]
        public void HeadsCursorRayGoesThroughTheScreenPointUnderTheMouse()
        {
            var viewer = (MultiSplitScreenViewer)manager.SpaceViewer;
            var head = viewer.GetComponent<Head>();
            head.rayType = RayType.CursorRay;
            head.rayRootTran = viewer.transform;
            // The screen units are private; the test takes them by reflection to call ParseRay
            // directly.
            var units = (SplitJointScreenUnit[])typeof(MultiSplitScreenViewer).GetField("splitJointScreenUnits", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(viewer);
            foreach (var at in new[] { new Vector3(-0.5f, 0.3f, 4), new Vector3(0.7f, -0.2f, 4) })   // on the left part, then the right
            {
                Aim(at);
                // The eye is at the origin, so the ray through the screen point under the mouse
                // must point along the aimed world point, on both the left and the right part.
                Near(at.normalized, head.ParseRay(units).direction);
            }
        }

        [Fact]
        public void HoldableForDurationLongPress()
        {
            Attach<CommonHoldableTriggerForDuration>(Box("Button", new Vector3(0, 0, 4), Vector3.one * 0.4f), t =>
            {
                t.targetHoldingDuration = 0.3f;
                On(t.startPressEvent, "start"); On(t.triggerEvent, "done"); On(t.endPressEvent, "end");
            });
            // While the button is held, the shared progress window shows the hold's progress.
            var slider = ProgressWin.Instance.GetComponentInChildren<Slider>();
            Aim(new Vector3(0, 0, 4)); EngineLoop.Step();
            Button(true);
            EngineLoop.RunUntil(() => slider.value > 0, 1f);
            Assert.True(ProgressWin.Instance.GetComponent<CanvasGroup>().alpha > 0.5f);
            // Waits for the tip the trigger shows once the hold time is reached.
            EngineLoop.RunUntil(() => TipsWinManager.Instance.tipsText.text == "操作完成，请松开", 1f);
            Button(false);
            // start on press, done once 0.3 s have been held, end on release.
            Assert.Equal("start done end", probe.Text);

            probe.log.Clear();
            // A press lasting one frame gives start and end without done.
            Button(true); Button(false);          // too short
            Assert.Equal("start end", probe.Text);
        }

        [Fact]
        public void GrabBringsTheObjectBeforeTheHandAndBack()
        {
            var part = Attach<LoggingActor>(Box("Part", new Vector3(0, 0, 4), Vector3.one * 0.5f));
            hand.AllowGrabActor = true;
            Aim(new Vector3(0, 0, 4)); EngineLoop.Step();
            Button(true);
            // The grabbed part flies to 0.25 along the ray and is parented to the hand's ray root.
            EngineLoop.RunUntil(() => (part.transform.position - new Vector3(0, 0, 0.25f)).magnitude < 1e-3f, 2);
            Assert.Same(hand.myRayRootTran, part.transform.parent);
            Near(new Vector3(0, 0, 0.25f), part.transform.position);
            // It is scaled so the 0.5-wide box appears as wide as the hand's reach: 0.25·tan 30° /
            // 0.5 ≈ 0.289.
            Near(Vector3.one * (0.25f * Mathf.Tan(30 * Mathf.Deg2Rad) / 0.5f), part.transform.localScale);   // seen as big as the hand's reach
            Assert.True(Vector3.Angle(Vector3.forward, part.transform.forward) > 5f);   // turning while held
            Button(false);
            // Waits until the part is exactly back at its local start.
            EngineLoop.RunUntil(() => part.transform.localPosition.Equals(new Vector3(0, 0, 4)), 2);   // the return is over: no tail to undo what follows
            Assert.Null(part.transform.parent);
            Near(new Vector3(0, 0, 4), part.transform.position);
            // After release it returns to its place with no parent, scale 1 and its original
            // facing.
            Near(Vector3.one, part.transform.localScale);
            Assert.True(Vector3.Angle(Vector3.forward, part.transform.forward) < 0.1f);
            Assert.DoesNotContain("down", part.Text);   // in grab mode the part gets no button calls

            // disassemble: the pressed part follows the ray; leaving the mode puts it back
            hand.AllowGrabActor = false;
            hand.AllowDisasmActor = true;
            Button(true);
            Aim(new Vector3(0.8f, 0, 4)); EngineLoop.Step();
            Assert.True(part.transform.position.x > 0.6f, part.transform.position.ToString());
            Button(false);
            hand.AllowDisasmActor = false;
            // Turning disassemble mode off sends the part back to (0,0,4).
            EngineLoop.RunUntil(() => (part.transform.position - new Vector3(0, 0, 4)).magnitude < 1e-3f, 2);
            Near(new Vector3(0, 0, 4), part.transform.position);
        }
    }
}
