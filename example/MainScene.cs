// SpacePlayer's main scene as Unity would load it: its objects and components, their inspector fields, and the prefabs
// Resources.Load finds. The start (Program) and the tests build it here.
using System;
using System.Linq;
using GeneralBehaviour;
using SpacePlayer;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Video;

public class MainScene
{
    public SpacePlayerManager manager;
    public UIManager uiManager;
    public ListWin listWin;
    public ParaWin paraWin;
    public Transform rootPanel;

    /// <summary>Builds the scene inactive, sets its fields, then wakes it (the licence check runs in SpacePlayerManager's Awake).</summary>
    public static MainScene Build()
    {
        // Prefabs: kept under an inactive root, as assets are not in the scene; Instantiate makes live copies.
        var prefabs = new GameObject("Prefabs");
        // Inactive so that the prefab components added below do not run Awake or Update as scene
        // objects; they only serve as templates.
        prefabs.SetActive(false);
        Prefab(prefabs, "MultiSmoothScreenViewer", typeof(MultiSmoothScreenViewer));
        Prefab(prefabs, "MultiSplitScreenViewer", typeof(MultiSplitScreenViewer));
        Prefab(prefabs, "MultiNonRectPartsScreenViewer", typeof(NonRectPartsInOneScreenViewer));
        // The video prefab carries its own AudioSource next to the VideoPlayer.
        Prefab(prefabs, "VideoPlayer", typeof(VideoPlayer), typeof(AudioSource));
        RectTransform srcSettingPrefab = SourceSettingPrefab(prefabs.transform);

        // The scene is built inactive, its fields set, then activated (Awake runs as the scene loads). The control canvas
        // with the windows wakes first, as a script execution order would have it: SpacePlayerManager's Awake shows its
        // tips through TipsWinManager.Instance.
        var player = new GameObject("SpacePlayer");
        // Built inactive so that AddComponent does not run SpacePlayerManager's Awake before the
        // fields below are set.
        player.SetActive(false);
        var manager = player.AddComponent<SpacePlayerManager>();
        manager.inPlayer = true;
        manager.defaultSpaceObjNumberInList = -1;

        var extendCanvas = UI(player.transform, "ExtendCanvas", typeof(Canvas));
        // Both panels start hidden.
        UI(extendCanvas, "VideoPanel", typeof(RawImage)).gameObject.SetActive(false);
        UI(extendCanvas, "FadingPanel", typeof(Image)).gameObject.SetActive(false);
        // Created with no parent so it can be activated, and its windows woken, while the player
        // is still inactive.
        var controlCanvas = UI(null, "ControlCanvas", typeof(Canvas), typeof(CanvasGroup));
        controlCanvas.gameObject.SetActive(false);
        var rootPanel = UI(controlCanvas, "RootPanel");
        UI(rootPanel, "BG", typeof(Image));
        new GameObject("PresetLights").transform.SetParent(player.transform);
        // Relies on the "PresetLights" object created on the line above; Find returns null if that
        // name changes.
        new GameObject("Directional Light", typeof(Light)).transform.SetParent(player.transform.Find("PresetLights"));
        var interactiveCam = new GameObject("InteractiveCam", typeof(Camera));
        interactiveCam.transform.SetParent(player.transform);
        var handGO = new GameObject("MouseHand");
        handGO.transform.SetParent(player.transform);
        manager.mainHand = handGO.AddComponent<MouseHand>();
        manager.mainHand.myRayRootTran = interactiveCam.transform;

        var eventSystem = new GameObject("EventSystem");
        // Kept inactive until the load step, so that its Awake runs in the same order as a scene
        // load.
        eventSystem.SetActive(false);
        eventSystem.AddComponent<EventSystem>();

        // Windows of 003: tips, message box, progress; their children as their code finds them by name.
        var tips = UI(rootPanel, "TipsWin");
        Text(UI(tips, "Content"), "Text", "");
        tips.gameObject.AddComponent<TipsWinManager>();
        var msg = UI(rootPanel, "MsgWin");
        Text(msg, "Text", "");
        var bottom = UI(msg, "Bottom");
        Btn(bottom, "ButtonA", "确定");
        Btn(bottom, "ButtonB", "否");
        Btn(bottom, "CancelBtn", "取消");
        msg.gameObject.AddComponent<MsgWinManager>();
        var progress = UI(rootPanel, "ProgressWin");
        Text(progress, "TipsText", "");
        UI(progress, "ProgressValueText", typeof(TextMeshProUGUI));
        UI(progress, "ProgressSlider", typeof(Slider));
        progress.gameObject.AddComponent<ProgressWin>();

        // 005: the list window, the system panel (tab 0: source parameters, tab 1: licence and system) and the UI manager.
        var listWinRT = UI(rootPanel, "ListWin");
        var listPanel = UI(listWinRT, "ListPanel");
        var listWin = listWinRT.gameObject.AddComponent<ListWin>();
        // The order of subWins gives the tab index.
        listWin.subWins = new[] { listPanel.gameObject };
        listWin.spaceObjItemTemplate = Btn(UI(listPanel, "SpaceObjsList"), "Item", "");
        listWin.srcItemTemplate = Btn(UI(listPanel, "SrcsList"), "Item", "");

        var paraWinRT = UI(rootPanel, "ParaWin");
        var srcPanel = UI(paraWinRT, "SrcParamsPanel");
        var sysPanel = UI(paraWinRT, "SystemPanel");
        var paraWin = paraWinRT.gameObject.AddComponent<ParaWin>();
        // Index 0 is the source parameters panel and index 1 the system panel, matching the tabs.
        paraWin.subWins = new[] { srcPanel.gameObject, sysPanel.gameObject };
        paraWin.sourceSettingRTPrefab = srcSettingPrefab;
        paraWin.sourceSettingParent = UI(srcPanel, "Content");
        paraWin.bgCanvasGroup = UI(rootPanel, "ParaWinBG", typeof(CanvasGroup)).GetComponent<CanvasGroup>();
        paraWin.switchInterCamBtn = Btn(sysPanel, "SwitchInterCamBtn", "点击切到交互画面");
        paraWin.saveEffectImgBtn = Btn(sysPanel, "SaveEffectImgBtn", "保存效果图");
        paraWin.orgNameIF = Field(sysPanel, "OrgNameIF");
        paraWin.playerNameIF = Field(sysPanel, "PlayerNameIF");
        paraWin.machineCodeIF = Field(sysPanel, "MachineCodeIF");
        paraWin.verifyBtn = Btn(sysPanel, "VerifyBtn", "导入授权");
        paraWin.helpBtn = Btn(sysPanel, "HelpBtn", "帮助");
        paraWin.webSiteBtn = Btn(sysPanel, "WebSiteBtn", "官网");
        paraWin.updateBtn = Btn(sysPanel, "UpdateBtn", "更新");

        var uiManager = rootPanel.gameObject.AddComponent<UIManager>();
        uiManager.platformText = Text(rootPanel, "PlatformText", "SpacePlayer");
        uiManager.listWin = listWin;
        uiManager.paraWin = paraWin;
        uiManager.quitBtn = Btn(rootPanel, "QuitBtn", "退出");

        // Load: Awake of the event system and the windows, then of the player; then frames.
        eventSystem.SetActive(true);
        // Activating the canvas while it has no parent wakes TipsWinManager, MsgWinManager,
        // ProgressWin, ListWin, ParaWin and UIManager now, before the player.
        controlCanvas.gameObject.SetActive(true);
        // worldPositionStays is false, so the RectTransform keeps its local values under the
        // player.
        controlCanvas.SetParent(player.transform, false);
        // Only now does SpacePlayerManager's Awake run, with the tips window already awake.
        player.SetActive(true);

        return new MainScene { manager = manager, uiManager = uiManager, listWin = listWin, paraWin = paraWin, rootPanel = rootPanel };
    }

    /// <summary>A prefab asset: a GameObject with the components, registered under its Resources path.</summary>
    static void Prefab(GameObject root, string path, params Type[] components)
    {
        var go = new GameObject(path, components);
        go.transform.SetParent(root.transform);
        // Registered under the same name it is created with, so Resources.Load(path) returns this
        // object.
        Resources.Register(path, go);
    }

    /// <summary>ParaWin's source setting panel prefab: name, path, position/rotation/scale fields, space dropdown, save and delete.</summary>
    static RectTransform SourceSettingPrefab(Transform root)
    {
        var rt = UI(root, "SourceSettingPanel");
        // Builds paths such as NameItem/Panel/InputField; the panel code finds its fields by these
        // names.
        foreach (var item in new[] { "NameItem", "PathItem" }) Field(UI(UI(rt, item), "Panel"), "InputField");
        foreach (var item in new[] { "PosItem", "RotationItem", "ScaleItem" })
        {
            var panel = UI(UI(rt, item), "Panel");
            // Gives PosItem/Panel/InputFieldX, InputFieldY and InputFieldZ, and the same for
            // rotation and scale.
            foreach (var axis in new[] { "X", "Y", "Z" }) Field(panel, "InputField" + axis);
        }
        UI(UI(UI(rt, "SpaceObjItem"), "Panel"), "Dropdown", typeof(Dropdown));
        Btn(rt, "SaveParaBtn", "保存");
        Btn(rt, "DeleteButton", "删除");
        return rt;
    }

    public static RectTransform UI(Transform parent, string name, params Type[] components)
    {
        // RectTransform must be in the constructor list, so the cast below never fails; a null
        // parent leaves the object at the scene root.
        var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    static Text Text(Transform parent, string name, string text)
    {
        var t = UI(parent, name, typeof(Text)).GetComponent<Text>();
        t.text = text;
        return t;
    }

    static Button Btn(Transform parent, string name, string label)
    {
        // Every button gets a child Text named "Text" holding its label.
        var b = UI(parent, name, typeof(Image), typeof(Button)).GetComponent<Button>();
        Text(b.transform, "Text", label);
        return b;
    }

    static InputField Field(Transform parent, string name)
    {
        // The input field's child Text is also named "Text" and starts empty.
        var f = UI(parent, name, typeof(Image), typeof(InputField)).GetComponent<InputField>();
        Text(f.transform, "Text", "");
        return f;
    }
}
