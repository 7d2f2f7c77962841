/*
 * Tests the camera wormholes and the two WebCameraDataPort kinds against the scene's camera
 * device. Its 640x480 frames carry a moving 16-pixel white bar. CameraToImage wires a camera
 * wormhole's first texture to a RawImage, and TextureProbe records which events fired and where
 * the bar stood. The constructor captures every log message and Dispose removes that hook and
 * plugs the device back in, so a test that unplugs it does not affect later ones. Some checks read
 * internal port properties and call OpenPort by reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.UI;
using Wormhole;
using Xunit;
using CvCameraPort = Wormhole.CameraInter.WebCameraDataPort;

namespace SpacePlayer.Tests
{
    /// <summary>Receives the textures a camera wormhole drives and notes where the camera's moving white bar stood in row 0.</summary>
    public class TextureProbe : MonoBehaviour
    {
        /// <summary>
        /// Records event names in the order they arrive, so tests can check which one came last.
        /// </summary>
        public readonly List<string> calls = new List<string>();
        public readonly List<int> bars = new List<int>();
        public Texture2D got;
        public void First(Texture2D t) { calls.Add("first"); got = t; }
        /// <summary>
        /// FindIndex gives -1 when a frame has no white pixel; the distinct values show the bar
        /// moving between frames.
        /// </summary>
        public void Every(Texture2D t) { calls.Add("every"); got = t; bars.Add(Array.FindIndex(t.GetPixels(), c => c == Color.white)); }
        public void Last(Texture2D t) { calls.Add("last"); got = t; }
    }

    public class CameraTests : SceneTest
    {
        /// <summary>
        /// Holds every logged text for the device-missing assert.
        /// </summary>
        readonly ConcurrentQueue<string> log = new ConcurrentQueue<string>();
        readonly Application.LogCallback onLog;
        public CameraTests() { onLog = (text, stack, type) => log.Enqueue(text); Application.logMessageReceived += onLog; }
        public override void Dispose()
        {
            Application.logMessageReceived -= onLog;
            // Re-plugs the device that WithNoCameraDevicePortStaysClosedAndNoFrameIsShown unplugs.
            WebCamTexture.plugged = true;
            base.Dispose();
        }

        /// <summary>A 640x480 camera frame mirrored left to right: in a row, red falls from 639/640 to 0 except on the 16-pixel white bar.</summary>
        static void AssertMirroredFrame(Texture2D t, bool mirrored = true)
        {
            Assert.Equal((640, 480), (t.width, t.height));
            int white = 0;
            for (int x = 0; x < 640; x++)
            {
                // Row 100 is sampled; mirroring maps x to red (639 - x) / 640, so x 0 gives
                // 639/640.
                var c = t.GetPixel(x, 100);
                if (c == Color.white) white++;
                else Assert.Equal((mirrored ? 639 - x : x) / 640f, c.r, 4);
            }
            // The bar must appear whole in the sampled row.
            Assert.Equal(16, white);
        }

        /// <summary>A port's internal property, read as the wormholes read it.</summary>
        static object Internal(object port, string name) => port.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(port);

        (WmhCameraToTexture cam, RawImage image) CameraToImage()
        {
            // The RawImage's texture stays null until the wormhole's first-datum event shows a
            // frame.
            var cam = new GameObject("Cam").AddComponent<WmhCameraToTexture>();
            var image = new GameObject("Image").AddComponent<RawImage>();
            var disp = image.gameObject.AddComponent<DispTextureToUIRawImage>();
            UnityEventTools.AddObjectPersistentListener<Texture2D>(cam.drivingEventByFirstDatum, disp.Show, null);
            return (cam, image);
        }

        [Fact]
        public void CameraToTextureShowsOneMirroredFrameThenClosesTheCamera()
        {
            var (cam, image) = CameraToImage();
            EngineLoop.Step();
            var chosen = Internal(WebCameraDataPort.Instance, "webCamTexture");   // built by InitializePort for device 0
            Assert.NotNull(chosen);
            cam.StartTransData();
            // Starting transfer must reuse the texture built at initialisation rather than create
            // another.
            Assert.Same(chosen, Internal(WebCameraDataPort.Instance, "webCamTexture"));
            Assert.True(EngineLoop.RunUntil(() => image.texture != null, 2f));
            AssertMirroredFrame((Texture2D)image.texture);
            // After two more seconds the wormhole must have closed the camera on its own.
            EngineLoop.Run(2);
            Assert.False(WebCameraDataPort.Instance.IsOpen);
        }

        [Fact]
        public void CameraToJsonStartsWhatItsStartingEventIsWiredTo()
        {
            var json = new GameObject("Json").AddComponent<WmhCameraToJson>();
            var (cam, image) = CameraToImage();
            // Starting the JSON wormhole fires its starting event, which starts the texture
            // wormhole.
            UnityEventTools.AddVoidPersistentListener(json.startingEvent, cam.StartTransData);
            EngineLoop.Step();
            json.StartTransData();
            Assert.True(EngineLoop.RunUntil(() => image.texture != null, 2f));
        }

        [Fact]
        public void CameraStreamDrivesFirstEveryAndLastFrame()
        {
            var stream = new GameObject("Stream").AddComponent<WmhCameraToTextureStream>();
            var probe = new GameObject("Probe").AddComponent<TextureProbe>();
            UnityEventTools.AddObjectPersistentListener<Texture2D>(stream.drivingEventByFirstDatum, probe.First, null);
            UnityEventTools.AddObjectPersistentListener<Texture2D>(stream.drivingEventAllways, probe.Every, null);
            UnityEventTools.AddObjectPersistentListener<Texture2D>(stream.drivingEventByLastDatum, probe.Last, null);
            EngineLoop.Step();
            stream.StartTransData();
            // probe.got is set with no engine step, so the first-datum event fires inside
            // StartTransData.
            var first = probe.got;
            Assert.NotNull(first);
            EngineLoop.Run(6);
            // Every frame is written into the same texture object, while the bar positions show
            // its content changing.
            Assert.Same(first, probe.got);
            Assert.True(new HashSet<int>(probe.bars).Count >= 4, string.Join(",", probe.bars));

            stream.EndTransData();
            // EndTransData drives the last event on the same texture, which still holds a whole
            // mirrored frame.
            Assert.Equal("last", probe.calls[probe.calls.Count - 1]);
            Assert.Same(first, probe.got);
            AssertMirroredFrame(probe.got);
            int count = probe.calls.Count;
            EngineLoop.Run(3);
            // No events fire once transfer has ended, and the port is closed.
            Assert.Equal(count, probe.calls.Count);
            Assert.False(WebCameraDataPort.Instance.IsOpen);
        }

        [Fact]
        public void WithNoCameraDevicePortStaysClosedAndNoFrameIsShown()
        {
            WebCamTexture.plugged = false;
            var (cam, image) = CameraToImage();
            EngineLoop.Step();
            cam.StartTransData();
            // The condition never holds, so this just runs one second of frames.
            EngineLoop.RunUntil(() => false, 1f);
            Assert.Null(image.texture);
            Assert.False(WebCameraDataPort.Instance.IsOpen);
            // The exact message must have been logged through onLog.
            Assert.Contains("不存在可用的摄像头设备", log);
        }

        [Fact]
        public void APortAwakingClosesTheCameraTheEarlierPortLeftPlaying()
        {
            var stream = new GameObject("Stream").AddComponent<WmhCameraToTextureStream>();
            EngineLoop.Step();
            stream.StartTransData();
            // The stream wormhole's port sits on its own GameObject.
            var first = stream.GetComponent<WebCameraDataPort>();
            Assert.True(first.IsOpen);
            var second = new GameObject("Port").AddComponent<WebCameraDataPort>();
            // Adding a second port closes the earlier one at once and makes the new one the
            // instance.
            Assert.False(first.IsOpen);
            Assert.Same(second, WebCameraDataPort.Instance);

            var cv = new GameObject("CvCam").AddComponent<CvCameraPort>();
            cv.InitializePort(0, true, false);
            // OpenPort is called with false here, which leaves the renderer out of it.
            typeof(CvCameraPort).GetMethod("OpenPort", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cv, new object[] { false });
            Assert.True(cv.IsOpen);
            new GameObject("CvPort").AddComponent<CvCameraPort>();
            // The OpenCV port class follows the same rule for its own instances.
            Assert.False(cv.IsOpen);
        }

        [Fact]
        public void OpenCvPortMirrorsFramesOntoItsRenderer()
        {
            var go = new GameObject("CvCam");
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material(Shader.Find("Standard"));
            var port = go.AddComponent<CvCameraPort>();
            port.targetRenderer = renderer;
            port.InitializePort(0, true, false);
            // InitializePort chooses device 0 and takes its name.
            Assert.Equal("StandIn Camera", port.DeviceName);
            var chosen = Internal(port, "webCamTexture");
            // OpenPort is internal and nothing in the program calls it; the test calls it as the 001 wormholes call theirs.
            Action open = () => typeof(CvCameraPort).GetMethod("OpenPort", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(port, new object[] { true });
            open();
            Assert.Same(chosen, Internal(port, "webCamTexture"));
            EngineLoop.Run(3);
            Assert.True(port.IsOpen);
            // The renderer's material must display the mirrored result texture.
            Assert.Same(port.resultTex2D, renderer.material.mainTexture);
            AssertMirroredFrame(port.resultTex2D);
            // The original texture keeps camera order, and only the result is mirrored.
            AssertMirroredFrame(port.oriTex2D, false);

            port.ClosePort();
            Assert.False(port.IsOpen);
            // Closing clears the device name as well as IsOpen.
            Assert.Null(port.DeviceName);

            // unmirrored: opened, closed and opened again
            port.InitializePort(0, false, false);
            // The port must reopen after a close, even when initialised without mirroring.
            open();
            port.ClosePort();
            open();
            Assert.True(port.IsOpen);
        }
    }
}
