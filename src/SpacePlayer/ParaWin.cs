/*
 * Drives the side panel for system settings and for editing one playback source. Start wires the
 * system buttons, among them a licence import flow that shows this machine's code, loads a .lic
 * file, re-reads the player config and reports whether a licensed space now exists.
 * InitializeSrcParamsPanel, called with a source, guards unsaved edits before
 * InitializeSrcParamsPanelBody rebuilds the editor from a prefab and binds each field to that
 * source's data. The srcParamChanged flag is shared between the field callbacks, the save button
 * and the guard. The dropdown options from InitializeSpaceObjsList must be built before a panel is
 * shown. SwitchVisible slides the panel in or out.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using UnityEngine.SceneManagement;
using GeneralBehaviour;
using SimpleFileBrowser;

namespace SpacePlayer
{
    public class ParaWin : TFStaticWindow
    {

        /// <summary>
        /// Assigned in Awake, so the most recently awakened instance is the one other code reaches.
        /// </summary>
        public static ParaWin Instance;

        /// <summary>
        /// Cached in Awake; SwitchVisible reads its x position to tell whether the panel is
        /// currently shown.
        /// </summary>
        private RectTransform winRect;

        [Header("资源参数编辑相关参数")]
        public RectTransform sourceSettingRTPrefab;
        /// <summary>
        /// Holds at most one live settings panel; each rebuild destroys all of its children first.
        /// </summary>
        public RectTransform sourceSettingParent;
        /// <summary>
        /// Set by any accepted field edit or dropdown change; cleared only after a save or an
        /// explicit "don't save" choice.
        /// </summary>
        bool srcParamChanged;

        [Header("以下为系统参数相关属性")]
        public CanvasGroup bgCanvasGroup;
        public Button switchInterCamBtn;
        public Button saveEffectImgBtn;
        public InputField orgNameIF;
        public InputField playerNameIF;
        public InputField machineCodeIF;
        public Button verifyBtn;
        public string helpUrl;
        public Button helpBtn;
        public string webSiteUrl;
        public Button webSiteBtn;
        public string updateUrl;
        public Button updateBtn;
        

        /// <summary>
        /// Option 0 is the "not specified" entry and option n maps to SpaceObjsList[n - 1], so the
        /// list order must match SpaceObjsList.
        /// </summary>
        List<Dropdown.OptionData> dropdownOptionList = new List<Dropdown.OptionData>();

        protected override void Awake()
        {
            if (Instance != null) Instance = null;
            Instance = this;
            base.Awake();
            winRect = GetComponent<RectTransform>();
        }

        // Start is called before the first frame update
        void Start()
        {
            // After the switch, the label is chosen from InteractiveCam.enabled, so it always
            // names the view the next click will switch to.
            switchInterCamBtn.onClick.AddListener(() =>
            {
                SpacePlayerManager.Instance.SwitchInteractiveCamera();
                // 切换按钮的文字显示
                switchInterCamBtn.GetComponentInChildren<Text>().text = SpacePlayerManager.Instance.InteractiveCam.enabled ? "点击切到输出画面" : "点击切到交互画面";
            });
            switchInterCamBtn.interactable = true;
            
            saveEffectImgBtn.onClick.AddListener(() =>
            {
                SpacePlayerManager.Instance.CaptureVirtualScreenEffect();
            });

            // 显示本机代码
            machineCodeIF.text = License.HardwareInfo.GetMachineCode();
            // 通过本机代码和播放平台名称发放的授权证书，来验证播放平台的合法性
            verifyBtn.onClick.AddListener(()=> {
                // The file dialog opens only after the user confirms this warning, because
                // importing replaces any existing licence and the app then quits.
                MsgWinManager.Instance.ShowMsg("（如果有）旧的授权将被删除，被新的替换，是否确定操作。授权操作后本程序会被关闭，需要手动重新打开", "确定", () =>
                {
                    FileBrowser.SetFilters(false, new string[] { ".lic" });
                    // Success is judged by whether InitializePlayerConfig left a non-null space,
                    // not by ImportLicense itself; cancelling the dialog does nothing.
                    FileBrowser.ShowLoadDialog(path => {
                        SpacePlayerLicUtility.ImportLicense(path, true);
                        SpacePlayerManager.Instance.InitializePlayerConfig();
                        
                        if (SpacePlayerManager.Instance.space != null)
                        {
                            Debug.Log("授权成功:" + SpacePlayerManager.Instance.space.orgName);
                            orgNameIF.text = SpacePlayerManager.Instance.space.orgName;
                            playerNameIF.text = SpacePlayerManager.Instance.space.playerName;
                            
                            if (MsgWinManager.Instance != null)
                            {
                                MsgWinManager.Instance.ShowMsg("激活成功，程序需要重启，本程序自动关闭，请手动重启继续使用", "确定", () =>
                                {
                                    // Quitting forces the user to restart so the new licence is
                                    // applied on a fresh launch.
                                    Application.Quit();
                                });
                            }
                        }
                        else
                        {
                            Debug.Log("授权失败:" + path);
                            // Clearing the fields lets Update fill them again if a space appears
                            // later.
                            orgNameIF.text = "";
                            playerNameIF.text = "";
                        }
                        
                    }, () => { }, false, Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "选择授权证书文件", "确定");
                });
            });

            // 外部浏览器打开帮助文档
            helpBtn.onClick.AddListener(() =>
            {
                Application.OpenURL(helpUrl);
            });

            // 访问公司官网
            webSiteBtn.onClick.AddListener(() =>
            {
                Application.OpenURL(webSiteUrl);
            });

            // 访问版本获取地址
            updateBtn.onClick.AddListener(() =>
            {
                Application.OpenURL(updateUrl);
            });

            // 用下拉菜单下面的选项来初始化objsID
            InitializeSpaceObjsList();

        }

        /// <summary>
        /// Rebuilds the shared dropdown options: the "not specified" entry, then each space
        /// object's name in list order; a null list yields just the first entry. Example: objects A
        /// and B give options [not specified, A, B].
        /// </summary>
        internal void InitializeSpaceObjsList()
        {
            dropdownOptionList.Clear();
            dropdownOptionList.Add(new Dropdown.OptionData("不指定"));
            if(SpacePlayerManager.Instance.SpaceObjsList != null)
            {
                for(int i = 0, max = SpacePlayerManager.Instance.SpaceObjsList.Count; i < max; i ++)
                {
                    dropdownOptionList.Add(new Dropdown.OptionData(SpacePlayerManager.Instance.SpaceObjsList[i].name));
                }
            }
            
        }

        // 每帧检查，获取授权后便把授权的机构信息和播放器名称设置到面板展示中
        void Update()
        {
            // Polls each frame instead of waiting for an event; an empty org field means "not
            // filled yet", so once filled it is not overwritten here.
            if (orgNameIF.text == "" && SpacePlayerManager.Instance.space != null)
            {
                orgNameIF.text = SpacePlayerManager.Instance.space.orgName;
                playerNameIF.text = SpacePlayerManager.Instance.space.playerName;
            }
        }


        /// <summary>
        /// Entry point for showing a source. With unsaved edits it asks first, and both answers
        /// clear the flag before building, so the new panel starts clean; the early return means
        /// the panel is built only from inside the dialog callbacks in that case.
        /// </summary>
        internal void InitializeSrcParamsPanel(SpaceSrc src)
        {
            if (srcParamChanged)
            {
                MsgWinManager.Instance.ShowMsg("当前资源的参数有调整，是否保存？", "保存", "不保存",
                () =>
                {
                    SpacePlayerManager.Instance.SaveSrcParams();
                    srcParamChanged = false;
                    InitializeSrcParamsPanelBody(src);
                },
                () =>
                {
                    srcParamChanged = false;
                    InitializeSrcParamsPanelBody(src);
                } );

                return;
            }

            InitializeSrcParamsPanelBody(src);
        }


        /// <summary>
        /// Builds a fresh editor for src. The prefab must contain every child path looked up below,
        /// or Find returns null and the following GetComponent call throws. Field edits write
        /// straight into src and refresh the scene at once, but reach disk only through
        /// SaveSrcParams.
        /// </summary>
        internal void InitializeSrcParamsPanelBody(SpaceSrc src)
        {
            // 先清理已有的资源设置面板
            for (int i = 0, max = sourceSettingParent.childCount; i < max; i++)
            {
                // Destroy is deferred to the end of the frame, so removing children by index while
                // the loop runs does not shift them.
                Destroy(sourceSettingParent.GetChild(i).gameObject);
            }
            // 初始化到对应资源的设置面板里
            RectTransform settingRT = Instantiate(sourceSettingRTPrefab, sourceSettingParent);
            
            InputField nameIF = settingRT.Find("NameItem/Panel/InputField").GetComponent<InputField>();
            nameIF.text = src.name;
            InputField pathIF = settingRT.Find("PathItem/Panel/InputField").GetComponent<InputField>();
            pathIF.text = src.url;

            // 依资源对应的空间参数 设置 参数编辑界面的transform参数的ui值。
            InputField xIF = settingRT.Find("PosItem/Panel/InputFieldX").GetComponent<InputField>();
            // ToString and float.TryParse both use the current culture, so the shown text parses
            // back to the same value.
            xIF.text = src.localPosition.x.ToString();
            xIF.onEndEdit.AddListener((str) => {
                // Unparsable input such as "abc" restores the stored value and leaves src and the
                // changed flag untouched; the same pattern repeats for all nine transform fields.
                if (!float.TryParse(str, out float value)) { xIF.text = src.localPosition.x.ToString(); return; }
                src.localPosition.x = value;
                // Rebuilds the scene object from src at once so the user sees the edit before
                // saving.
                SpacePlayerManager.Instance.UpdateSpaceSrcTransform(src); // 实时刷新画面
                srcParamChanged = true;
            });
            InputField yIF = settingRT.Find("PosItem/Panel/InputFieldY").GetComponent<InputField>();
            yIF.text = src.localPosition.y.ToString();
            yIF.onEndEdit.AddListener((str) => {
                if (!float.TryParse(str, out float value)) { yIF.text = src.localPosition.y.ToString(); return; }
                src.localPosition.y = value;
                SpacePlayerManager.Instance.UpdateSpaceSrcTransform(src); // 实时刷新画面
                srcParamChanged = true;
            });
            InputField zIF = settingRT.Find("PosItem/Panel/InputFieldZ").GetComponent<InputField>();
            zIF.text = src.localPosition.z.ToString();
            zIF.onEndEdit.AddListener((str) => {
                if (!float.TryParse(str, out float value)) { zIF.text = src.localPosition.z.ToString(); return; }
                src.localPosition.z = value;
                SpacePlayerManager.Instance.UpdateSpaceSrcTransform(src); // 实时刷新画面
                srcParamChanged = true;
            });

            InputField xIF2 = settingRT.Find("RotationItem/Panel/InputFieldX").GetComponent<InputField>();
            xIF2.text = src.localEulerAngles.x.ToString();
            xIF2.onEndEdit.AddListener((str) => {
                if (!float.TryParse(str, out float value)) { xIF2.text = src.localEulerAngles.x.ToString(); return; }
                src.localEulerAngles.x = value;
                SpacePlayerManager.Instance.UpdateSpaceSrcTransform(src); // 实时刷新画面
                srcParamChanged = true;
            });
            InputField yIF2 = settingRT.Find("RotationItem/Panel/InputFieldY").GetComponent<InputField>();
            yIF2.text = src.localEulerAngles.y.ToString();
            yIF2.onEndEdit.AddListener((str) => {
                if (!float.TryParse(str, out float value)) { yIF2.text = src.localEulerAngles.y.ToString(); return; }
                src.localEulerAngles.y = value;
                SpacePlayerManager.Instance.UpdateSpaceSrcTransform(src); // 实时刷新画面
                srcParamChanged = true;
            });
            InputField zIF2 = settingRT.Find("RotationItem/Panel/InputFieldZ").GetComponent<InputField>();
            zIF2.text = src.localEulerAngles.z.ToString();
            zIF2.onEndEdit.AddListener((str) => {
                if (!float.TryParse(str, out float value)) { zIF2.text = src.localEulerAngles.z.ToString(); return; }
                src.localEulerAngles.z = value;
                SpacePlayerManager.Instance.UpdateSpaceSrcTransform(src); // 实时刷新画面
                srcParamChanged = true;
            });

            InputField xIF3 = settingRT.Find("ScaleItem/Panel/InputFieldX").GetComponent<InputField>();
            xIF3.text = src.localScale.x.ToString();
            xIF3.onEndEdit.AddListener((str) => {
                if (!float.TryParse(str, out float value)) { xIF3.text = src.localScale.x.ToString(); return; }
                src.localScale.x = value;
                SpacePlayerManager.Instance.UpdateSpaceSrcTransform(src); // 实时刷新画面
                srcParamChanged = true;
            });
            InputField yIF3 = settingRT.Find("ScaleItem/Panel/InputFieldY").GetComponent<InputField>();
            yIF3.text = src.localScale.y.ToString();
            yIF3.onEndEdit.AddListener((str) => {
                if (!float.TryParse(str, out float value)) { yIF3.text = src.localScale.y.ToString(); return; }
                src.localScale.y = value;
                SpacePlayerManager.Instance.UpdateSpaceSrcTransform(src); // 实时刷新画面
                srcParamChanged = true;
            });
            InputField zIF3 = settingRT.Find("ScaleItem/Panel/InputFieldZ").GetComponent<InputField>();
            zIF3.text = src.localScale.z.ToString();
            zIF3.onEndEdit.AddListener((str) => {
                if (!float.TryParse(str, out float value)) { zIF3.text = src.localScale.z.ToString(); return; }
                src.localScale.z = value;
                SpacePlayerManager.Instance.UpdateSpaceSrcTransform(src); // 实时刷新画面
                srcParamChanged = true;
            });

            // 导入资源可以指定空间，并且指定空间后资源就不可以移动了
            Dropdown fixedSpaceDD = settingRT.Find("SpaceObjItem/Panel/Dropdown").GetComponent<Dropdown>();
            fixedSpaceDD.options = dropdownOptionList;
            fixedSpaceDD.onValueChanged.AddListener((i) => {
                // Example: with objects [A, B], choosing option 2 stores B's ID; option 0 clears
                // the binding with an empty ID.
                if (i == 0) src.fixedSpaceID = "";
                else src.fixedSpaceID = SpacePlayerManager.Instance.SpaceObjsList[i - 1].ID;
                srcParamChanged = true;
            });
            // 根据之前的设定，显示下拉菜单的默认值
            if (src.fixedSpaceID == "") fixedSpaceDD.SetValueWithoutNotify(0);
            else
            {
                for(int i = 0, max = SpacePlayerManager.Instance.SpaceObjsList.Count; i < max; i++)
                {
                    Debug.Log("");
                    if (SpacePlayerManager.Instance.SpaceObjsList[i].ID == src.fixedSpaceID)
                    {
                        fixedSpaceDD.SetValueWithoutNotify(i + 1);
                        break;
                    }
                }
            }

            // 绑定保存按钮
            settingRT.Find("SaveParaBtn").GetComponent<Button>().onClick.AddListener(() => {
                // Saving with no pending change only shows a tip, so SaveSrcParams runs only after
                // an edit.
                if (srcParamChanged)
                {
                    SpacePlayerManager.Instance.SaveSrcParams();
                    srcParamChanged = false;
                }
                else TipsWinManager.Instance.ShowTips("没有参数改变，无需保存");
            });

            // 删除资源
            settingRT.Find("DeleteButton").GetComponent<Button>().onClick.AddListener(() =>
            {
                // 根据设计是删除资源后，父物体也一起消失
                MsgWinManager.Instance.ShowMsg("您可以通过列表条目钱的开关让其失活，则该资源会保留在列表中，但不会被自动播放，还可以重新激活。您是否确定从列表完全移除该资源？", "确定", () =>
                {
                    // The panel is cleared and the list rebuilt only in the success callback; on
                    // failure the returned message is shown as a tip and the panel stays.
                    SpacePlayerManager.Instance.RemoveSrc(src, () =>
                    {
                        // 删除资源的回调完成，先清理已有的资源设置面板
                        for (int i = 0, max = sourceSettingParent.childCount; i < max; i++)
                        {
                            Destroy(sourceSettingParent.GetChild(i).gameObject);
                        }
                        // 并刷新资源列表UI
                        ListWin.Instance.InitializeSrcsListUI();
                    }, (str) => TipsWinManager.Instance.ShowTips(str));
                });
            });

        }

        /// <summary>
        /// Uses the x position as the visible state: shown sits at -2, hidden at the window width.
        /// Example: width 400, shown at -2, so a call slides to 400 and fades out; the next call
        /// sees 400 ≥ 0 and slides back. A call mid-tween decides from wherever the panel is then.
        /// </summary>
        internal void SwitchVisible()
        {
            if (winRect.anchoredPosition.x < 0)
            {
                winRect.DOAnchorPos3DX(winRect.sizeDelta.x, 0.3f);
                myCanvasGroup.DOFade(0, 0.3f);
                // The background is deactivated only once its fade ends, so it stays visible for
                // the whole hide animation.
                bgCanvasGroup.DOFade(0, 0.3f).onComplete = () => {
                    bgCanvasGroup.gameObject.SetActive(false);
                    bgCanvasGroup.DOFade(0, 0.3f);
                    bgCanvasGroup.interactable = false;
                    bgCanvasGroup.blocksRaycasts = false;
                };
            }
            else
            {
                winRect.DOAnchorPos3DX(-2f, 0.3f);
                myCanvasGroup.DOFade(1, 0.3f);
                // The background is activated before its fade-in starts so the fade can be seen,
                // and it blocks raycasts at once.
                bgCanvasGroup.gameObject.SetActive(true);
                bgCanvasGroup.DOFade(1, 0.3f);
                bgCanvasGroup.interactable = true;
                bgCanvasGroup.blocksRaycasts = true;
            }
        }
    }
}
