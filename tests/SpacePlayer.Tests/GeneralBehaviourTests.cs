/*
 * Tests for the UI behaviour components, each driven through a simulated engine loop. Each test
 * builds RectTransform objects under a fresh canvas, adds the component under test, steps the loop
 * and then checks CanvasGroup alpha and interactable flags, positions, texts, button colours or
 * audio-source clips. Mouse input is a position plus a button state, and each is applied by
 * stepping one frame, so the EventSystem made in the constructor turns it into presses, clicks and
 * selection changes. The helpers UI, Press/Release/Click, Sounds and Tips build the fixtures.
 * Dispose lifts the left button so the next test does not begin with it held.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GeneralBehaviour;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace SpacePlayer.Tests
{
    /// <summary>UI windows and behaviours on a screen canvas; the mouse reaches them through the scene's EventSystem.</summary>
    public class GeneralBehaviourTests : SceneTest
    {
        /// <summary>
        /// Parent for every UI element a test makes; the constructor builds a new one for each
        /// test.
        /// </summary>
        readonly Transform canvas;

        public GeneralBehaviourTests()
        {
            // Without an EventSystem the simulated mouse reaches no Button, and
            // EventSystem.current, which later tests read for the selected object, would be null.
            new GameObject("EventSystem").AddComponent<EventSystem>();
            canvas = new GameObject("Canvas", typeof(Canvas)).transform;
        }

        public override void Dispose()
        {
            // A test that fails between Press and Release would otherwise leave button 0 down for
            // whatever runs next.
            Input.SetMouseButton(0, false);
            base.Dispose();
        }

        /// <summary>A UI element at an anchored position in its parent, with the given components.</summary>
        static GameObject UI(string name, Transform parent, float x, float y, params Type[] components)
        {
            // The RectTransform is given at construction so the cast below holds. SetParent with
            // false keeps local values, so the anchored position is taken relative to the parent.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            ((RectTransform)go.transform).anchoredPosition = new Vector2(x, y);
            foreach (var t in components) go.AddComponent(t);
            return go;
        }

        /// <summary>
        /// Puts the mouse on the target's world position and steps one frame, so the EventSystem
        /// sees the press there; Release and Click each need their own frame for the same reason.
        /// </summary>
        static void Press(GameObject target)
        {
            Input.SetMousePosition(target.transform.position);
            Input.SetMouseButton(0, true);
            EngineLoop.Step();
        }
        static void Release() { Input.SetMouseButton(0, false); EngineLoop.Step(); }
        static void Click(GameObject target) { Press(target); Release(); }
        /// <summary>
        /// The predicate is never true, so RunUntil ends only at its time limit; the call just lets
        /// the given seconds pass.
        /// </summary>
        static void RunFor(float seconds) => EngineLoop.RunUntil(() => false, seconds);
        /// <summary>
        /// Reads the first Text below the button, which is the caption made for it in the
        /// message-window test.
        /// </summary>
        static string Label(GameObject button) => button.GetComponentInChildren<Text>().text;

        /// <summary>
        /// Builds an inactive SoundManager with two AudioSources so its fields are set before its
        /// start-up code runs on SetActive(true). The tests expect effects on the second source
        /// (index 1) and leave the first untouched.
        /// </summary>
        static SoundManager Sounds(params AudioClip[] interactive)
        {
            var go = new GameObject("SoundManager");
            go.SetActive(false);
            go.AddComponent<AudioSource>();
            go.AddComponent<AudioSource>();
            var sm = go.AddComponent<SoundManager>();
            sm.defaultIsOpening = true;
            sm.interactiveSounds = interactive;
            sm.sucessSound = Clip("success");
            sm.failSound = Clip("fail");
            go.SetActive(true);
            EngineLoop.Step();
            return sm;
        }
        /// <summary>
        /// One second of mono audio at 44100 Hz; the name is set because assertions compare clip
        /// names.
        /// </summary>
        static AudioClip Clip(string name) { var c = AudioClip.Create(name, 44100, 1, 44100, false); c.name = name; return c; }

        /// <summary>
        /// Builds the TipsWin &gt; Content &gt; Text hierarchy that TipsWinManager reads as
        /// tipsText, then steps one frame so its start-up code runs before the test uses it.
        /// </summary>
        TipsWinManager Tips()
        {
            var win = UI("TipsWin", canvas, 0, 0);
            UI("Text", UI("Content", win.transform, 0, 0).transform, 0, 0, typeof(Text));
            var tips = win.AddComponent<TipsWinManager>();
            EngineLoop.Step();
            return tips;
        }

        /// <summary>
        /// The panel's hidden pose is 100 units to the right of its shown pose. Closing or opening
        /// with true jumps at once; without it the window tweens alpha and position over frames but
        /// switches interaction right away.
        /// </summary>
        [Fact]
        public void TFStaticWindowSlidesInAndOutOrJumpsWhenImmediate()
        {
            var win = UI("Panel", canvas, 100, 0);
            var subs = new[] { UI("Tab0", win.transform, 0, 0), UI("Tab1", win.transform, 0, 0), UI("Tab2", win.transform, 0, 0) };
            var tf = win.AddComponent<TFStaticWindow>();
            tf.moveToShow = true;
            tf.subWins = subs;
            // The test never adds a CanvasGroup; it is taken from what TFStaticWindow puts on the
            // panel.
            var group = win.GetComponent<CanvasGroup>();
            var shown = win.transform.localPosition;
            var hidden = shown + new Vector3(100, 0, 0);
            EngineLoop.Step();

            tf.CloseWindow(true);
            // The immediate close sets position, alpha and both raycast flags within the call
            // itself, with no frame stepped.
            Assert.True(win.transform.localPosition == hidden);
            Assert.Equal(0f, group.alpha);
            Assert.False(group.interactable || group.blocksRaycasts);

            tf.OpenWindow();
            // Interaction is back before any frame runs, while the visual tween has not started
            // yet.
            Assert.True(group.interactable && group.blocksRaycasts);
            EngineLoop.Step();
            // After exactly one frame both alpha and x sit strictly between their end values,
            // which shows a tween rather than a jump.
            Assert.InRange(group.alpha, 0.001f, 0.999f);
            Assert.InRange(win.transform.localPosition.x, shown.x + 0.001f, hidden.x - 0.001f);
            Assert.True(EngineLoop.RunUntil(() => group.alpha == 1f && win.transform.localPosition == shown, 1));

            tf.CloseWindow();
            Assert.False(group.interactable);
            // A close without the immediate flag drops interactable at once and reaches alpha 0 at
            // the hidden pose within one second.
            Assert.True(EngineLoop.RunUntil(() => group.alpha == 0f && win.transform.localPosition == hidden, 1));

            tf.OpenWindow(true);
            Assert.Equal(1f, group.alpha);
            Assert.True(win.transform.localPosition == shown);

            // Only the chosen index is left active; the other sub-windows are switched off.
            tf.ShowSubWin(1);
            Assert.Equal(new[] { false, true, false }, subs.Select(s => s.activeSelf));
        }

        [Fact]
        public void MsgWinButtonsRunTheirActionAndClose()
        {
            // MsgWinManager finds its text and the three buttons under "Bottom" by the names used
            // here; the Text child under each button holds its caption.
            var win = UI("MsgWin", canvas, 0, 0);
            var text = UI("Text", win.transform, 0, 150, typeof(Text)).GetComponent<Text>();
            var bottom = UI("Bottom", win.transform, 0, -150);
            GameObject Button(string name, float x)
            {
                var b = UI(name, bottom.transform, x, 0, typeof(Image), typeof(Button));
                UI("Text", b.transform, 0, 0, typeof(Text));
                return b;
            }
            var a = Button("ButtonA", -150);
            var b = Button("ButtonB", 0);
            var cancel = Button("CancelBtn", 150);
            var msg = win.AddComponent<MsgWinManager>();
            var group = win.GetComponent<CanvasGroup>();
            EngineLoop.Step();
            // After the first frame the message window starts hidden with alpha 0.
            Assert.Equal(0f, group.alpha);

            msg.ShowMsg("Hello");
            Assert.Equal("Hello", text.text);
            // A text-only message shows just button A, which only closes the window.
            Assert.Equal(new[] { true, false, false }, new[] { a, b, cancel }.Select(g => g.activeSelf));
            Click(a);
            Assert.False(group.interactable);

            int first = 0, second = 0;
            msg.ShowMsg("Quit?", "Yes", () => first++);
            Assert.Equal("Yes", Label(a));
            // The one-action overload shows A labelled with the given text plus the cancel button,
            // and hides B.
            Assert.True(cancel.activeSelf && !b.activeSelf);
            Click(cancel);
            // Cancel closes the window without running the action, so the counter stays 0.
            Assert.Equal(0, first);
            Assert.False(group.interactable);
            msg.ShowMsg("Quit?", "Yes", () => first++);
            Click(a);
            Assert.Equal(1, first);
            Assert.False(group.interactable);

            // The two-action overload labels A and B and binds each to its own action.
            msg.ShowMsg("Save?", "Save", "Discard", () => first++, () => second++);
            Assert.Equal(new[] { "Save", "Discard" }, new[] { Label(a), Label(b) });
            Click(b);
            // first is already 1 from the earlier "Yes" click; only second rises here.
            Assert.Equal((1, 1), (first, second));
            Assert.False(group.interactable);
            // With the window closed, clicking A again runs nothing, so first stays 1, and the
            // fade-out still reaches alpha 0.
            Click(a);
            Assert.Equal(1, first);
            Assert.True(EngineLoop.RunUntil(() => group.alpha == 0f, 1));
        }

        [Fact]
        public void TipsCloseAfterTheirDurationAndASecondTipRestartsIt()
        {
            // The first tip would close at 0.3 s. The second tip, shown at 0.2 s with 0.5 s, is
            // still open at 0.4 s, so each tip restarts the closing timer.
            var tips = Tips();
            var group = tips.GetComponent<CanvasGroup>();
            tips.ShowTips("first", 0.3f);
            Assert.Equal("first", tips.tipsText.text);
            RunFor(0.2f);
            tips.ShowTips("second", 0.5f);
            RunFor(0.2f);
            Assert.True(group.interactable);
            Assert.Equal("second", tips.tipsText.text);
            // The window stops being interactable before its alpha reaches 0, which is why the two
            // conditions are awaited one after the other.
            Assert.True(EngineLoop.RunUntil(() => !group.interactable, 1));
            Assert.True(EngineLoop.RunUntil(() => group.alpha == 0f, 1));
        }

        [Fact]
        public void TipsShowAtAPositionAndAddLines()
        {
            var tips = Tips();
            // The Vector3 overload places the tip by setting the window's anchoredPosition3D.
            tips.ShowTips("here", new Vector3(10, 20, 0));
            Assert.True(((RectTransform)tips.transform).anchoredPosition3D == new Vector3(10, 20, 0));
            // AddTips appends the new text on its own line after a newline and keeps the window
            // open.
            tips.AddTips("more");
            Assert.Equal("here\nmore", tips.tipsText.text);
            Assert.True(tips.GetComponent<CanvasGroup>().interactable);
        }

        [Fact]
        public void EllipsisTipsGrowUntilCancelledOrReplaced()
        {
            var tips = Tips();
            var group = tips.GetComponent<CanvasGroup>();
            // The text grows by one "·" at a time; the first dot must appear within 1.5 s.
            tips.ShowDyEllipsisTipsNeedCancel("Loading");
            Assert.True(EngineLoop.RunUntil(() => tips.tipsText.text == "Loading·", 1.5f));
            // Cancelling closes the window at once, with no frame stepped.
            tips.CancelDyEllipsisTips();
            Assert.False(group.interactable);

            tips.ShowDyEllipsisTipsNeedCancel("Loading");
            // A normal tip replaces the growing text, and its 0.2 s timer closes the window. The
            // text stays "Done", so the ellipsis stops writing once it is replaced.
            tips.ShowTips("Done", 0.2f);
            Assert.True(EngineLoop.RunUntil(() => !group.interactable, 1));
            Assert.Equal("Done", tips.tipsText.text);
        }

        [Fact]
        public void ProgressWinShowsPercentAndClosesNearTheEnd()
        {
            // ProgressWin finds its tip text, TextMeshPro value label and slider by these child
            // names.
            var win = UI("ProgressWin", canvas, 0, 0);
            var tipsText = UI("TipsText", win.transform, 0, 50, typeof(Text)).GetComponent<Text>();
            var value = UI("ProgressValueText", win.transform, 0, 0, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            var slider = UI("ProgressSlider", win.transform, 0, -50, typeof(Slider)).GetComponent<Slider>();
            var progress = win.AddComponent<ProgressWin>();
            var group = win.GetComponent<CanvasGroup>();
            EngineLoop.Step();
            Assert.Equal(0f, group.alpha);

            // 0.42 shows the window, sets the slider to the raw value and writes it as a whole
            // percent: 0.42 gives "42%".
            progress.ShowProgress(0.42f);
            progress.SetTips("Keep holding");
            Assert.Equal(1f, group.alpha);
            Assert.Equal(0.42f, slider.value);
            Assert.Equal("42%", value.text);
            Assert.Equal("Keep holding", tipsText.text);
            // At 0.95 the label still updates to "95%" but the window is already hidden again.
            progress.ShowProgress(0.95f);
            Assert.Equal("95%", value.text);
            Assert.Equal(0f, group.alpha);
        }

        [Fact]
        public void SoundManagerPlaysOnItsEffectSource()
        {
            var click1 = Clip("click1");
            var click2 = Clip("click2");
            var sm = Sounds(click1, click2);
            var sources = sm.GetComponents<AudioSource>();
            // Success, fail and interactive sounds all go to the second AudioSource.
            sm.PlaySucess();
            Assert.Equal("success", sources[1].clip.name);
            Assert.True(sources[1].isPlaying);
            sm.PlayFail();
            Assert.Equal("fail", sources[1].clip.name);
            // Picks one of the interactive clips and plays it at the given pitch; the first source
            // keeps no clip.
            sm.PlayInteractiveAudioClip(1.5f);
            Assert.Contains(sources[1].clip, new[] { click1, click2 });
            Assert.Equal(1.5f, sources[1].pitch);
            Assert.Null(sources[0].clip);
            Assert.True(sm.gameObject.activeSelf);
        }

        [Fact]
        public void ShowOrHideBehavioursHideAndShowTheirObjects()
        {
            // A plain ShowOrHideBehavior, a GeneralWindow, a scale-and-alpha card, a scaling cube
            // and a lifting object are each checked for their hidden and shown end states.
            var plain = new GameObject("Plain").AddComponent<ShowOrHideBehavior>();
            var win = UI("Window", canvas, 0, 0);
            var winImage = UI("Image", win.transform, 0, 0, typeof(Image)).GetComponent<Image>();
            var window = win.AddComponent<GeneralWindow>();
            var card = UI("Card", canvas, 300, 0);
            var cardImage = UI("Image", card.transform, 0, 0, typeof(Image)).GetComponent<Image>();
            var scaleAlpha = card.AddComponent<UIShowOrHideViaScaleAlpha>();
            var cube = new GameObject("Cube");
            cube.transform.localScale = new Vector3(2, 2, 2);
            var scale = cube.AddComponent<ObjScaleBehavior>();
            var lift = new GameObject("Lift");
            lift.transform.position = new Vector3(5, 5, 5);
            var upDown = lift.AddComponent<ObjUpDownScaleBehavior>();
            EngineLoop.Step();
            // After one frame the GeneralWindow has hidden its object and dimmed its image to
            // alpha 0.1.
            Assert.False(win.activeSelf);
            Assert.Equal(0.1f, winImage.color.a);

            window.OpenWindow();
            Assert.True(win.activeSelf);
            Assert.Equal(1f, winImage.color.a);
            // Hide(true) deactivates at once, with no animation.
            plain.Hide(true);
            Assert.False(plain.gameObject.activeSelf);
            var behaviours = new ShowOrHideBehavior[] { window.myShowOrHideBehaviour, scaleAlpha, scale, upDown };
            // Shortens every animation to 0.2 s so the test finishes quickly.
            foreach (var b in behaviours) b.behaviorTime = 0.2f;
            window.CloseWindow();
            foreach (var b in behaviours.Skip(1)) b.Hide();
            Assert.True(EngineLoop.RunUntil(() => behaviours.All(b => !b.gameObject.activeSelf), 1));
            // Extra time after deactivation so the end values below have settled.
            RunFor(0.1f);
            Assert.Equal(0.1f, winImage.color.a);
            // The hidden end state of each behaviour: the card fades to alpha 0.6 and scale 0.8,
            // the cube shrinks to 0.1, and the lift drops 0.1 in y.
            Assert.Equal(0.6f, cardImage.color.a);
            Assert.True(card.transform.localScale == new Vector3(0.8f, 0.8f, 0.8f));
            Assert.True(cube.transform.localScale == new Vector3(0.1f, 0.1f, 0.1f));
            Assert.True(lift.transform.position == new Vector3(5, 4.9f, 5));

            plain.Show();
            Assert.True(plain.gameObject.activeSelf);
            // The scale-and-alpha card returns to alpha 1 and scale 1 at once on Show; the cube
            // and lift animate back over frames.
            foreach (var b in behaviours.Skip(1)) b.Show();
            Assert.True(behaviours.Skip(1).All(b => b.gameObject.activeSelf));
            Assert.Equal(1f, cardImage.color.a);
            Assert.True(card.transform.localScale == Vector3.one);
            // The result is not checked here; the two asserts after it do that.
            EngineLoop.RunUntil(() => cube.transform.localScale == new Vector3(2, 2, 2) && lift.transform.position == new Vector3(5, 5, 5), 1);
            Assert.True(cube.transform.localScale == new Vector3(2, 2, 2));
            Assert.True(lift.transform.position == new Vector3(5, 5, 5));
        }

        [Fact]
        public void ButtonSoundPlaysItsClipOrAnInteractiveOne()
        {
            var click = Clip("click");
            var sm = Sounds(click);
            var fx = sm.GetComponents<AudioSource>()[1];
            var button = UI("Button", canvas, 0, 0, typeof(Image), typeof(Button), typeof(ButtonSound));
            var sound = button.GetComponent<ButtonSound>();
            sound.soundAudioClip = Clip("own");
            // A button with its own clip plays that clip on the effect source.
            Click(button);
            Assert.Equal("own", fx.clip.name);
            // With no own clip, a click falls back to one of the SoundManager's interactive clips;
            // here the only one is "click".
            sound.soundAudioClip = null;
            Click(button);
            Assert.Same(click, fx.clip);
            // Cleared so that a click on the non-interactable button can be shown to play nothing.
            fx.clip = null;
            button.GetComponent<Button>().interactable = false;
            Click(button);
            Assert.Null(fx.clip);
        }

        [Fact]
        public void ButtonHighLighterPulsesUntilFlashOff()
        {
            var button = UI("Button", canvas, 0, 0, typeof(Image), typeof(Button)).GetComponent<Button>();
            var highlighter = button.gameObject.AddComponent<ButtonHighLighter>();
            // While flashing, the colour multiplier stays within 1..5 and takes more than three
            // distinct values in 0.3 s of wall-clock time, so it pulses rather than jumping once.
            highlighter.FlashOn(1f);
            var seen = new List<float>();
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < 0.3) { EngineLoop.Step(); seen.Add(button.colors.colorMultiplier); }
            Assert.All(seen, m => Assert.InRange(m, 1f, 5f));
            Assert.True(seen.Distinct().Count() > 3);
            // FlashOff puts the multiplier back to 1 at once, and it stays there over the
            // following frames.
            highlighter.FlashOff();
            Assert.Equal(1f, button.colors.colorMultiplier);
            EngineLoop.Run(5);
            Assert.Equal(1f, button.colors.colorMultiplier);

            highlighter.FlashOn(0.2f);
            sw.Restart();
            // A short flash ends by itself: after 0.5 s of wall-clock time the multiplier is back
            // at or below 1 with no FlashOff.
            Assert.True(EngineLoop.RunUntil(() => sw.Elapsed.TotalSeconds > 0.5 && button.colors.colorMultiplier <= 1f, 5));
            EngineLoop.Run(5);
            Assert.Equal(1f, button.colors.colorMultiplier);
        }

        [Fact]
        public void CanRemoveBtnShowsItsRemoveButtonAfterAHold()
        {
            var item = UI("Item", canvas, 0, 0, typeof(Image), typeof(Button));
            var remove = UI("RemoveBtn", item.transform, 200, 0, typeof(Image), typeof(Button));
            var removable = item.AddComponent<CanRemoveBtn>();
            // The remove button is hidden as soon as CanRemoveBtn is added, before any frame runs.
            Assert.False(remove.activeSelf);

            // A 0.3 s hold followed by release does not reveal the remove button.
            Press(item);
            RunFor(0.3f);
            Release();
            RunFor(1f);
            Assert.False(remove.activeSelf);

            var sw = Stopwatch.StartNew();
            Press(item);
            Assert.True(EngineLoop.RunUntil(() => remove.activeSelf, 2));
            // The remove button appears only after more than 1.2 s of wall-clock hold, and within
            // 2 s.
            Assert.True(sw.Elapsed.TotalSeconds > 1.2);
            Release();
            // After the long hold, the remove button becomes the selected object and the item
            // itself stops being interactable.
            Assert.Same(remove, EventSystem.current.currentSelectedGameObject);
            Assert.False(item.GetComponent<Button>().interactable);

            // Leaving edit mode hides the remove button and makes the item clickable again.
            removable.CancelEditMode();
            Assert.False(remove.activeSelf);
            Assert.True(item.GetComponent<Button>().interactable);
        }

        [Fact]
        public void RepeatButtonClicksEveryFrameAfterAHalfSecondHold()
        {
            var button = UI("Repeat", canvas, 0, 0, typeof(Image), typeof(Button), typeof(RepeatButton));
            int clicks = 0;
            button.GetComponent<Button>().onClick.AddListener(() => clicks++);
            var sw = Stopwatch.StartNew();
            EngineLoop.Step();
            Press(button);
            // The first repeated click comes only after more than 0.5 s of holding.
            Assert.True(EngineLoop.RunUntil(() => clicks > 0, 3));
            Assert.True(sw.Elapsed.TotalSeconds > 0.5);
            EngineLoop.Run(4);
            // Four more frames raise the count from 1 to 5, so there is one click per frame.
            Assert.Equal(5, clicks);
            Release();
            EngineLoop.Run(3);
            // Releasing adds exactly one click, and later frames add none.
            Assert.Equal(6, clicks);
        }

        [Fact]
        public void OnDeselectActionBtnClicksWhenDeselected()
        {
            var button = UI("Field", canvas, 0, 0, typeof(Image), typeof(Button), typeof(OnDeselectActionBtn));
            int clicks = 0;
            button.GetComponent<Button>().onClick.AddListener(() => clicks++);
            // An ordinary click counts once and leaves the button selected.
            Click(button);
            Assert.Equal(1, clicks);
            Assert.Same(button, EventSystem.current.currentSelectedGameObject);
            // Pressing on empty screen at (10,10) deselects the button, and deselection fires
            // onClick a second time.
            Input.SetMousePosition(new Vector3(10, 10, 0));
            Input.SetMouseButton(0, true);
            EngineLoop.Step();
            Release();
            Assert.Equal(2, clicks);
            Assert.Null(EventSystem.current.currentSelectedGameObject);
        }

        [Fact]
        public void UpdateLayoutUndoesTheParentScaleOnItsChildren()
        {
            var parent = new GameObject("Layout");
            // Each child's scale is divided, axis by axis, by the parent's. For a with scale 1 and
            // parent (2,4,1) this gives (0.5,0.25,1); for b at (2,2,3) it gives (1,0.5,3).
            parent.transform.localScale = new Vector3(2, 4, 1);
            var a = new GameObject("A").transform;
            var b = new GameObject("B").transform;
            a.SetParent(parent.transform, false);
            b.SetParent(parent.transform, false);
            b.localScale = new Vector3(2, 2, 3);
            parent.AddComponent<UpdateLayout>();
            EngineLoop.Step();
            Assert.True(a.localScale == new Vector3(0.5f, 0.25f, 1));
            Assert.True(b.localScale == new Vector3(1, 0.5f, 3));
        }

        [Fact]
        public void InitializeCanvasManagerHidesItsObjectsAtStart()
        {
            var panels = new[] { UI("Splash", canvas, 0, 0), UI("Help", canvas, 0, 0) };
            canvas.gameObject.AddComponent<InitializeCanvasManager>().hidenGameObjectsAfterInitialized = panels;
            // Adding the manager alone hides nothing; the listed objects are deactivated on the
            // first frame.
            Assert.True(panels.All(p => p.activeSelf));
            EngineLoop.Step();
            Assert.True(panels.All(p => !p.activeSelf));
        }
    }
}
