/*
 * Exercises the display components that put text, textures, files, prefab clones, layouts and
 * XML-driven instances into a scene, using real files written to a fresh temporary folder and a
 * loopback HTTP server for remote images. Each test builds its targets with the base class
 * helpers, drives a component through direct calls, persistent UnityEvent listeners or the Wire
 * helper, then steps the engine loop until asynchronous loads finish. A Watch probe records start
 * and end entries around each show, so its Text string pins down how many shows began and
 * completed and what the probed value was at each point. Files are resolved against the folder
 * either through a WormholeSrc parent whose main path sits in that folder, or through absolute
 * paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TMPro;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Video;
using Wormhole;
using Xunit;

namespace SpacePlayer.Tests
{
    /// <summary>Receives the XML template's TransformOrder message (method named after the node).</summary>
    public class OrderReceiver : MonoBehaviour
    {
        /// <summary>
        /// Keeps the last value delivered through order, so a test can read what an XML
        /// TransformOrder node sent.
        /// </summary>
        public string got;
        public void order(string value) => got = value;
    }

    /// <summary>Displays that load files, images (local and http), prefabs and layouts.</summary>
    public class WormholeDisplayMediaTests : DisplaySceneTest
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "wormhole-disp-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs the base cleanup first, then removes the whole temporary folder with everything the
        /// tests wrote into it; the existence check keeps a test that wrote nothing from throwing
        /// here.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        /// <summary>
        /// Writes bytes to a path relative to the temporary folder, creating any missing subfolders
        /// first, and returns the full path so tests can pass it as an absolute path or URL.
        /// </summary>
        string Write(string rel, byte[] bytes)
        {
            string path = Path.Combine(dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }
        /// <summary>
        /// Text overload; stores the string as UTF-8 bytes through the byte overload.
        /// </summary>
        string Write(string rel, string text) => Write(rel, Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// Fully opaque primary colours, compared exactly against decoded pixels, so the alpha of 1
        /// must match what PNG decoding returns.
        /// </summary>
        static readonly Color Red = new Color(1, 0, 0, 1), Green = new Color(0, 1, 0, 1), Blue = new Color(0, 0, 1, 1);

        /// <summary>
        /// Builds a 2×2 texture filled with one colour and encodes it as PNG; every pixel is the
        /// same, so reading any single pixel after a load identifies which file was shown.
        /// </summary>
        static byte[] Png(Color c)
        {
            var t = new Texture2D(2, 2);
            t.SetPixels(Enumerable.Repeat(c, 4).ToArray());
            return t.EncodeToPNG();
        }

        /// <summary>
        /// Builds a minimal PCM WAV in memory: a RIFF header whose size is 36 plus the data length,
        /// a 16-byte fmt chunk for one channel at 8000 Hz with 16-bit samples, then a data chunk.
        /// For 16000 samples the data is 32000 bytes, which plays for two seconds.
        /// </summary>
        static byte[] Wav(int samples)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // The RIFF size counts everything after its own field: the 4-byte WAVE tag, the
            // 24-byte fmt chunk and the 8-byte data header make 36, plus two bytes per sample.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // Format 1 is plain PCM; byte rate 16000 is 8000 samples per second times a 2-byte
            // block of one 16-bit channel.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples * 2);
            // Writes a rising ramp so the clip holds actual sample values; only the sample count
            // is checked later.
            for (int i = 0; i < samples; i++) w.Write((short)(i * 100));
            return ms.ToArray();
        }

        /// <summary>
        /// Reads the bottom-left pixel; the cast assumes the shown texture is a Texture2D, which
        /// holds for every image the loaders produce in these tests.
        /// </summary>
        static Color Pixel(Texture t) => ((Texture2D)t).GetPixel(0, 0);

        /// <summary>
        /// Creates the source object that gives relative directory types their base: with its main
        /// path set to main.xml inside the temporary folder, children that resolve main-dir or
        /// inner paths look inside that folder.
        /// </summary>
        WormholeSrc Source()
        {
            var src = new GameObject("Src").AddComponent<WormholeSrc>();
            src.SetMainSrcPath(Path.Combine(dir, "main.xml"));
            return src;
        }

        /// <summary>A static file server on 127.0.0.1 (free port), as a web host of images would be.</summary>
        sealed class ImageServer : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            public readonly string Root;
            public ImageServer(Dictionary<string, byte[]> files)
            {
                // Binds a TCP listener to port 0 so the OS picks a free port, reads it and
                // releases it, then hands the same port to the HttpListener prefix.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Root = $"http://127.0.0.1:{port}/";
                listener.Prefixes.Add(Root);
                listener.Start();
                // Serves requests on a background task until the listener is closed; closing makes
                // GetContextAsync throw, which the catch turns into a quiet end of the loop.
                Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext ctx;
                        try { ctx = await listener.GetContextAsync(); } catch { return; }
                        // The request path without its leading slash is the dictionary key, so a
                        // URL ending in b.png serves the bytes stored under "b.png"; any other
                        // path gets a 404 with an empty body.
                        if (files.TryGetValue(ctx.Request.Url.AbsolutePath.TrimStart('/'), out var body))
                        {
                            ctx.Response.ContentType = "image/png";
                            await ctx.Response.OutputStream.WriteAsync(body);
                        }
                        else ctx.Response.StatusCode = 404;
                        // Closing each response ends the request so the loader sees a complete
                        // reply, whether an image or a 404.
                        ctx.Response.Close();
                    }
                });
            }
            /// <summary>
            /// Closing the listener stops the serving loop, which is why the test holds the server
            /// in a using declaration.
            /// </summary>
            public void Dispose() => listener.Close();
        }

        // ---- text ----

        [Fact]
        public void StringIntFloatToText_WritesEveryCarrier_CutsStrings_FormatsFloats_FindsChildCarrier()
        {
            // One display writes to all three text carriers at once; stringMaxLength 4 cuts
            // strings and floatLength 3 sets the decimals for floats.
            var tmp = Make<TextMeshProUGUI>("Tmp");
            var ui = Make<Text>("Ui");
            var mesh = new GameObject("Mesh").AddComponent<TextMesh>();
            var d = Make<DispStringIntFloatToTextComponent>("Label", x => { x.targetTMPText = tmp; x.targetUIText = ui; x.targetTextMesh = mesh; x.stringMaxLength = 4; x.floatLength = 3; });
            // The probe reads the TextMesh, so the log shows each value that carrier held before
            // and after every show.
            var p = Watch(d, () => mesh.text);
            // The adder yields 1 + 2.14159 = 3.14159, which with three decimals should display as
            // 3.142.
            var calc = Make<WmhCalPlusFloatsToFloat>("Calc", c => { c.augend = 1f; c.addend = 2.14159f; });
            UnityEventTools.AddFloatPersistentListener(calc.drivingEventByResult, d.ShowFloat, 0f);
            // One engine step runs before the first call, so the newly made components are
            // started.
            EngineLoop.Step();

            calc.StartTransData();
            Assert.Equal("3.142", tmp.text);
            // "abcdef" is cut to its first four characters, and the same cut text reaches every
            // carrier.
            Wire<string>(d.ShowString).Invoke("abcdef");
            Assert.True(tmp.text == "abcd" && ui.text == "abcd" && mesh.text == "abcd");
            Wire<int>(d.ShowInt).Invoke(42);
            // Three shows, three start/end pairs: the float, the cut string and then the int 42
            // with no cutting or formatting.
            Assert.Equal("start= end=3.142 start=3.142 end=abcd start=abcd end=42", p.Text);

            // The badge has no text carrier of its own, so the attached display is expected to
            // find the TextMesh on its child.
            var label = new GameObject("Badge");
            var inner = new GameObject("Inner").AddComponent<TextMesh>();
            inner.transform.SetParent(label.transform, false);
            Attach<DispStringIntFloatToTextComponent>(label).ShowInt(7);
            Assert.Equal("7", inner.text);
        }

        [Fact]
        public void ParamDicItemToText_ShowsTheKeysValue_EmptyValueKeepsText_AutoRefreshFollows()
        {
            // The dictionary holds one real value and one empty one; the empty value checks that a
            // key whose value is empty leaves the shown text alone.
            var dic = Make<ParamDictionary>("Params", x => x.paramItems = new[] { new ParamDictionaryItem { key = "city", value = "Xi'an" }, new ParamDictionaryItem { key = "blank", value = "" } });
            var tmp = Make<TextMeshProUGUI>("City");
            var d = Attach<DispParamDicItemToTextComponent>(tmp.gameObject, x => x.targetParamKey = "city");
            var p = Watch(d, () => tmp.text);

            var click = new UnityEvent();
            // The void listener calls Show with no argument, so the display looks up its own
            // targetParamKey in the dictionary.
            UnityEventTools.AddVoidPersistentListener(click, d.Show);
            click.Invoke();
            d.targetParamKey = "blank";
            d.Show();
            // The second pair is start=Xi'an end=Xi'an: switching to the key with the empty value
            // still begins and ends a show but keeps the text.
            Assert.Equal("start= end=Xi'an start=Xi'an end=Xi'an", p.Text);

            d.targetParamKey = "city";
            // With autoRefresh on, a change to the dictionary value shows up after one engine step
            // without another Show call.
            d.autoRefresh = true;
            dic.paramItems[0].value = "Lhasa";
            EngineLoop.Step();
            Assert.Equal("Lhasa", tmp.text);
        }

        [Fact]
        public void TxtFileToTextComponents_LinesFromMainDirFile_HeadOrTail_MissingFileKeepsTexts_TextAssetFirst()
        {
            // Mixed line endings: the text must split on both "\n" and "\r\n" into exactly three
            // lines, with no stray carriage return left on "two".
            Write("texts/lines.txt", "one\ntwo\r\nthree");
            var src = Source();
            var tmps = new TMP_Text[] { Make<TextMeshProUGUI>("T0"), Make<TextMeshProUGUI>("T1") };
            var meshes = Enumerable.Range(0, 3).Select(i => new GameObject("M" + i).AddComponent<TextMesh>()).ToArray();
            // WormholeOut with pathInDir reads texts/lines.txt inside the temporary folder through
            // the Source parent; two TMP targets and three TextMesh targets take lines by
            // position.
            var d = Make<DispTxtFileToTextComponents>("Lines", x => { x.dirType = DirType.WormholeOut; x.pathInDir = "texts/lines.txt"; x.targetTMPTexts = tmps; x.targetTextMeshs = meshes; }, src.transform);
            var p = Watch(d, () => tmps[0].text);
            EngineLoop.Step();

            d.Show();
            // The second Show comes while the first file is still loading and is dropped, so only
            // one start/end pair appears.
            d.Show();                                        // refused while loading
            Assert.True(EngineLoop.RunUntil(() => p.log.Count == 2, 3f));
            // By default the head of the file is used: the two TMP targets take the first two
            // lines, while the three meshes take all three.
            Assert.Equal(new[] { "one", "two" }, tmps.Select(t => t.text));
            Assert.Equal(new[] { "one", "two", "three" }, meshes.Select(t => t.text));

            // Tail mapping: with two targets and three lines, the last two lines go to the
            // targets, giving "two" and "three".
            d.headIsPriority = false;
            d.ShowFile("texts/lines.txt");
            Assert.True(EngineLoop.RunUntil(() => p.log.Count == 4, 3f));
            Assert.Equal(new[] { "two", "three" }, tmps.Select(t => t.text));

            // A missing file still completes a show, adding a start/end pair, yet every target
            // keeps its previous line.
            d.ShowFile("texts/none.txt");
            Assert.True(EngineLoop.RunUntil(() => p.log.Count == 6, 3f));
            Assert.Equal(new[] { "two", "three" }, tmps.Select(t => t.text));

            // A TextAsset takes precedence over the file path and loads at once, so no waiting
            // loop is needed before the assertions.
            d.txtAsset = new TextAsset("a\nb\nc");
            d.Show();
            Assert.Equal(new[] { "b", "c" }, tmps.Select(t => t.text));
            // Reading the pairs: head load one→two, tail load two→two, missing file two→two, asset
            // in tail mode two→b.
            Assert.Equal("start= end=one start=one end=two start=two end=two start=two end=b", p.Text);
        }

        [Fact]
        public void TxtFileToTextComponents_TailMappingSkipsTheFinalLineBreak()
        {
            var tmps = new TMP_Text[] { Make<TextMeshProUGUI>("T0"), Make<TextMeshProUGUI>("T1") };
            // The asset ends with a line break; tail mapping must not count an empty last line, or
            // the targets would get "two" and "".
            var d = Make<DispTxtFileToTextComponents>("Lines", x => { x.txtAsset = new TextAsset("one\ntwo\n"); x.headIsPriority = false; x.targetTMPTexts = tmps; });
            EngineLoop.Step();
            d.Show();
            Assert.Equal(new[] { "one", "two" }, tmps.Select(t => t.text));
        }

        // ---- textures ----

        [Fact]
        public void TextureToRendererUIImageRawImage_ShowTheTexture_ResetRestores()
        {
            // Two distinct textures told apart by name; orig is what each target held before, pic
            // is what is shown.
            var tex = new Texture2D(2, 2) { name = "pic" };
            var orig = new Texture2D(1, 1) { name = "orig" };
            var screen = Cube("Screen", Color.white);
            // The cube gets a URP Lit material whose _BaseMap slot is the one the renderer display
            // writes to.
            screen.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            screen.sharedMaterial.SetTexture("_BaseMap", orig);
            var toRenderer = Attach<DispTextureToRenderer>(screen.gameObject, x => x.targetTextureName = "_BaseMap");
            var image = Make<Image>("Icon");
            var origSprite = Sprite.Create(orig, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
            image.sprite = origSprite;
            var toImage = Attach<DispTextureToUIImage>(image.gameObject);
            var raw = Make<RawImage>("Raw");
            raw.texture = orig;
            var toRaw = Attach<DispTextureToUIRawImage>(raw.gameObject);
            // The probe reads the name of the texture in _BaseMap, so the log changes from orig to
            // pic.
            var p = Watch(toRenderer, () => screen.material.GetTexture("_BaseMap").name);

            Wire<Texture2D>(toRenderer.Show).Invoke(tex);
            Wire<Texture2D>(toImage.Show).Invoke(tex);
            Wire<Texture2D>(toRaw.Show).Invoke(tex);
            Assert.Equal("start=orig end=pic", p.Text);
            // The Image display wraps the texture in a new sprite covering the whole texture, so
            // the sprite's width equals the texture's width of 2.
            Assert.Same(tex, image.sprite.texture);
            Assert.Equal(2f, image.sprite.rect.width);
            Assert.Same(tex, raw.texture);

            // A slot name the material lacks leaves the current texture in place instead of adding
            // it.
            toRenderer.targetTextureName = "_Missing";        // the material has no such slot: nothing changes
            toRenderer.Show(orig);
            Assert.Same(tex, screen.material.GetTexture("_BaseMap"));

            toRenderer.targetTextureName = "_BaseMap";
            // Reset puts back what each target held before it was first shown: the orig texture in
            // the slot, the original sprite object and the original raw texture.
            toRenderer.Reset(); toImage.Reset(); toRaw.Reset();
            Assert.Same(orig, screen.material.GetTexture("_BaseMap"));
            Assert.Same(origSprite, image.sprite);
            Assert.Same(orig, raw.texture);
        }

        [Fact]
        public void TexturesDirectoryToRenderers_NewestFirstFromMainDirFolder_CachesTextures_SpareSlotsGetNullTextures()
        {
            // The pause gives b.png a later file time than a.png so sorting by time has a definite
            // order.
            Write("gallery/a.png", Png(Red));
            Thread.Sleep(30);
            Write("gallery/b.png", Png(Green));
            // A non-image file in the same folder must be left out, so only two textures load.
            Write("gallery/note.txt", "not an image");
            var src = Source();
            var spare = new Texture2D(1, 1) { name = "spare" };
            var wall = new GameObject("Wall").transform;
            wall.SetParent(src.transform, false);
            // Three cube renderers under the wall; with no explicit target set, the display
            // attached to the wall is expected to fill these children.
            var rs = Enumerable.Range(0, 3).Select(i => (Renderer)Cube("R" + i, Color.white, wall)).ToArray();
            var d = Attach<DispTexturesDirectoryToRenderers>(wall.gameObject, x =>
            {
                // Inner with middlePath "gallery" resolves to the gallery folder under the Source
                // parent's directory; newest first means b.png, then a.png.
                x.outDirType = DirType.Inner; x.middlePath = "gallery"; x.fileFilterType = FileFilterSortType.FromLatestToEarly;
                x.showAtStart = true; x.nullTextures = new[] { spare };
            });
            var p = Watch(d);

            // showAtStart triggers the load without a call; two log entries are one finished show.
            Assert.True(EngineLoop.RunUntil(() => p.log.Count == 2, 3f));
            Assert.Equal(Green, Pixel(rs[0].material.mainTexture));
            Assert.Equal(Red, Pixel(rs[1].material.mainTexture));
            // Only two images exist, so the third renderer gets the first entry of nullTextures.
            Assert.Same(spare, rs[2].material.mainTexture);
            var first = rs[0].material.mainTexture;

            d.fileFilterType = FileFilterSortType.FromEarliestToLate;
            d.Show();
            Assert.True(EngineLoop.RunUntil(() => p.log.Count == 4, 3f));
            Assert.Equal(Red, Pixel(rs[0].material.mainTexture));
            // Re-sorting oldest first puts the green texture in the second slot, and the very same
            // texture object shows that the loaded file was reused from a cache, not decoded
            // again.
            Assert.Same(first, rs[1].material.mainTexture);

            // Points at a folder that does not exist; the show still completes, the folder gets
            // created and the spare texture fills the slot.
            var empty = Make<DispTexturesDirectoryToRenderers>("Empty", x => { x.outDirType = DirType.Absolute; x.middlePath = Path.Combine(dir, "none"); x.target = new[] { rs[2] }; x.nullTextures = new[] { spare }; x.showAtStart = true; });
            // Clearing the slot first proves the spare texture is set by this second display.
            rs[2].material.mainTexture = null;
            var pe = Watch(empty);
            Assert.True(EngineLoop.RunUntil(() => pe.log.Count == 2, 3f));
            Assert.True(Directory.Exists(Path.Combine(dir, "none")));
            Assert.Same(spare, rs[2].material.mainTexture);
        }

        [Fact]
        public void TextureUrlsToRenderers_LoadsFilesAndHttpUrls_ReplacesOrShiftsBack_ResetReloads()
        {
            // One local file and two images on the loopback server, so both file paths and http
            // URLs are covered.
            string a = Write("img/a.png", Png(Red));
            using var server = new ImageServer(new Dictionary<string, byte[]> { ["b.png"] = Png(Green), ["c.png"] = Png(Blue) });
            var wall = new GameObject("Wall").transform;
            var rs = Enumerable.Range(0, 3).Select(i => (Renderer)Cube("R" + i, Color.white, wall)).ToArray();
            // Replace mode: newTextureWillAdd false means the given paths map onto the renderers
            // from the first slot on.
            var d = Attach<DispTextureUrlsToRenderers>(wall.gameObject, x => { x.targetTexturePaths = new List<string> { a }; x.newTextureWillAdd = false; });
            var p = Watch(d);
            // Reads the colour of a slot, or the default colour when the slot holds no texture.
            Color At(int i) => rs[i].material.mainTexture == null ? default : Pixel(rs[i].material.mainTexture);

            Assert.True(EngineLoop.RunUntil(() => rs[0].material.mainTexture != null, 3f));     // Start loads the inspector's paths
            Assert.Equal(Red, At(0));
            var replaced = rs[0].material.mainTexture;

            // Several paths in one string, split on '|' and line breaks; the trailing newline must
            // not yield an empty extra path.
            Wire<string>(d.Show).Invoke(a + "|" + server.Root + "b.png\n");
            Assert.True(EngineLoop.RunUntil(() => p.log.Count == 2, 3f));
            Assert.Equal(new[] { Red, Green }, new[] { At(0), At(1) });
            // In replace mode, slots past the given paths get Unity's white texture.
            Assert.Same(Texture2D.whiteTexture, rs[2].material.mainTexture);
            // The texture loaded at Start for slot 0 was replaced by a fresh load of the same
            // file, and the old object is expected to be destroyed, which makes the Unity
            // reference compare equal to null.
            Assert.True(EngineLoop.RunUntil(() => replaced == null, 3f));                      // a replaced texture is destroyed
            var green = rs[1].material.mainTexture;

            // Add mode: a new texture goes into slot 0 and the existing ones shift one slot back,
            // the last one falling off.
            d.newTextureWillAdd = true;
            d.Show(server.Root + "c.png");
            Assert.True(EngineLoop.RunUntil(() => p.log.Count == 4, 3f));
            // Blue enters at the front and red and green move back; with three slots nothing is
            // dropped yet.
            Assert.Equal(new[] { Blue, Red, Green }, new[] { At(0), At(1), At(2) });

            // For a 404 the shift still happens, but the new front slot keeps its old texture, so
            // blue appears twice and green is pushed out.
            d.Show(server.Root + "missing.png");                    // 404: the slot keeps what it had, the show still ends
            Assert.True(EngineLoop.RunUntil(() => p.log.Count == 6, 3f));
            Assert.Equal(new[] { Blue, Blue, Red }, new[] { At(0), At(1), At(2) });
            // The texture shifted off the end is destroyed as well.
            Assert.True(EngineLoop.RunUntil(() => green == null, 3f));                         // and so is one shifted out

            foreach (var r in rs) r.material.mainTexture = null;
            // Reset reloads the remembered path list front to back: the missing URL leaves slot 0
            // empty, then c and a.
            d.Reset();                                              // reloads the kept paths: missing, c, a
            Assert.True(EngineLoop.RunUntil(() => rs[2].material.mainTexture != null, 3f));
            Assert.Equal(new[] { default, Blue, Red }, new[] { At(0), At(1), At(2) });
        }

        // ---- prefabs and layout ----

        [Fact]
        public void IntToPrefabCountSpawn_SpawnsClonesInGrid_CapsAtMax_DeltaAddsOrRemoves()
        {
            // A hidden cube serves as the prototype; the clones must come out active even though
            // it is inactive.
            var ball = Cube("Ball", Color.white);
            ball.gameObject.SetActive(false);
            // At most five clones, two per row, aligned from the top-left so cells grow right and
            // down.
            var d = Make<DispIntToPrefabCountSpawn>("Balls", x => { x.targetPrefab = ball.transform; x.maxCount = 5; x.maxInARow = 2; x.alignType = AlignType.TopLeft; });
            var p = Watch(d, () => d.transform.childCount.ToString());
            var toInt = Make<WmhFloatToInt>("ToInt");
            // Float-to-int conversion feeds Show through a persistent int listener, so 3f should
            // spawn three clones.
            UnityEventTools.AddIntPersistentListener(toInt.drivingEventByIntOut, d.Show, 0);
            EngineLoop.Step();

            toInt.StartTransData(3f);
            Assert.Equal("start=0 end=3", p.Text);
            var kids = Enumerable.Range(0, 3).Select(i => d.transform.GetChild(i)).ToArray();
            Assert.All(kids, k => Assert.True(k.gameObject.activeSelf));
            // Cells are one unit wide for a unit cube: cell centres at x 0.5 and 1.5, and the
            // third clone starts the next row at y -1.5.
            Near(new Vector3(0.5f, -0.5f, 0), kids[0].localPosition);
            Near(new Vector3(1.5f, -0.5f, 0), kids[1].localPosition);
            Near(new Vector3(0.5f, -1.5f, 0), kids[2].localPosition);

            // Asking for nine is capped at maxCount five.
            d.Show(9);
            // Destroyed clones stay in childCount until the end of the frame, so a step is needed
            // before counting.
            EngineLoop.Step();
            Assert.Equal(5, d.transform.childCount);
            d.showAsDelta = true;
            // In delta mode, -2 removes two clones from the current five.
            d.Show(-2);
            EngineLoop.Step();
            Assert.Equal(3, d.transform.childCount);

            // A prototype of size 2 that is hidden must still be measured by its real size, giving
            // cells two units wide with centres at 1 and 3.
            var crate = Cube("Crate", Color.white, null, 2f);         // a hidden prototype is laid out by its real size
            crate.gameObject.SetActive(false);
            var crates = Make<DispIntToPrefabCountSpawn>("Crates", x => { x.targetPrefab = crate.transform; x.maxInARow = 2; x.maxCount = 2; x.alignType = AlignType.TopLeft; });
            crates.Show(2);
            Near(new Vector3(1, -1, 0), crates.transform.GetChild(0).localPosition);
            Near(new Vector3(3, -1, 0), crates.transform.GetChild(1).localPosition);
        }

        [Fact]
        public void IntToPrefabNumSpawn_ClonesByIndexAtRefPose_DropsOldestOrStopsAtMax_HideDisablesRenderers()
        {
            var a = Cube("A", Red); a.gameObject.SetActive(false);
            var b = Cube("B", Green); b.gameObject.SetActive(false);
            var spot = new GameObject("Spot").transform;
            spot.position = new Vector3(1, 2, 3); spot.localScale = Vector3.one * 2;
            // Two prototypes chosen by index, placed at the pose of spot; at most two clones, and
            // the oldest is removed when a third arrives.
            var d = Make<DispIntToPrefabNumSpawn>("Spawner", x => { x.targetPrefabs = new[] { a.transform, b.transform }; x.refTransform = spot; x.maxCount = 2; x.deleteWhenOverMax = true; });
            var p = Watch(d, () => d.transform.childCount.ToString());
            var show = Wire<int>(d.Show);

            // Indices 0, 1, 0 make A, B, A; the limit of two drops the first A, leaving B then A.
            show.Invoke(0); show.Invoke(1); show.Invoke(0);
            // The dropped clone is only gone after the frame ends, hence the step before reading
            // children.
            EngineLoop.Step();
            Assert.Equal(new[] { "B(Clone)", "A(Clone)" }, Enumerable.Range(0, 2).Select(i => d.transform.GetChild(i).name));
            // The newest clone copies the world position and the scale of the reference transform.
            Near(new Vector3(1, 2, 3), d.transform.GetChild(1).position);
            Near(Vector3.one * 2, d.transform.GetChild(1).localScale);
            // Index 5 has no prototype: the show starts and ends with the count unchanged at two.
            show.Invoke(5);
            Assert.Equal(2, d.transform.childCount);
            // With deleteWhenOverMax off, a new clone at the limit is refused rather than dropping
            // the oldest, so B stays first.
            d.deleteWhenOverMax = false;
            show.Invoke(1);
            EngineLoop.Step();
            Assert.Equal("B(Clone)", d.transform.GetChild(0).name);
            // Counts read as 0→1, 1→2, 2→3 before the drop, then two shows that leave two clones.
            Assert.Equal("start=0 end=1 start=1 end=2 start=2 end=3 start=2 end=2 start=2 end=2", p.Text);

            // Hide turns off renderers of the first clone without removing it.
            d.Hide(0);
            Assert.False(d.transform.GetChild(0).GetComponent<Renderer>().enabled);
            // Reset removes every clone; the removal shows only after the frame ends.
            d.Reset();
            EngineLoop.Step();
            Assert.Equal(0, d.transform.childCount);
        }

        [Fact]
        public void TransformsToRowRank_LaysActiveChildrenInCells_OnEnableAndOnChildChanges_FitScale()
        {
            var shelf = new GameObject("Shelf").transform;
            // Four empty children, the last made inactive so the layout must skip it.
            var kids = Enumerable.Range(0, 4).Select(i => { var t = new GameObject("C" + i).transform; t.SetParent(shelf, false); return t; }).ToArray();
            kids[3].gameObject.SetActive(false);
            // Cells are 2×1×1, two per row from the top-left, so centres lie at x 1 and 3 and y
            // -0.5, -1.5, and so on; layout happens as soon as the component is attached.
            var d = Attach<DispTransformsToRowRank>(shelf.gameObject, x => { x.boundsSize = new Vector3(2, 1, 1); x.maxInARow = 2; x.alignType = AlignType.TopLeft; });
            Near(new Vector3(1, -0.5f, 0), kids[0].localPosition);
            Near(new Vector3(3, -0.5f, 0), kids[1].localPosition);
            Near(new Vector3(1, -1.5f, 0), kids[2].localPosition);
            var p = Watch(d);

            var added = new GameObject("C4").transform;
            added.SetParent(shelf, false);                          // OnTransformChildrenChanged
            // Parenting a new child relays out at once; it takes the fourth cell at (3, -1.5).
            Near(new Vector3(3, -1.5f, 0), added.localPosition);
            // Activating a child gives no child-change callback, so the next frame's check is what
            // includes it; by sibling order C3 comes before C4 and pushes C4 to the third row.
            kids[3].gameObject.SetActive(true);                     // picked up in LateUpdate
            EngineLoop.Step();
            Near(new Vector3(3, -1.5f, 0), kids[3].localPosition);
            Near(new Vector3(1, -2.5f, 0), added.localPosition);
            // Two layouts are logged: the new child and the activated one.
            Assert.Equal("start end start end", p.Text);

            var box = new GameObject("Box").transform;
            var big = Cube("Big", Color.white, box, 4f);
            // forceFixToSpace scales a child to fit the cell: a 4-unit cube in a 2×1×1 cell takes
            // the smallest ratio, 1/4, so it fits on every axis, and MiddleCenter puts it at the
            // origin.
            Attach<DispTransformsToRowRank>(box.gameObject, x => { x.boundsSize = new Vector3(2, 1, 1); x.forceFixToSpace = true; x.alignType = AlignType.MiddleCenter; });
            Near(Vector3.one * 0.25f, big.transform.localScale);
            Near(Vector3.zero, big.transform.localPosition);
        }

        [Fact]
        public void TransformsToShowHide_TogglesRenderersCollidersVideoAudio_SkipsExcluded_ResetRestores()
        {
            var stage = new GameObject("Stage");
            var screen = Cube("Screen", Color.white, stage.transform);
            var col = screen.gameObject.AddComponent<BoxCollider>();
            var video = screen.gameObject.AddComponent<VideoPlayer>();
            // The video and audio are started so the test can see Hide stop them and Switch start
            // them again.
            video.url = "file:///show.mp4"; video.Play();
            var audio = screen.gameObject.AddComponent<AudioSource>();
            audio.clip = AudioClip.Create("hum", 80000, 1, 8000, false); audio.Play();
            var logo = Cube("Logo", Color.white, stage.transform);
            // The logo is excluded, so its renderer must stay on through every call.
            var d = Attach<DispTransformsToShowHide>(stage, x => x.excludeTransforms = new[] { logo.transform });
            var p = Watch(d, () => screen.enabled.ToString());

            d.Hide();
            // Hide turns off renderer and collider and stops video and audio for every child
            // except excluded ones.
            Assert.False(screen.enabled || col.enabled || video.isPlaying || audio.isPlaying);
            Assert.True(logo.enabled);
            // Switch flips from hidden to shown, bringing everything back including playback.
            d.Switch();
            Assert.True(screen.enabled && col.enabled && video.isPlaying && audio.isPlaying);
            d.Switch();
            Assert.False(screen.enabled);
            // Reset returns to the shown state captured first, so the renderer is on and audio
            // plays again.
            d.Reset();
            Assert.True(screen.enabled && audio.isPlaying);
            // Four shows: hide, switch on, switch off, reset, each logged with the screen
            // renderer's enabled flag.
            Assert.Equal("start=True end=False start=False end=True start=True end=False start=False end=True", p.Text);
        }

        [Fact]
        public void TransformToTarget_SnapsOrTweensPoseToReference_ResetRestores()
        {
            var mover = new GameObject("Mover");
            var refT = new GameObject("Ref").transform;
            refT.position = new Vector3(1, 2, 3); refT.rotation = Quaternion.Euler(0, 90, 0); refT.localScale = Vector3.one * 2;
            // Rotation and scale alignment are on, so the mover takes the reference's full pose,
            // not only its position.
            var d = Attach<DispTransformToTarget>(mover, x => { x.alignRot = true; x.alignScale = true; });
            var p = Watch(d, () => V(mover.transform.position));
            var click = new UnityEvent();
            // The persistent object listener passes refT to Show on every click.
            UnityEventTools.AddObjectPersistentListener<Transform>(click, d.Show, refT);

            // With no duration set the move is a snap, finished before Invoke returns.
            click.Invoke();
            Near(refT.position, mover.transform.position);
            Near(new Vector3(0, 90, 0), mover.transform.eulerAngles);
            Near(Vector3.one * 2, mover.transform.localScale);
            // Reset restores the pose held before the first Show: origin and unit scale.
            d.Reset();
            Near(Vector3.zero, mover.transform.position);
            Near(Vector3.one, mover.transform.localScale);

            d.duration = 0.2f;
            click.Invoke();
            // With a duration the end entry is missing right after the click: the tween has
            // started but not finished.
            Assert.Equal("start=(0.00, 0.00, 0.00) end=(1.00, 2.00, 3.00) start=(0.00, 0.00, 0.00)", p.Text);
            Assert.True(EngineLoop.RunUntil(() => p.log.Count == 4, 3f));
            Near(refT.position, mover.transform.position);
            Near(Vector3.one * 2, mover.transform.localScale);

            d.Reset();
            // A one-second tween is started, stepped once, then Reset before it can end.
            d.duration = 1f;                                        // longer than any one frame on a loaded machine
            click.Invoke();
            EngineLoop.Step();
            // Reset must stop the running tween; otherwise it would keep moving the mover and log
            // an end.
            d.Reset();                                              // kills the tween
            EngineLoop.RunUntil(() => false, 1.2f);
            Near(Vector3.zero, mover.transform.position);
            // Five entries: the earlier four plus the start of the killed tween, with no end
            // added.
            Assert.Equal(5, p.log.Count);

            var other = new GameObject("Other").transform;
            other.position = new Vector3(5, 0, 0);
            // Naming another object switches which transform later shows move; the mover is left
            // where it is.
            d.TargetTransformName = "Other";                        // drives that object from the next Show on
            d.duration = 0f;
            click.Invoke();
            Near(refT.position, other.position);
            Near(Vector3.zero, mover.transform.position);
            d.Reset();
            // Reset restores the named object to its own earlier pose, (5, 0, 0).
            Near(new Vector3(5, 0, 0), other.position);
        }

        [Fact]
        public void TransformToFollow_KeepsPlaneOffsetFromTargetAndLooksAtIt_StopAndReset()
        {
            var car = new GameObject("Car").transform;
            car.position = new Vector3(10, 0, 0);
            // Follows the object named Car with offset (0, 2, -5); speed 0 is expected to place
            // the camera exactly at the offset each frame.
            var cam = Make<DispTransformToFollow>("Cam", x => { x.targetFollowedTransformName = "Car"; x.posOffset = new Vector3(0, 2, -5); x.speed = 0; });
            EngineLoop.Run(2);
            Near(new Vector3(10, 2, -5), cam.transform.position);
            // Looking at the car from (10, 2, -5) gives the direction (0, -2, 5) toward (10, 0,
            // 0), normalized.
            Near(new Vector3(0, -2, 5).normalized, cam.transform.forward);

            car.position = new Vector3(20, 0, 0);
            EngineLoop.Step();
            Near(new Vector3(20, 2, -5), cam.transform.position);
            // Stop freezes the camera; the car moving to x 30 no longer moves it.
            cam.Stop();
            car.position = new Vector3(30, 0, 0);
            EngineLoop.Step();
            Near(new Vector3(20, 2, -5), cam.transform.position);

            var bike = new GameObject("Bike").transform;
            bike.position = new Vector3(0, 0, 50);
            var p = Watch(cam);
            UnityEvent go = new UnityEvent();
            // Show with a transform switches the followed object to the bike: (0, 0, 50) plus the
            // offset is (0, 2, 45).
            UnityEventTools.AddObjectPersistentListener<Transform>(go, cam.Show, bike);
            go.Invoke();
            EngineLoop.Step();
            Near(new Vector3(0, 2, 45), cam.transform.position);
            Assert.Equal("start end", p.Text);
            // Reset puts the camera back at its starting position, the origin.
            cam.Reset();
            EngineLoop.Step();
            Near(Vector3.zero, cam.transform.position);

            // Setting the name and calling Show with no argument resumes following the car, now at
            // x 30.
            cam.TargetTransformName = "Car";                        // back to the car by name
            cam.Show();
            EngineLoop.Step();
            Near(new Vector3(30, 2, -5), cam.transform.position);
        }

        // ---- file groups ----

        [Fact]
        public void FileGroupToStaticComponents_LoadsMainFileAndSuffixSiblings_MissingOneDeactivates_ResetHides()
        {
            // The main file is a dummy video; siblings share its name without extension plus a
            // suffix, such as video_intro.txt.
            Write("media/video.mp4", new byte[] { 0, 0, 0, 24 });
            Write("media/video_intro.txt", "Intro text");
            Write("media/video_icon.png", Png(Red));
            var src = Source();
            var player = new GameObject("Player").AddComponent<VideoPlayer>();
            var intro = new GameObject("Intro").AddComponent<TextMesh>();
            var icon = Make<RawImage>("Icon");
            var extra = new GameObject("Extra").AddComponent<TextMesh>();
            foreach (var c in new Component[] { player, intro, icon, extra }) c.gameObject.SetActive(false);
            // An empty suffix targets the main file itself; each other suffix is appended to the
            // main file name with its extension removed. The _missing.txt pair has no file behind
            // it.
            var d = Make<DispFileGroupToStaticComponentsGroup>("Group", x => x.suffixToGameObjectPairs = new[]
            {
                new SuffixToStaticGameObjectPair { suffixString = "", targetGameObject = player.gameObject },
                new SuffixToStaticGameObjectPair { suffixString = "_intro.txt", targetGameObject = intro.gameObject },
                new SuffixToStaticGameObjectPair { suffixString = "_missing.txt", targetGameObject = extra.gameObject },
                new SuffixToStaticGameObjectPair { suffixString = "_icon.png", targetGameObject = icon.gameObject },
            }, src.transform);
            // Same resolves the given path against the Source parent's directory, as the expected
            // player URL shows.
            d.targetDirType = DirType.Same;
            var p = Watch(d, () => intro.text);

            Wire<string>(d.ShowByPath).Invoke("media/video.mp4");
            Assert.True(EngineLoop.RunUntil(() => p.log.Count == 2, 3f));
            Assert.Equal("start= end=Intro text", p.Text);
            // The video URL is the full path with forward slashes.
            Assert.Equal(Path.Combine(dir, "media/video.mp4").Replace("\\", "/"), player.url);
            Assert.True(player.gameObject.activeSelf && player.isPlaying);
            Assert.Equal(Red, Pixel(icon.texture));
            // The target whose file is missing is deactivated, while the others are activated and
            // filled.
            Assert.False(extra.gameObject.activeSelf);

            // Reset hides every target of the group.
            d.Reset();
            Assert.False(player.gameObject.activeSelf || intro.gameObject.activeSelf || icon.gameObject.activeSelf);
        }

        [Fact]
        public void FileGroupToStaticComponents_ShowAgainWhileLoading_TheOldLoadLeavesTheTargetAlone()
        {
            Write("media/b.txt", "B text");
            var intro = new GameObject("Intro").AddComponent<TextMesh>();
            var d = Make<DispFileGroupToStaticComponentsGroup>("Group", x => x.suffixToGameObjectPairs = new[]
            {
                new SuffixToStaticGameObjectPair { suffixString = "", targetGameObject = intro.gameObject },
            });
            d.targetDirType = DirType.Absolute;

            // The first load fails because the file is missing; the second Show starts before it
            // finishes.
            d.ShowByPath(Path.Combine(dir, "media/a.txt"));            // missing: its load fails and would hide the target
            d.ShowByPath(Path.Combine(dir, "media/b.txt"));
            Assert.True(EngineLoop.RunUntil(() => intro.text == "B text", 3f));
            // Waits half a second for any late hide; the stale failed load must not deactivate a
            // target now owned by the newer load.
            EngineLoop.RunUntil(() => !intro.gameObject.activeSelf, 0.5f);
            Assert.True(intro.gameObject.activeSelf);
        }

        [Fact]
        public void FolderContentToStaticComponents_LoadsNamedFilesOfTheFolder_MissingFolderShowsNothing()
        {
            Write("gallery/intro.txt", "Welcome");
            Write("gallery/cover.png", Png(Green));
            var title = Make<TextMeshProUGUI>("Title");
            var cover = Cube("Cover", Color.white);
            // Each pair names a file inside the folder passed to ShowByPath and the object that
            // shows it: text for the TMP title, image for the cube.
            var d = Make<DispFolderContentToStaticComponentsGroup>("Folder", x =>
            {
                x.targetDirType = DirType.Absolute;
                x.fileNameToGameObjectPairs = new[]
                {
                    new FileNameToGameObjectPair { fileName = "intro.txt", targetGameObject = title.gameObject },
                    new FileNameToGameObjectPair { fileName = "cover.png", targetGameObject = cover.gameObject },
                };
            });
            var p = Watch(d);

            Wire<string>(d.ShowByPath).Invoke(Path.Combine(dir, "gallery"));
            Assert.True(EngineLoop.RunUntil(() => p.log.Count == 2, 3f));
            Assert.Equal("Welcome", title.text);
            Assert.Equal(Green, Pixel(cover.material.mainTexture));

            // A missing folder starts no show, so no new log entries appear even after several
            // frames.
            d.ShowByPath(Path.Combine(dir, "nowhere"));
            EngineLoop.Run(3);
            Assert.Equal("start end", p.Text);
            // Reset hides every paired target.
            d.Reset();
            Assert.False(title.gameObject.activeSelf || cover.gameObject.activeSelf);
        }

        [Fact]
        public void FolderContentToStaticComponents_ShowAgainWhileLoading_TheOldLoadLeavesTheTargetAlone()
        {
            Write("b/intro.txt", "B text");
            // Folder a exists but lacks intro.txt, so its load fails while folder b's load is
            // running.
            Directory.CreateDirectory(Path.Combine(dir, "a"));
            var title = Make<TextMeshProUGUI>("Title");
            var d = Make<DispFolderContentToStaticComponentsGroup>("Folder", x =>
            {
                x.targetDirType = DirType.Absolute;
                x.fileNameToGameObjectPairs = new[] { new FileNameToGameObjectPair { fileName = "intro.txt", targetGameObject = title.gameObject } };
            });

            // As with file groups, the older failed load must not hide the title after the newer
            // load filled it.
            d.ShowByPath(Path.Combine(dir, "a"));                    // no intro.txt: its load fails and would hide the target
            d.ShowByPath(Path.Combine(dir, "b"));
            Assert.True(EngineLoop.RunUntil(() => title.text == "B text", 3f));
            EngineLoop.RunUntil(() => !title.gameObject.activeSelf, 0.5f);
            Assert.True(title.gameObject.activeSelf);
        }

        // ---- XML template ----

        static T Template<T>(string name, Transform templates) where T : Component
        {
            // Parenting under an inactive templates object keeps the template from running its own
            // start logic while it serves only as a prototype.
            var go = new GameObject(name);
            go.transform.SetParent(templates, false);
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Maps an XML node name to a prototype, a kind of display and a parent for the instances,
        /// resolving paths against the main directory.
        /// </summary>
        static XMLNodePrefab Map(string node, ExtendSrcShowType type, Component prefab, Transform parent) =>
            new XMLNodePrefab { nodeName = node, xmlNodeTargetSrcShowType = type, typePrefab = prefab.transform, prefabsParent = parent, targetDirType = DirType.MainDirPath };

        [Fact]
        public void XmlTemplate_MediaNodesBecomeFilledInstances_ImagesTextsVideoAudioBundle()
        {
            Write("img/a.png", Png(Red));
            Write("texts/note.txt", "From a file");
            Write("media/s.wav", Wav(16000));
            Write("media/model.cab", new byte[] { 1, 2, 3 });
            var src = Source();
            var templates = new GameObject("Templates").transform;
            // The templates root is inactive so the prototypes stay dormant until cloned.
            templates.gameObject.SetActive(false);
            var content = new GameObject("Content").transform;
            var map = new[]
            {
                Map("pic", ExtendSrcShowType.Renderer, Cube("Pic", Color.white, templates), content),
                Map("icon", ExtendSrcShowType.UIImage, Template<Image>("Icon", templates), content),
                Map("raw", ExtendSrcShowType.UIRawImage, Template<RawImage>("Raw", templates), content),
                Map("title", ExtendSrcShowType.TextMesh, Template<TextMesh>("Title", templates), content),
                Map("note", ExtendSrcShowType.TMPText, Template<TextMeshProUGUI>("Note", templates), content),
                Map("caption", ExtendSrcShowType.UIText, Template<Text>("Caption", templates), content),
                Map("clip", ExtendSrcShowType.Video, Template<VideoPlayer>("Clip", templates), content),
                Map("sound", ExtendSrcShowType.Audio, Template<AudioSource>("Sound", templates), content),
                Map("model", ExtendSrcShowType.AssetBundle, Template<Transform>("Model", templates), content),
            };
            var d = Make<DispXmlTemplateItemToDynamicComponents>("Page", x => x.xmlNodePrefabList = map, src.transform);
            var p = Watch(d, () => content.childCount.ToString());
            // Nine mapped nodes and one unknown node; the unknown node must produce no instance.
            // The '@' prefix in note means the text comes from a file, while title and caption are
            // inline text.
            const string xml = "<page><pic>img/a.png</pic><icon>img/a.png</icon><raw>img/a.png</raw><title>Hello</title>"
                + "<note>@texts/note.txt</note><caption>Inline caption</caption><clip>media/v.mp4</clip>"
                + "<sound>media/s.wav</sound><model>media/model.cab</model><unknown>x</unknown></page>";

            Wire<string>(d.ShowContent).Invoke(xml);
            // Instances are created at once in node order, nine in total, even though their media
            // loads asynchronously.
            Assert.Equal("start=0 end=9", p.Text);
            // Gets the component of the instance at position i in document order.
            T Got<T>(int i) => content.GetChild(i).GetComponentInChildren<T>();
            // Waits until every asynchronous load has landed: audio clip, bundle child, file text,
            // raw texture, sprite and renderer texture.
            Assert.True(EngineLoop.RunUntil(() => Got<AudioSource>(7).clip != null && content.GetChild(8).childCount == 1
                && Got<TMP_Text>(4).text != "" && Got<RawImage>(2).texture != null && Got<Image>(1).sprite != null && Got<Renderer>(0).material.mainTexture != null, 3f));
            Assert.Equal(Red, Pixel(Got<Renderer>(0).material.mainTexture));
            Assert.Equal(Red, Pixel(Got<Image>(1).sprite.texture));
            Assert.Equal(Red, Pixel(Got<RawImage>(2).texture));
            Assert.Equal("Hello", Got<TextMesh>(3).text);
            Assert.Equal("From a file", Got<TMP_Text>(4).text);
            Assert.Equal("Inline caption", Got<Text>(5).text);
            // The video is given the path under the main directory as its URL and starts playing.
            Assert.Equal(Path.Combine(dir, "media/v.mp4"), Got<VideoPlayer>(6).url);
            Assert.True(Got<VideoPlayer>(6).isPlaying);
            // The WAV was built with 16000 samples, so the decoded clip must have the same count.
            Assert.Equal(16000, Got<AudioSource>(7).clip.samples);
            Assert.True(Got<AudioSource>(7).isPlaying);
            Assert.Equal("model(Clone)", content.GetChild(8).GetChild(0).name);

            // Keeps the material, textures and sprite made for the first page to check that they
            // are destroyed with their instances.
            var loaded = new UnityEngine.Object[] { Got<Renderer>(0).material, Got<Renderer>(0).material.mainTexture, Got<Image>(1).sprite, Got<Image>(1).sprite.texture, Got<RawImage>(2).texture };
            // New XML replaces the page: old instances go and the objects made for them are
            // destroyed by the end of the frame.
            d.ShowContent("<page><title>Next</title></page>");     // the instances go, and the images and materials made for them
            EngineLoop.Step();
            Assert.All(loaded, o => Assert.True(o == null));
        }

        [Fact]
        public void XmlTemplate_MessageNodesReachOrderWormholeAndNestedDisplay_HideReshowReset()
        {
            var templates = new GameObject("Templates").transform;
            templates.gameObject.SetActive(false);
            var orderT = Template<OrderReceiver>("Order", templates);
            var feedT = Template<WmhXmlContentToXmlNode>("Feed", templates);
            // The feed template carries a text display that receives the string of its node event.
            var feedText = Attach<DispStringIntFloatToTextComponent>(feedT.gameObject, x => x.targetTextMesh = feedT.gameObject.AddComponent<TextMesh>());
            // The event is keyed to the node path "title"; the test expects the text to be the
            // title element's XML.
            feedT.xmlNodeEvents = new[] { new XMLNodeEvent { targetXmlNodePath = "title", drivingEventByXMLNodeString = new UnityEvent<string>() } };
            UnityEventTools.AddPersistentListener(feedT.xmlNodeEvents[0].drivingEventByXMLNodeString, feedText.ShowString);
            var nameT = Template<TextMesh>("Name", templates);
            var cardT = Template<DispXmlTemplateItemToDynamicComponents>("Card", templates);
            // The nested card template is itself an XML display whose own map turns a name node
            // into a TextMesh clone.
            cardT.xmlNodePrefabList = new[] { new XMLNodePrefab { nodeName = "name", xmlNodeTargetSrcShowType = ExtendSrcShowType.TextMesh, typePrefab = nameT.transform } };
            var memoT = Template<WmhXmlContentToXmlNode>("Memo", templates);
            var content = new GameObject("Content").transform;
            var d = Make<DispXmlTemplateItemToDynamicComponents>("Scene", x =>
            {
                // One node of each message kind: order sends its text to a method named after the
                // node, feed hands its content to a node reader, card to a nested display, memo to
                // a node reader that keeps the whole node.
                x.xmlContent = "<scene><order>42</order><feed><title>Hi</title></feed><card><name>Ann</name></card><memo><a>1</a></memo></scene>";
                x.xmlNodePrefabList = new[]
                {
                    Map("order", ExtendSrcShowType.TransformOrder, orderT, content),
                    Map("feed", ExtendSrcShowType.WmhXMLNode, feedT, content),
                    Map("card", ExtendSrcShowType.DispXMLNode, cardT, content),
                    Map("memo", ExtendSrcShowType.TransformOrder, memoT, content),
                };
                // continueTransXmlNode passes the node including its own tags, which is why memo
                // gets "<memo><a>1</a></memo>" and not only its inner content.
                x.xmlNodePrefabList[3].continueTransXmlNode = true;
            });
            var p = Watch(d, () => content.childCount.ToString());

            d.Show();
            // TransformOrder calls the method named after the node on the instance, delivering the
            // inner text "42".
            Assert.Equal("42", content.GetChild(0).GetComponent<OrderReceiver>().got);
            Assert.Equal("<title>Hi</title>", content.GetChild(1).GetComponent<TextMesh>().text);
            Assert.Equal("Ann", content.GetChild(2).GetComponentInChildren<TextMesh>().text);
            Assert.Equal("<memo><a>1</a></memo>", content.GetChild(3).GetComponent<WmhXmlContentToXmlNode>().xmlContent);

            // Hide deactivates the instances but keeps them.
            d.Hide();
            Assert.All(Enumerable.Range(0, 4), i => Assert.False(content.GetChild(i).gameObject.activeSelf));
            var first = content.GetChild(0);
            // Showing the same XML again reuses the kept instances, reactivated, instead of
            // cloning new ones.
            d.Show();                                               // same content: the instances come back
            Assert.Equal(4, content.childCount);
            Assert.Same(first, content.GetChild(0));
            Assert.True(first.gameObject.activeSelf);
            Assert.Equal("start=0 end=4 start=4 end=4", p.Text);

            // Changing xmlContent makes the next Show rebuild: the old four instances are
            // destroyed by the end of the frame and one new one remains.
            d.xmlContent = "<scene><order>7</order></scene>";     // new XML set in the inspector: shown anew
            d.Show();
            EngineLoop.Step();
            Assert.Equal(1, content.childCount);
            Assert.Equal("7", content.GetChild(0).GetComponent<OrderReceiver>().got);

            // Reset destroys every instance, so the content is empty after the frame ends.
            d.Reset();
            EngineLoop.Step();
            Assert.Equal(0, content.childCount);
        }
    }
}
