/*
 * Drives wormhole components through real files, XML and a local HTTP server, inside a scene run
 * by `EngineLoop`. Each test builds GameObjects and wires their `UnityEvent` outputs to probes or
 * UI with persistent listeners. It then runs frames until the probes fill or a limit of 3 to 5
 * runs out, and checks what arrived. The constructor points the engine's data, streaming and
 * persistent folders and `HOME` at fresh subfolders of one temporary folder. `Dispose` puts the
 * old values back and deletes that folder, so tests don't see each other's files.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.UI;
using Wormhole;
using Xunit;

namespace SpacePlayer.Tests
{
    /// <summary>File, XML and source wormholes; each test points the app's folders (and HOME) at a temporary folder it removes.</summary>
    public class WormholeFileTests : WormholeSceneTest
    {
        /// <summary>
        /// Indexed in step with `envSaved` and the constructor's `dirs` array: entry i is saved
        /// into `envSaved[i]` and set to `dirs[i]`, so all three must keep the same order and
        /// count.
        /// </summary>
        static readonly string[] envNames = { "UNITY_DATA_PATH", "UNITY_STREAMING_ASSETS_PATH", "UNITY_PERSISTENT_DATA_PATH", "HOME", "XDG_CONFIG_HOME" };
        /// <summary>
        /// Field initializers run before the constructor body, so these are the values from before
        /// the constructor overwrites the variables; a variable that was unset is saved as null.
        /// </summary>
        readonly string[] envSaved = envNames.Select(Environment.GetEnvironmentVariable).ToArray();
        /// <summary>
        /// A GUID in the name gives each test instance its own folder.
        /// </summary>
        readonly string tmp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wmh-" + Guid.NewGuid().ToString("N"))).FullName;

        public WormholeFileTests()
        {
            string[] dirs = { "App/Assets", "Streaming", "Persistent", "Home", "Home/.config" };
            // For example, `UNITY_DATA_PATH` becomes `<tmp>/App/Assets`, which is where the loose
            // text test writes `b.txt`.
            for (int i = 0; i < envNames.Length; i++) Environment.SetEnvironmentVariable(envNames[i], Directory.CreateDirectory(Path.Combine(tmp, dirs[i])).FullName);
        }

        public override void Dispose()
        {
            // The base teardown runs first; only then are the variables restored and the folder
            // with every file the test wrote removed.
            base.Dispose();
            for (int i = 0; i < envNames.Length; i++) Environment.SetEnvironmentVariable(envNames[i], envSaved[i]);
            Directory.Delete(tmp, true);
        }

        string Write(string path, string text)
        {
            // Creates any missing parent folders. The path is returned so a caller can reuse the
            // full path, as the absolute-path case does.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Only the size matters: later asserts read the texture width to tell which file landed in
        /// which item.
        /// </summary>
        static byte[] Png(int w, int h) => new Texture2D(w, h).EncodeToPNG();

        [Fact]
        public void TxtFileReadsTheAssetOrAFileUnderEachRoot()
        {
            var src = new GameObject("Space").AddComponent<WormholeSrc>();
            src.SetMainSrcPath(Path.Combine(tmp, "Space", "space.json"));
            Assert.Equal(Path.Combine(tmp, "Space"), src.GetMainDirPath());
            string rel = Path.Combine("texts", "a.txt");
            var roots = new (DirType type, string root)[]
            {
                (DirType.MainSourcePath, Path.Combine(tmp, "Space")), (DirType.StreamingAssets, Path.Combine(tmp, "Streaming")),
                (DirType.AppPersistantPath, Path.Combine(tmp, "Persistent")), (DirType.AppRootPath, Path.Combine(tmp, "App")),
                (DirType.Desktop, Environment.GetFolderPath(Environment.SpecialFolder.Desktop, Environment.SpecialFolderOption.DoNotVerify)),
                (DirType.Document, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify)), (DirType.Absolute, ""),
            };
            // Each root gets the same relative file, holding the text "来自 " plus its type, so the
            // received text shows which root was read.
            var probes = roots.Select(r =>
            {
                // Desktop and Documents come from the redirected `HOME`; this guards that no file
                // is written outside the temporary folder.
                if (r.root != "") Assert.StartsWith(tmp, r.root);
                var full = Write(Path.Combine(r.root == "" ? tmp : r.root, rel), "来自 " + r.type);
                var wmh = new GameObject("Txt" + r.type).AddComponent<WmhTxtFileToString>();
                // Only the main-source wormhole is parented under the `WormholeSrc`, so it
                // resolves `rel` against that source's folder, `<tmp>/Space`.
                if (r.type == DirType.MainSourcePath) wmh.transform.SetParent(src.transform);
                wmh.directoryType = r.type; wmh.pathInDir = r.type == DirType.Absolute ? full : rel; wmh.startAtBeginning = true;
                var p = NewProbe();
                UnityEventTools.AddStringPersistentListener(wmh.drivingEventByString, p.OnString, "");
                return p;
            }).ToList();
            // a static text asset, and the main-source type outside any WormholeSrc (the data folder then)
            var asset = new GameObject("Asset").AddComponent<WmhTxtFileToString>(); asset.txtAsset = new TextAsset("静态文本");
            var text = new GameObject("Label").AddComponent<Text>(); var label = text.gameObject.AddComponent<DispStringIntFloatToTextComponent>();
            UnityEventTools.AddStringPersistentListener(asset.drivingEventByString, label.ShowString, "");
            var loose = new GameObject("Loose").AddComponent<WmhTxtFileToString>(); loose.pathInDir = "b.txt";
            Write(Path.Combine(tmp, "App", "Assets", "b.txt"), "数据目录");
            var looseProbe = NewProbe();
            UnityEventTools.AddStringPersistentListener(loose.drivingEventByString, looseProbe.OnString, "");
            // One frame lets the `startAtBeginning` wormholes start on their own. The asset and
            // loose wormholes don't have that flag, so they are started by hand.
            EngineLoop.Step();
            asset.StartTransData(); loose.StartTransData();
            Assert.True(EngineLoop.RunUntil(() => probes.All(p => p.got.Count > 0) && looseProbe.got.Count > 0, 3));
            // Probes keep the order of `roots`, so each wormhole must have read the file from its
            // own root, not from another.
            Assert.Equal(roots.Select(r => "来自 " + r.type), probes.Select(p => p.Last));
            Assert.Equal("静态文本", text.text);
            Assert.Equal("数据目录", looseProbe.Last);
        }

        [Fact]
        public void XmlNodesFromAFileReachTheOrderedGameObjects()
        {
            var src = new GameObject("Space").AddComponent<WormholeSrc>();
            src.SetMainSrcPath(Path.Combine(tmp, "Space", "space.json"));
            Write(Path.Combine(tmp, "Space", "show.xml"), "<show><title>春</title><items><item id=\"1\">a</item><item id=\"2\">b</item></items></show>");
            var xml = new GameObject("Xml").AddComponent<WmhXmlContentToXmlNode>(); xml.transform.SetParent(src.transform);
            xml.xmlUrlInDirector = "show.xml"; xml.startAtBeginning = true;
            var order = new GameObject("Order").AddComponent<WmhXmlNodeToGameObjectOrder>();
            var byRef = NewProbe("Screen"); var byName = NewProbe("Board"); var title = NewProbe();
            order.gameObjectOrderWithXMLNodes = new[] { new GameObjectOrderWithXMLNode { gameObject = byRef.gameObject },
                new GameObjectOrderWithXMLNode { gameObjectName = "Board" } };
            xml.xmlNodeEvents = new[] { new XMLNodeEvent { targetXmlNodePath = "title" }, new XMLNodeEvent { targetXmlNodePath = "items/item[@id='2']" },
                new XMLNodeEvent { targetXmlNodePath = "missing" } };
            // The events are created before listeners are added, because
            // `AddStringPersistentListener` needs an existing event.
            foreach (var e in xml.xmlNodeEvents) e.drivingEventByXMLNodeString = new UnityEngine.Events.UnityEvent<string>();
            UnityEventTools.AddStringPersistentListener(xml.xmlNodeEvents[0].drivingEventByXMLNodeString, title.OnString, "");
            // The node with id 2 goes to the order component, which passes it to both targets: one
            // given by reference, one found by its name "Board".
            UnityEventTools.AddStringPersistentListener(xml.xmlNodeEvents[1].drivingEventByXMLNodeString, order.StartTransData, "");
            Assert.True(EngineLoop.RunUntil(() => title.got.Count > 0, 3));
            // The node arrives as its outer XML. The "missing" path has no listener, and the other
            // events must still fire.
            Assert.Equal("<title>春</title>", title.Last);
            Assert.Equal("<item id=\"2\">b</item>", byRef.Last);
            Assert.Equal("<item id=\"2\">b</item>", byName.Last);
            // Parses the given text right away: the assert follows with no frame run. This content
            // has no `items`, so `byName` keeps the earlier node.
            xml.StartTransData("<show><title>夏</title></show>");
            Assert.Equal("<title>夏</title>", title.Last);
            xml.SetXMLContent("<show><title>秋</title><items><item id=\"2\">c</item></items></show>");
            xml.StartTransData();
            // Exactly three titles: `SetXMLContent` alone emits nothing; only the next
            // `StartTransData()` parses the stored content.
            Assert.Equal(new object[] { "<title>春</title>", "<title>夏</title>", "<title>秋</title>" }, title.got);
            Assert.Equal("<item id=\"2\">c</item>", byName.Last);
        }

        /// <summary>An item template as a scene holds it: a button (its click wired to the wormhole with the item itself), an icon and an intro text.</summary>
        static (Transform container, Transform template) ItemTemplate<T>(T wmh, UnityEngine.Events.UnityAction<Transform> click) where T : WormHoleBase
        {
            var container = new GameObject("Content").transform;
            // The template sits inside the container, so item lookups filter it out; it is
            // deactivated so that only its clones are shown.
            var template = new GameObject("Template", typeof(Button)).transform; template.SetParent(container);
            new GameObject("Icon", typeof(RawImage)).transform.SetParent(template);
            new GameObject("Intro", typeof(Text)).transform.SetParent(template);
            // The click passes the template's own `Transform`. Because that reference is inside
            // the cloned hierarchy, `Instantiate` remaps it, so each clone passes itself.
            UnityEventTools.AddObjectPersistentListener(template.GetComponent<Button>().onClick, click, template);
            template.gameObject.SetActive(false);
            return (container, template);
        }

        [Fact]
        public void SubFilesBecomeClickableItemsWithTheirCompanions()
        {
            string dir = Path.Combine(tmp, "Streaming", "gallery");
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "Item1.png"), Png(3, 2));
            File.WriteAllBytes(Path.Combine(dir, "Item2.png"), Png(5, 4));
            Write(Path.Combine(dir, "Item1_intro.txt"), "第一幅");
            Write(Path.Combine(dir, "Item2_intro.txt"), "第二幅");
            // `Item1.png.meta` and `Item1_intro.txt` match `Item*` too, yet only the two PNGs
            // become items. Meta files and companion files are left out.
            foreach (var noise in new[] { "Item1.png.meta", "Thumbs.db", ".DS_Store", "readme.md" }) Write(Path.Combine(dir, noise), "x");
            var wmh = new GameObject("Files").AddComponent<WmhSubFilesToClickableContent>();
            var (container, template) = ItemTemplate(wmh, wmh.TransFilePath);
            wmh.targetDirType = DirType.StreamingAssets; wmh.parentFolderUrlInDirector = "gallery/"; wmh.targetFileNameFormat = "Item*";
            wmh.dynamicItemContainer = container; wmh.dynamicItemCloneSource = template; wmh.startAtBeginning = true;
            // Suffix "" loads the matched file itself into `Icon`. `_intro.txt` is added to the
            // name without its extension, so `Item1.png` pairs with `Item1_intro.txt`.
            wmh.suffixToGameObjectPairs = new[] { new SuffixToGameObjectPair { suffixString = "", targetObjectPathInTargetItemTransform = "Icon" },
                new SuffixToGameObjectPair { suffixString = "_intro.txt", targetObjectPathInTargetItemTransform = "Intro" } };
            var picked = NewProbe();
            UnityEventTools.AddStringPersistentListener(wmh.drivingEventByFilePathOfDynamicItem, picked.OnString, "");
            // A local function, so every call rereads the container while items are still
            // arriving.
            Transform[] Items() => Enumerable.Range(0, container.childCount).Select(container.GetChild).Where(c => c != template).ToArray();
            Assert.True(EngineLoop.RunUntil(() => Items().Length == 2 && Items()[1].Find("Intro").GetComponent<Text>().text != ""
                && Items()[1].Find("Icon").GetComponent<RawImage>().texture != null, 3));
            var items = Items();
            Assert.Equal(new[] { "Item1.png", "Item2.png" }, items.Select(i => i.name));
            Assert.Equal(new[] { 3, 5 }, items.Select(i => i.Find("Icon").GetComponent<RawImage>().texture.width));
            Assert.Equal(new[] { "第一幅", "第二幅" }, items.Select(i => i.Find("Intro").GetComponent<Text>().text));
            items[1].GetComponent<Button>().onClick.Invoke();
            // The path reported is the parent folder setting plus the item name.
            Assert.Equal("gallery/Item2.png", picked.Last);
            File.Delete(Path.Combine(dir, "Item1.png"));
            // The folder is given without the trailing slash; after the delete, the rescan
            // rebuilds the items and only `Item2.png` is left.
            wmh.StartTransDataByParentFolderPath("gallery");
            Assert.True(EngineLoop.RunUntil(() => Items().Length == 1 && Items()[0].Find("Intro").GetComponent<Text>().text != "", 3));
            Assert.Equal("Item2.png", Items()[0].name);
            File.WriteAllBytes(Path.Combine(dir, "Item1.png"), Png(3, 2));
            wmh.StartTransDataByParentFolderPath("gallery");         // items come one by one; a rescan that finds none stops them
            wmh.targetFileNameFormat = "None*";
            wmh.StartTransDataByParentFolderPath("gallery");
            // Three runs give the restored `Item1.png` time to appear if the first rescan had kept
            // going; an empty container shows the `None*` scan cleared it.
            EngineLoop.Run(3);
            Assert.Empty(Items());
        }

        [Fact]
        public void SubFoldersOfTheMainSourceBecomeClickableItems()
        {
            var src = new GameObject("Space").AddComponent<WormholeSrc>();
            src.SetMainSrcPath(Path.Combine(tmp, "Space", "space.json"));
            string dir = Path.Combine(tmp, "Space", "albums");
            // The folders are created Summer first, yet the asserts expect Spring, Summer: items
            // come in name order.
            foreach (var name in new[] { "Summer", "Spring" }) Directory.CreateDirectory(Path.Combine(dir, name));
            Write(Path.Combine(dir, "Spring_intro.txt"), "春天");
            Write(Path.Combine(dir, "Summer_intro.txt"), "夏天");
            File.WriteAllBytes(Path.Combine(dir, "Spring_cover.png"), Png(2, 2));
            var wmh = new GameObject("Folders").AddComponent<WmhSubFoldersToClickableContent>(); wmh.transform.SetParent(src.transform);
            var (container, template) = ItemTemplate(wmh, wmh.TransFolderPath);
            // The folders live under the `WormholeSrc`'s main folder at `<tmp>/Space/albums`, and
            // the asserts expect the items from there.
            wmh.targetDirType = DirType.StreamingAssetsPath; wmh.parentFolderUrlInDirector = "albums";
            wmh.dynamicItemContainer = container; wmh.dynamicItemCloneSource = template;
            wmh.suffixToGameObjectPairs = new[] { new SuffixToGameObjectPair { suffixString = "_intro.txt", targetObjectPathInTargetItemTransform = "Intro" },
                new SuffixToGameObjectPair { suffixString = "_cover.png", targetObjectPathInTargetItemTransform = "Icon" },
                new SuffixToGameObjectPair { suffixString = "" } };
            var picked = NewProbe();
            UnityEventTools.AddStringPersistentListener(wmh.drivingEventByFolderPathOfDynamicItem, picked.OnString, "");
            EngineLoop.Step();
            wmh.StartTransData();
            Transform[] Items() => Enumerable.Range(0, container.childCount).Select(container.GetChild).Where(c => c != template).ToArray();
            Assert.True(EngineLoop.RunUntil(() => Items().Length == 2 && Items()[1].Find("Intro").GetComponent<Text>().text != ""
                && errors.Any(e => e.Contains("Summer_cover.png")), 3));
            var items = Items();
            Assert.Equal(new[] { "Spring", "Summer" }, items.Select(i => i.name));
            Assert.Equal(new[] { "春天", "夏天" }, items.Select(i => i.Find("Intro").GetComponent<Text>().text));
            Assert.Equal(2, items[0].Find("Icon").GetComponent<RawImage>().texture.width);
            // The missing cover leaves Summer's icon with no texture.
            Assert.Null(items[1].Find("Icon").GetComponent<RawImage>().texture);
            items[0].GetComponent<Button>().onClick.Invoke();
            Assert.Equal("albums/Spring", picked.Last);
        }

        [Fact]
        public void SubFoldersRescanOfAFolderWithoutSubFoldersStopsTheItemsStillComing()
        {
            string dir = Path.Combine(tmp, "Persistent");
            foreach (var name in new[] { "A", "B", "C" }) Directory.CreateDirectory(Path.Combine(dir, "full", name));
            Directory.CreateDirectory(Path.Combine(dir, "empty"));
            // No parent folder setting: the folder name given later is resolved against the
            // persistent root, `<tmp>/Persistent`.
            var wmh = New<WmhSubFoldersToClickableContent>("Folders");
            var (container, template) = ItemTemplate(wmh, wmh.TransFolderPath);
            wmh.targetDirType = DirType.AppPersistantPath; wmh.dynamicItemContainer = container; wmh.dynamicItemCloneSource = template;
            EngineLoop.Step();
            // Three sub-folders come one per frame, so the rescan below starts while two are still
            // pending.
            wmh.StartTransDataByParentFolderPath("full");           // one item a frame
            wmh.StartTransDataByParentFolderPath("empty");
            EngineLoop.Run(5);
            // Only the template remains: the empty rescan removed what had arrived and stopped the
            // rest.
            Assert.Equal(new[] { template }, Enumerable.Range(0, container.childCount).Select(container.GetChild));
        }

        [Fact]
        public async Task ApiConfigReachesTheSourcesAIOfItsType()
        {
            int port;
            // Binding to port 0 lets the system pick a free port. The listener is stopped so the
            // server can bind that port.
            using (var l = new TcpListener(IPAddress.Loopback, 0)) { l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); }
            var server = Servers.SpacePlayerServers.Build(new[] { "--urls", $"http://127.0.0.1:{port}" });
            await server.StartAsync();
            try
            {
                var src = new GameObject("Space").AddComponent<WormholeSrc>();
                var panel = new GameObject("Panel"); panel.transform.SetParent(src.transform);
                // The chat wormhole sits two levels below the source, under `Panel`, so the config
                // must reach nested descendants.
                var chat = new GameObject("Chat").AddComponent<WmhQStringToAStringByAli>(); chat.transform.SetParent(panel.transform);
                var stream = new GameObject("Stream").AddComponent<WmhQStringToAStringStreamByAli>(); stream.transform.SetParent(src.transform);
                var answer = NewProbe();
                UnityEventTools.AddStringPersistentListener(chat.drivingEventByLastDatum, answer.OnString, "");
                EngineLoop.Step();
                // The config is chosen by the type name as a string. The stream wormhole is a
                // different type, so it gets none.
                src.SetWormholeAPIConfig("WmhQStringToAStringByAli",
                    $"{{\"url\":\"http://127.0.0.1:{port}/compatible-mode/v1/chat/completions\",\"apiKey\":\"sk-test\",\"model\":\"qwen-plus\"}}");
                chat.StartTransData("几点了");
                Assert.True(EngineLoop.RunUntil(() => answer.got.Count > 0, 4));
                // The reply comes from the local server and repeats the question with its length:
                // "几点了" is 3 characters.
                Assert.Equal("你问的是「几点了」，共3个字。", answer.Last);
                Assert.DoesNotContain(logs, m => m.Contains("测试模式"));
                stream.StartTransData("几点了");
                // The stream wormhole has no config, so it logs the test-mode message. It does so
                // right away, since no frame is run before the check.
                Assert.Contains(logs, m => m.Contains("以测试模式方式运行"));
            }
            finally { await server.StopAsync(); await server.DisposeAsync(); }
        }
    }
}
