/*
 * Tests for the licence check and the UI that depends on it, run in the SpacePlayer scene harness
 * with the licence file at Installed in the persistent folder. Licence builds a file in the issued
 * shape, with a real machine code but a fixed random signature. The tests then expect the check to
 * refuse it on each path. When the check refuses, the list stays empty and the parameter window
 * opens on its licence tab. The quit and system-panel tests drive buttons by Click and read back
 * stub state such as Application.isQuitting and Application.lastOpenedURL.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using License;
using SimpleFileBrowser;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SpacePlayer.Tests
{
    /// <summary>The licence check (it refuses every licence: the maker's key is not in this tree), ParaWin's verify path, and the
    /// 005 UI around it: UIManager by licence, the quit confirmation, the system panel's machine code and links.</summary>
    public class LicenceUiTests : SpacePlayerSceneTest
    {
        /// <summary>
        /// Where ParseSpace(true) and ImportLicense look for the installed licence; the tests write
        /// here directly or expect imports to land here.
        /// </summary>
        string Installed => Path.Combine(Persistent, "SpacePlayer.lic");

        /// <summary>A licence file as the maker issues it: the space's JSON and a signature, both Base64.</summary>
        static string Licence(string machineCode, string orgName = "Org")
        {
            // JsonUtility serialises the space, which is then UTF-8 encoded and Base64'd, so the
            // file carries the same space fields the UI tests later read back.
            string space = JsonUtility.ToJson(new BaseSpace { machineCode = machineCode, orgName = orgName, playerName = "Hall", screenType = SPScreenType.MultiSplitScreen });
            var signature = new byte[64];
            // Seed 7 makes the 64 signature bytes the same on every run; they can never verify, so
            // a licence built with this machine's code still reaches the last refusal.
            new System.Random(7).NextBytes(signature);
            return "{\"space\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(space)) + "\",\"signature\":\"" + Convert.ToBase64String(signature) + "\"}";
        }

        /// <summary>
        /// The four refusals are ordered so each file gets one check further: absent, wrong
        /// machine, undecodable, then unverifiable.
        /// </summary>
        [Fact]
        public void ParseSpaceRefusesNoFileAnotherMachinesFileATamperedFileAndAnUnverifiableSignature()
        {
            Assert.Null(SpacePlayerLicUtility.ParseSpace(true));
            Assert.Contains("许可证无效：没有找到许可证文件 " + Installed, logs);

            File.WriteAllText(Installed, Licence("0000-1111-2222-3333-4444"));
            Assert.Null(SpacePlayerLicUtility.ParseSpace(true));
            // The signature here is random, yet the test expects the machine mismatch message, so
            // the machine code must be compared before the signature is checked.
            Assert.Contains(logs, l => l.StartsWith("许可证无效：它属于另一台机器（0000-1111-2222-3333-4444）"));

            string mine = Licence(HardwareInfo.GetMachineCode());
            // Putting '#' at the head of the space value makes it invalid Base64, so decoding
            // fails before any machine or signature check.
            File.WriteAllText(Installed, mine.Replace("\"space\":\"", "\"space\":\"#"));
            Assert.Null(SpacePlayerLicUtility.ParseSpace(true));
            Assert.Contains(logs, l => l.StartsWith("许可证无效：文件无法读取、已损坏或被改动"));

            File.WriteAllText(Installed, mine);
            Assert.Null(SpacePlayerLicUtility.ParseSpace(true));
            // Last() pins this as the final message, so no later log may follow the refusal.
            Assert.Equal("许可证无效：无法验证签名，本程序中没有制作方的公钥", logs.Last());
            Assert.Null(SpacePlayerLicUtility.ParseSpace(false)); // the editor's place (StreamingAssets) holds none
        }

        [Fact]
        public void VerifyButtonImportsTheTypedLicenceFileAndTheCheckRefusesIt()
        {
            // The licence sits outside the persistent folder, so the later equality with Installed
            // shows it was copied there.
            string chosen = WriteFile(Path.Combine(tmp, "downloads", "hall.lic"), Licence(HardwareInfo.GetMachineCode()));
            BuildScene();
            EngineLoop.Step();
            var msgWin = MsgWinManager.Instance;
            Button ok = msgWin.transform.Find("Bottom/ButtonA").GetComponent<Button>();
            var stdin = Console.In;
            try
            {
                // The test's file browser reads typed paths from Console.In; the first path does
                // not exist, so the chosen file is only imported on the second line.
                Console.SetIn(new StringReader(Path.Combine(tmp, "downloads", "missing.lic") + "\n" + chosen + "\n"));
                Click(paraWin.verifyBtn);
                Assert.True(Open(msgWin));
                Assert.StartsWith("（如果有）旧的授权将被删除", msgWin.transform.Find("Text").GetComponent<Text>().text);
                Click(ok);
                Assert.True(FileBrowser.IsOpen);
                Assert.True(EngineLoop.RunUntil(() => logs.Contains("授权失败:" + chosen), 3)); // the missing file was asked again
                // The import copies the chosen file unchanged even though the check then refuses
                // it, leaving manager.space null and the name fields empty.
                Assert.Equal(File.ReadAllText(chosen), File.ReadAllText(Installed));
                Assert.Contains("许可证无效：无法验证签名，本程序中没有制作方的公钥", logs);
                Assert.Null(manager.space);
                Assert.Equal("没有正确的许可证", TipsWinManager.Instance.tipsText.text);
                Assert.Equal(("", ""), (paraWin.orgNameIF.text, paraWin.playerNameIF.text));
                Assert.False(Application.isQuitting);

                Console.SetIn(new StringReader("\n")); // an empty line cancels: nothing is imported
                string installed = File.ReadAllText(Installed);
                // The chosen file now holds another machine's licence; because the empty line
                // cancels, it must not replace the one installed in the first round.
                File.WriteAllText(chosen, Licence("0000-1111-2222-3333-4444"));
                Click(paraWin.verifyBtn);
                Click(ok);
                Assert.True(EngineLoop.RunUntil(() => !FileBrowser.IsOpen, 5));
                // Still one failure log: the cancelled round reported nothing.
                Assert.Equal(1, logs.Count(l => l.StartsWith("授权失败")));
                Assert.Equal(installed, File.ReadAllText(Installed));
            }
            finally { Console.SetIn(stdin); }

            // Passing false with a licence already at Installed leaves it untouched and logs the
            // path.
            SpacePlayerLicUtility.ImportLicense(chosen, false); // an installed licence is kept unless replacing
            Assert.Equal("已有许可证，未替换：" + Installed, logs.Last());
            SpacePlayerLicUtility.ImportLicense(Path.Combine(tmp, "none.lic"), true);
            Assert.Equal("导入许可证失败：文件不存在 " + Path.Combine(tmp, "none.lic"), logs.Last());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UIManagerOpensTheListBehindTheLicenceAndTheLicenceTabWithout(bool licensed)
        {
            // One active source named Intro; it can only appear in the list once a space is set.
            File.WriteAllText(Path.Combine(Persistent, "Custom.json"), "{\"srcs\":[{\"name\":\"Intro\",\"url\":\"intro.sps\",\"active\":true}]}");
            BuildScene();
            Assert.Null(manager.space);
            Assert.Equal("没有正确的许可证", TipsWinManager.Instance.tipsText.text);
            // Only the licensed case passes the gate; the unlicensed case stays on the state
            // BuildScene left, already checked above.
            if (licensed) EnterBehindGate(Space(SPScreenType.MultiSplitScreen));
            EngineLoop.Run(2);
            // Labels of the buttons beside the source template, i.e. the sources the list window
            // built.
            var srcItems = listWin.srcItemTemplate.transform.parent.GetComponentsInChildren<Button>().Select(b => b.GetComponentInChildren<Text>().text);
            if (!licensed)
            {
                Assert.False(Open(listWin));
                Assert.True(Open(paraWin));
                // The second of the two sub-windows is the licence tab, so it alone is active.
                Assert.Equal(new[] { false, true }, paraWin.subWins.Select(w => w.activeSelf)); // the licence tab
                Assert.Equal("SpacePlayer", uiManager.platformText.text);
                Assert.Empty(srcItems);
            }
            else
            {
                Assert.True(Open(listWin));
                Assert.True(listWin.subWins[0].activeSelf);
                // The platform text joins the space's organisation and player names with a hyphen,
                // "Org" and "Hall" giving "Org-Hall".
                Assert.Equal("Org-Hall", uiManager.platformText.text);
                Assert.Equal(("Org", "Hall"), (paraWin.orgNameIF.text, paraWin.playerNameIF.text));
                Assert.Equal(new[] { "Intro" }, srcItems);
            }
        }

        [Fact]
        public void QuitAsksFirstThenQuits()
        {
            BuildScene();
            EngineLoop.Step();
            var msgWin = MsgWinManager.Instance;
            try
            {
                Click(uiManager.quitBtn);
                Assert.True(Open(msgWin));
                Assert.Equal("确定退出？", msgWin.transform.Find("Text").GetComponent<Text>().text);
                // Cancelling must close the message window without quitting; only ButtonA
                // confirms.
                Click(msgWin.transform.Find("Bottom/CancelBtn").GetComponent<Button>());
                Assert.False(Open(msgWin));
                Assert.False(Application.isQuitting);
                Click(uiManager.quitBtn);
                Click(msgWin.transform.Find("Bottom/ButtonA").GetComponent<Button>());
                Assert.True(Application.isQuitting);
            }
            finally { typeof(Application).GetProperty("isQuitting").SetValue(null, false); }
        }

        [Fact]
        public void SystemPanelShowsThisMachinesCodeAndOpensTheLinks()
        {
            BuildScene();
            EngineLoop.Step();
            // Five groups of four upper-case hex digits, as in 0000-1111-2222-3333-4444, the
            // foreign code the other tests use.
            Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){4}$", paraWin.machineCodeIF.text);
            Assert.Equal(HardwareInfo.GetMachineCode(), paraWin.machineCodeIF.text);
            Click(paraWin.helpBtn);
            Assert.Equal("http://127.0.0.1/help", Application.lastOpenedURL);
            Click(paraWin.webSiteBtn);
            Assert.Equal("http://127.0.0.1/", Application.lastOpenedURL);
            Click(paraWin.updateBtn);
            Assert.Equal("http://127.0.0.1/update", Application.lastOpenedURL);
        }

        [Fact]
        public void SwitchVisibleHidesParaWinWithItsBackgroundAndShowsBothAgain()
        {
            BuildScene();
            EngineLoop.Step();
            var bg = paraWin.bgCanvasGroup;
            paraWin.GetComponent<RectTransform>().anchoredPosition = new Vector2(-2, 0); // shown
            // Call invokes the non-public method by name; the first call hides the panel, so its
            // background is deactivated within a second.
            Call(paraWin, "SwitchVisible");
            Assert.True(EngineLoop.RunUntil(() => !bg.gameObject.activeSelf, 1));
            Call(paraWin, "SwitchVisible");
            // The second call fades the background back to full alpha and restores its interaction
            // flags.
            Assert.True(EngineLoop.RunUntil(() => bg.alpha == 1, 1));
            Assert.True(bg.gameObject.activeSelf && bg.interactable && bg.blocksRaycasts);
        }
    }
}
