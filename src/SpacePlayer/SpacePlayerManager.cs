/*
 * Runs a multi-display spatial player. It reads display indices from CustomConfig.json, then
 * parses the licensed space into a pivot transform, screen edges, a viewer prefab and an
 * interactive camera. It then loads background frames, attachments and playable sources from asset
 * bundles, additive scenes or video files. Source loads fetch their bundle first (video excepted),
 * fade out the current source, then replace the single bundle held for that kind. The playlist in
 * Custom.json, with curPlayingNum and curPlayingSrc, drives JudgeNext and OnSwitchAction whenever
 * a source advances.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Video;
using SimpleJSON;
using Camera = UnityEngine.Camera;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using DG.Tweening;
using UnityEngine.UI;
using UnityEngine.Networking;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Linq;
using Wormhole;

namespace SpacePlayer
{
    public class SpacePlayerManager : MonoBehaviour
    {
        /// <summary>
        /// Holds the last instance to run Awake. Awake overwrites it unconditionally, so a second
        /// manager replaces the first as the global reference instead of being destroyed.
        /// </summary>
        public static SpacePlayerManager Instance;
        [Header("预置的灯光组")]
        private Transform preLightsTran;//场景中自动创建的灯光组
        [Header("自动加载默认的背景空间(仅编辑器中和独立发布程序时有用），自定义背景空间的话指定该值为≥0且小于spaceObjsList元素个数的整数即可")]
        public int defaultSpaceObjNumberInList = -1;
        [Header("当前是否处于播放器中，编辑器中和独立发布程序均不要勾选此项")]
        public bool inPlayer;

        //公开变量
        public SpacePlayerViewer SpaceViewer { get { return spaceViewer; } }
        public Camera InteractiveCam { get { return interactiveCam; } }
        /// <summary>
        /// Holds the playlist and imported background spaces. It stays an empty instance unless
        /// Custom.json exists in the player, and SaveSrcParams rewrites it to disk after imports
        /// and removals.
        /// </summary>
        public CustomList customList { get; protected set; } = new CustomList();
        /// <summary>
        /// The three display indices come from CustomConfig.json and stay 0 when the file or the
        /// key is absent. The two rendering values are clamped to the last existing display;
        /// assistantDisplay is used exactly as read.
        /// </summary>
        public int assistantDisplay { get; private set; }
        public int renderingDisplayLeft { get; private set; }
        public int renderingDisplayRight { get; private set; }
        public List<SpaceObj> SpaceObjsList { get { return spaceObjsList; } }
        public BaseSpace space { get; protected set; }
        /// <summary>
        /// Set by CreateSpaceObj as soon as it is called, before any coroutine it starts has
        /// finished. It therefore records that a background was requested, not that its bundle has
        /// arrived.
        /// </summary>
        public bool loadedSpaceObj { get; protected set; }
        /// <summary>
        /// Records whether Custom.json was present when the player configuration ran. It stays
        /// false in the editor and in standalone builds, where the check is skipped.
        /// </summary>
        public bool customExist { get; protected set; }
        //私有变量
        protected SpacePlayerViewer spaceViewer;
        protected Camera interactiveCam;
        /// <summary>
        /// Root transform that carries the licensed space position and rotation. Frames,
        /// attachments and prefab sources are parented under it and placed in its local space, and
        /// it persists across scene loads.
        /// </summary>
        internal Transform spacePivotTran;
        internal Canvas controlCanvas;
        /// <summary>
        /// Both canvases are looked up only in player mode. extendCanvas follows the left rendering
        /// display and controlCanvas follows the assistant display; both stay null elsewhere.
        /// </summary>
        internal Canvas extendCanvas;

        /// <summary>
        /// Created lazily by CaptureVirtualScreenEffect, for screen types other than
        /// MultiSmoothScreen.
        /// </summary>
        internal VirtualScreenBody virtualScreenBody;

        /// <summary>
        /// The background frame currently held. While it is non-null, CreateSpaceObj skips loading
        /// and only reports success.
        /// </summary>
        private GameObject spaceGO;
        /// <summary>
        /// Each bundle field holds at most one loaded bundle of its kind. Once a replacement has
        /// downloaded successfully, the previous one is unloaded with true, which also unloads
        /// every asset loaded from it.
        /// </summary>
        private AssetBundle spaceObjBundle;
        private AssetBundle attachObjBundle;

        public Hand mainHand;
        /// <summary>
        /// Licensed spaceObjs followed by custom ones. InitializeSpaceObjsList rebuilds it from
        /// scratch, so indices follow that order.
        /// </summary>
        protected List<SpaceObj> spaceObjsList = new List<SpaceObj>();
        /// <summary>
        /// Indices into customList.srcs whose active flag is set. UpdateActiveSrcsList refills it
        /// before each random pick.
        /// </summary>
        private List<int> activeNumList = new List<int>();
        private const string customName = "Custom.json";
        /// <summary>
        /// Full path of Custom.json. It is assigned only in player mode, and SaveSrcParams writes
        /// to it.
        /// </summary>
        private string customUrl;

        /// <summary>
        /// The SpaceSourceObj of the current prefab or scene source. It is null while a video
        /// plays, and the transition code uses that to choose between the 3D fade-out and the video
        /// fade-out.
        /// </summary>
        protected SpaceSourceObj curSpaceSourceObj;
        private AssetBundle spaceSrcBundle;
        /// <summary>
        /// Index in customList.srcs of the entry JudgeNext last chose. The value -1 marks that
        /// nothing further should play.
        /// </summary>
        private int curPlayingNum;
        private SpaceSrc curPlayingSrc;
        /// <summary>
        /// Time.time at which the current source started. Update divides the elapsed time by
        /// curPlayingSrc.duration to report progress.
        /// </summary>
        private float curStartTime;

        /// <summary>
        /// Base parameters for web requests. InitializePlayer fills it with a single machineCode
        /// entry.
        /// </summary>
        internal RequestParamKeyValue[] webRequestBaseParams;

        //在编辑器中才用到的变量
        private BaseSpace spaceInEditor;
        /// <summary>
        /// Editor-only world-space screen edges, computed by ParseSpaceDataInEditor for gizmo
        /// drawing. They are kept separate from space.screenEdgesInWorld, which the runtime path
        /// fills.
        /// </summary>
        private List<EdgeVector3> screenEdgesInWorld;

        /// <summary>
        /// Lets callers set the playlist position directly. JudgeNext searches from the index after
        /// this value, so setting 2 makes LoopList and ListOnce start looking at index 3.
        /// </summary>
        public int CurPlayingNum
        {
            get { return curPlayingNum; }
            set
            {
                curPlayingNum = value;
            }
        }
        private void Awake()
        {
            DontDestroyOnLoad(gameObject);
            // Order matters below. Display indices must be read before InitializeAssistantCamera
            // assigns targetDisplay. InitializePlayerConfig must set space first, because the
            // camera setup returns early and the request component is skipped when space is null.
            if (Instance != null)
            {
                Instance = null;
            }
            Instance = this;
            InitializeDisplayInfo();
            InitializePlayerConfig();

            Debug.Log("Display.displays.Length:" + Display.displays.Length);
            InitializeAssistantCamera();

            if (space != null && WeChatRequestManager.Instance == null)
            {
                // Adds a request manager component only when a valid space was parsed and no
                // instance exists yet.
                gameObject.AddComponent<WeChatRequestManager>();
            }

            preLightsTran = transform.Find("PresetLights");

            //初始化手势配置
            if (mainHand == null)
            {
                // Falls back to the first Hand among the children. Update calls ParseHandInfo and
                // ExecuteAction on it each frame only when one was found.
                mainHand = GetComponentInChildren<Hand>();
            }
            if (mainHand != null)
            {
                mainHand.Initialize();
            }
            else
            {
                Debug.Log("没有为mainHand赋值。");
            }

            //删除初次进行空间截屏时的临时显示的框架
            GameObject tempFrame = GameObject.Find("SpaceFrameTemp");
            if (tempFrame != null)
            {
                Destroy(tempFrame);
            }
        }

        /// <summary>
        /// Reads the optional display mapping from StreamingAssets/CustomConfig.json. Canvases are
        /// looked up only in player mode, so outside the player extendCanvas stays null and is
        /// never retargeted.
        /// </summary>
        private void InitializeDisplayInfo()
        {
            if (inPlayer)
            {
                Transform tran = transform.Find("ExtendCanvas");
                if (tran != null)
                {
                    extendCanvas = tran.GetComponent<Canvas>();
                }
                tran = transform.Find("ControlCanvas");
                if (tran != null)
                {
                    controlCanvas = tran.GetComponent<Canvas>();
                }
            }
            string customConfigUrl = Path.Combine(Application.streamingAssetsPath, "CustomConfig.json");
            if (File.Exists(customConfigUrl))
            {
                string customConfigJson = File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "CustomConfig.json"));
                JSONNode customConfigJSON = JSONNode.Parse(customConfigJson);
                if (customConfigJSON != null)
                {
                    if (customConfigJSON.HasKey("AssistantDisplay"))
                    {
                        assistantDisplay = customConfigJSON["AssistantDisplay"].AsInt;
                    }
                    if (customConfigJSON.HasKey("RenderingDisplayLeft"))
                    {
                        renderingDisplayLeft = customConfigJSON["RenderingDisplayLeft"].AsInt;
                        // Example: with two displays and RenderingDisplayLeft set to 3, the clamp
                        // gives 2 - 1 = 1. Negative values are not clamped.
                        if (renderingDisplayLeft >= Display.displays.Length)
                        {
                            renderingDisplayLeft = Display.displays.Length - 1;
                        }
                    }
                    if (customConfigJSON.HasKey("RenderingDisplayRight"))
                    {
                        renderingDisplayRight = customConfigJSON["RenderingDisplayRight"].AsInt;
                        if (renderingDisplayRight >= Display.displays.Length)
                        {
                            renderingDisplayRight = Display.displays.Length - 1;
                        }
                    }
                }
            }
            if (extendCanvas != null)
            {
                extendCanvas.targetDisplay = renderingDisplayLeft;
            }
        }

        public void InitializePlayerConfig()
        {
            // Parses the licensed space. With a valid space it builds the pivot and viewer, reads
            // Custom.json in the player, merges the space lists and, outside the player, loads the
            // chosen default background. Otherwise it logs, shows a tip and leaves space null, so
            // later setup steps return early.
            space = SpacePlayerLicUtility.ParseSpace(inPlayer);
            if (space != null)
            {
                InitializePlayer();
                if (inPlayer)
                {
                    customUrl = Path.Combine(Application.persistentDataPath, customName);
                    var fileInfo = new FileInfo(customUrl);
                    if (!fileInfo.Exists)
                    {
                        //没有本地资源列表
                        customExist = false;
                        Debug.Log("暂时没有本地列表");
                    }
                    else
                    {
                        customExist = true;
                        //加载资源列表
                        InitializeCustomList();
                    }
                }
                // Runs after InitializeCustomList, so custom spaceObjs are appended after the
                // licensed ones.
                InitializeSpaceObjsList();
                //编辑器中和独立发布程序直接自动加载指定的背景空间
                if (!inPlayer && defaultSpaceObjNumberInList > -1)
                {
                    // Example: with three entries in spaceObjsList, a value of 3 logs an error
                    // instead of indexing past the end.
                    if (defaultSpaceObjNumberInList < spaceObjsList.Count)
                    {
                        CreateSpaceObj(spaceObjsList[defaultSpaceObjNumberInList]);
                    }
                    else
                    {
                        Debug.LogError("指定的defaultSpaceObjNumberInList的值超过了可用的预置背景空间总数");
                    }
                }
            }
            else
            {
                Debug.Log("没有正确的许可证");
                TipsWinManager.Instance.ShowTips("没有正确的许可证", 0f);
            }
        }

        /// <summary>
        /// 初始化空间配置（id和名称）
        /// </summary>
        internal void InitializePlayer()
        {
            // Runs only after space is parsed. InitializeSpaceData builds the pivot and
            // world-space screen edges first, so the space handed to the viewer already carries
            // them.
            Debug.Log("Space:" + space.machineCode);

            //根据许可证中的空间布局具体参数进行定制初始化
            InitializeSpaceData(space);
            //初始化产生渲染输出部分
            CreateViewer(space);
            //生成用于请求参数
            webRequestBaseParams = new RequestParamKeyValue[] {
                new RequestParamKeyValue() { key= "machineCode", value=space.machineCode}
                };
        }
        /// <summary>
        /// 初始化自定义列表
        /// </summary>
        internal void InitializeCustomList()
        {
            // Expects the file to exist; InitializePlayerConfig calls this only after checking for
            // it. The deserialized object replaces customList entirely.
            StreamReader reader = new StreamReader(customUrl);
            var str = reader.ReadToEnd();
            reader.Close();
            Debug.Log("CustomListData: " + str);
            customList = JsonUtility.FromJson<CustomList>(str);
        }
        /// <summary>
        /// 初始化空间对象列表
        /// </summary>
        internal void InitializeSpaceObjsList()
        {
            // Clearing first keeps repeated calls from duplicating entries. Licensed entries come
            // before custom ones, and defaultSpaceObjNumberInList refers to this order.
            spaceObjsList.Clear();
            if (space.spaceObjs != null)
            {
                for (int i = 0, len = space.spaceObjs.Count; i < len; i++)
                {
                    spaceObjsList.Add(space.spaceObjs[i]);
                }
            }
            if (customList != null && customList.spaceObjs != null)
            {
                for (int i = 0, len = customList.spaceObjs.Count; i < len; i++)
                {
                    spaceObjsList.Add(customList.spaceObjs[i]);
                }
            }
        }
        /// <summary>
        /// 初始化屏幕配置参数
        /// </summary>
        /// <param name="space"></param>
        private void InitializeSpaceData(BaseSpace space)
        {
            //查找是否已经定义了空间参考位置物体
            GameObject spacePivot = GameObject.Find("SpacePivotRoot");
            // Reuses a SpacePivotRoot already placed in the scene if one exists, and otherwise
            // creates it. Either way, its pose is overwritten with the licensed position and
            // rotation.
            if (spacePivot == null)
            {
                spacePivotTran = new GameObject("SpacePivotRoot").transform;
            }
            else
            {
                spacePivotTran = spacePivot.transform;
            }
            spacePivotTran.localPosition = space.position;
            spacePivotTran.localEulerAngles = space.localEulur;
            DontDestroyOnLoad(spacePivotTran.gameObject);
            //根据空间定义参数配置屏幕参数，变换到空间参考坐标系中
            space.screenEdgesInWorld = new List<EdgeVector3>();
            // Both endpoints of each local edge are transformed through the pivot, so the licensed
            // pose moves every screen edge with it. Example: with the pivot at (0,0,5), no
            // rotation and unit scale, the local point (1,0,0) becomes (1,0,5).
            for (int i = 0, len = space.screenlocalEdgesList.Length; i < len; i++)
            {
                var item = new EdgeVector3()
                {
                    point1 = spacePivotTran.TransformPoint(this.space.screenlocalEdgesList[i].point1),
                    point2 = spacePivotTran.TransformPoint(this.space.screenlocalEdgesList[i].point2)
                };
                this.space.screenEdgesInWorld.Add(item);
            }
        }

        /// <summary>
        /// 初始化屏幕渲染输出,同时创建及初始化Wormhole端口
        /// </summary>
        /// <param name="_space"></param>
        private void CreateViewer(BaseSpace _space)
        {
            // Instantiates the Resources prefab that matches screenType under this transform and
            // initializes it with the space. For any other screen type no case matches and
            // spaceViewer stays null.
            switch (_space.screenType)
            {
                case SPScreenType.MultiSmoothScreen:
                    {
                        Transform smoothMultiSpaceViewerTran = Instantiate(Resources.Load<Transform>("MultiSmoothScreenViewer"), transform);
                        smoothMultiSpaceViewerTran.name = "MultiSmoothScreenViewer";
                        spaceViewer = smoothMultiSpaceViewerTran.GetComponent<MultiSmoothScreenViewer>();
                        spaceViewer.InitializeViewer(_space);
                        break;
                    }
                case SPScreenType.MultiSplitScreen:
                    {
                        Transform multiSpaceViewerTran = Instantiate(Resources.Load<Transform>("MultiSplitScreenViewer"), transform);
                        multiSpaceViewerTran.name = "MultiSplitScreenViewer";
                        spaceViewer = multiSpaceViewerTran.GetComponent<MultiSplitScreenViewer>();
                        spaceViewer.InitializeViewer(_space);
                        break;
                    }
                case SPScreenType.MultiNonRectPartsScreen:
                    {
                        Transform nonRectPartsInOneScreenViewerTran = Instantiate(Resources.Load<Transform>("MultiNonRectPartsScreenViewer"), transform);
                        nonRectPartsInOneScreenViewerTran.name = "MultiNonRectPartsScreenViewer";
                        spaceViewer = nonRectPartsInOneScreenViewerTran.GetComponent<NonRectPartsInOneScreenViewer>();
                        spaceViewer.InitializeViewer(_space);
                        break;
                    }
            }
        }

        public void UpdateActiveSrcsList()
        {
            // Example: active flags [true, false, true] give [0, 2]. A null srcs list leaves the
            // list empty.
            activeNumList.Clear();
            if (customList.srcs != null)
            {
                for (int i = 0, len = customList.srcs.Count; i < len; i++)
                {
                    if (customList.srcs[i].active)
                    {
                        activeNumList.Add(i);
                    }
                }
            }
        }

        /// <summary>
        /// 创建渲染输出空间
        /// </summary>
        /// <param name="_spaceObjData"></param>
        /// <param name="doneAction"></param>
        /// <param name="failedAction"></param>
        public void CreateSpaceObj(SpaceObj _spaceObjData, Action doneAction = null, Action<string> failedAction = null)
        {
            // Loads only when no frame is held; otherwise it reports success at once and keeps the
            // existing frame. Whenever spaceGO was null, the visible flag is set whether the URL
            // was empty or not.
            if (spaceGO == null)
            {
                if (!string.IsNullOrEmpty(_spaceObjData.url))
                {
                    Debug.Log("加载幻空间模型");
                    StartCoroutine(LoadSpace(_spaceObjData, doneAction, failedAction));
                }
                else
                {
                    failedAction?.Invoke("背景空间URL为空");
                }
                _spaceObjData.visible = true;
            }
            else doneAction?.Invoke(); // 加载时由LoadSpace在成功后调用
            loadedSpaceObj = true;
        }

        public void DestroySpaceObj(SpaceObj _spaceObjData)
        {
            // Does nothing when the data object holds no instance. Otherwise it destroys the frame
            // instance recorded on that object and marks it hidden.
            if (_spaceObjData.spaceGO != null)
            {
                Destroy(_spaceObjData.spaceGO);
                _spaceObjData.spaceGO = null;
                _spaceObjData.visible = false;
            }
        }

        public IEnumerator LoadSpace(SpaceObj _spaceObjData, Action doneAction = null, Action<string> failedAction = null)
        {
            // Resolves the path under persistentDataPath in the player, or StreamingAssets
            // otherwise. On a successful download it replaces spaceObjBundle and adds the frame
            // under the pivot at zero local position and rotation. Exactly one of doneAction and
            // failedAction runs, and the request is disposed either way.
            string url = "";

            if (inPlayer)
            {
                url = Path.Combine(Application.persistentDataPath, _spaceObjData.url);
            }
            else
            {
                url = Path.Combine(Application.streamingAssetsPath, _spaceObjData.url);
            }
            UnityWebRequest request = UnityWebRequestAssetBundle.GetAssetBundle(url);
            yield return request.SendWebRequest();
            if (request.result == UnityWebRequest.Result.Success)
            {
                if (spaceObjBundle != null)
                {
                    spaceObjBundle.Unload(true);
                }
                Debug.Log("空间加载成功");
                spaceObjBundle = DownloadHandlerAssetBundle.GetContent(request);
                // Only the first asset name is used, so a frame bundle needs its frame prefab
                // first. An empty bundle makes the index throw.
                GameObject obj = spaceObjBundle.LoadAsset<GameObject>(spaceObjBundle.GetAllAssetNames()[0]);
               

                //重置SpaceMesh的位置，旋转，缩放到初始状态
                SPSpaceObj gameObj = spacePivotTran.GetComponentInChildren<SPSpaceObj>();
                if (gameObj != null)
                {
                    Destroy(gameObj.gameObject);
                }
                GameObject spaceFrame = Instantiate(obj);
                spaceFrame.name = "SpaceFrame";
                spaceFrame.transform.SetParent(spacePivotTran);
                spaceFrame.transform.localPosition = Vector3.zero;
                spaceFrame.transform.localEulerAngles = Vector3.zero;
                gameObj = spaceFrame.GetComponent<SimpleSpaceObj>();
                if (gameObj == null)
                {
                    gameObj = spaceFrame.AddComponent<SimpleSpaceObj>();
                }
                spaceGO = spaceFrame;
                _spaceObjData.spaceGO = spaceFrame;
                doneAction?.Invoke();
            }
            else
            {
                Debug.Log("空间加载失败");
                failedAction?.Invoke($"{url}加载失败");
            }
            request.Dispose();
        }
        /// <summary>
        /// 加载附加物体(预置在附加物体资源包里)
        /// </summary>
        /// <param name="_attachObjData"></param>
        /// <param name="doneAction"></param>
        /// <param name="failedAction"></param>
        /// <returns></returns>
        public IEnumerator LoadAttachSrc(AttachObjData _attachObjData, Action doneAction = null, Action<string> failedAction = null)
        {
            string url;

            // Uses the same path rules as LoadSpace. Attachments are instantiated under the pivot
            // without removing earlier ones, but unloading the previous attachObjBundle with true
            // unloads the assets that earlier instances may still reference.
            if (inPlayer)
            {
                url = Path.Combine(Application.persistentDataPath, _attachObjData.url);
            }
            else
            {
                url = Path.Combine(Application.streamingAssetsPath, _attachObjData.url);
            }
            UnityWebRequest request = UnityWebRequestAssetBundle.GetAssetBundle(url);
            yield return request.SendWebRequest();
            if (request.result == UnityWebRequest.Result.Success)
            {
                if (attachObjBundle != null)
                {
                    attachObjBundle.Unload(true);
                }
                Debug.Log("附加资源加载成功");
                attachObjBundle = DownloadHandlerAssetBundle.GetContent(request);

                GameObject obj = attachObjBundle.LoadAsset<GameObject>(attachObjBundle.GetAllAssetNames()[0]);
                //重置SpaceMesh的位置，旋转，缩放到初始状态
                GameObject attachObj = Instantiate(obj, spacePivotTran);
                attachObj.transform.localPosition = Vector3.zero;
                attachObj.transform.localEulerAngles = Vector3.zero;

                doneAction?.Invoke();
            }
            else
            {
                Debug.Log("附加资源加载失败");
                failedAction?.Invoke($"{url}加载失败");
            }
            request.Dispose();
        }

        /// <summary>
        ///移动端或PC端视角摄像机初始化
        /// </summary>
        public void InitializeAssistantCamera()
        {
            // Requires a parsed space with at least two screen edges; without them the method
            // returns before any camera is found or created.
            if (space == null) return;

            if (space.screenlocalEdgesList.Length < 2)
            {
                Debug.Log("屏幕边定义的列表长度不够，不符合要求");
                return;
            }
            // Uses the first Camera on this object or its children, and creates an InteractiveCam
            // child only if none exists.
            interactiveCam = GetComponentInChildren<Camera>();
            if (interactiveCam == null)
            {
                Transform interactiveCamTran = new GameObject("InteractiveCam").transform;

                interactiveCamTran.SetParent(transform);
                interactiveCam = interactiveCamTran.gameObject.AddComponent<Camera>();
            }



            interactiveCam.targetDisplay = assistantDisplay;
            // -1 has every layer bit set. Subtracting 1<<6 (64) and 1<<7 (128) clears layers 6 and
            // 7, so the camera renders every other layer.
            interactiveCam.cullingMask = -1 - (1 << 6) - (1 << 7);
            // Pose is local to this manager's transform and comes from the license.
            interactiveCam.transform.localPosition = space.cameraPosition;
            interactiveCam.transform.localEulerAngles = space.cameraLocalEulur;
            interactiveCam.fieldOfView = space.camFOV;

            // The camera draws only when the assistant display differs from the left rendering
            // display. When the two share a display it starts disabled, and
            // SwitchInteractiveCamera can toggle it on setups with a single display.
            if (assistantDisplay != renderingDisplayLeft)
            {
                interactiveCam.enabled = true;
            }
            else
            {
                interactiveCam.enabled = false;
            }
            if (controlCanvas != null)
            {
                controlCanvas.targetDisplay = assistantDisplay;
            }
        }

        //初始化副屏
        private void Start()
        {
            // Calls Activate on every entry in Display.displays, which the target display indices
            // set above rely on for output beyond the main display.
            for (int i = 0; i < Display.displays.Length; i++)
            {
                Display.displays[i].Activate();
            }
        }
        private void Update()
        {
            if (mainHand != null)
            {
                mainHand.ParseHandInfo();
            }
            //手势控制动作执行
            if (mainHand != null)
            {
                mainHand.ExecuteAction();
            }
            //实时执行进度游标
            if (curPlayingSrc != null)
            {
                // Progress is elapsed time over duration, clamped to 0..1, with the divisor held
                // to at least 1. Example: started at 10 s with duration 40, at 30 s progress is 20
                // / 40 = 0.5. A duration of 0 divides by 1 instead.
                float progress = Mathf.Clamp((Time.time - curStartTime) / Mathf.Max(curPlayingSrc.duration, 1), 0f, 1f);
                curPlayingSrc.progressAction?.Invoke(progress);
            }
            //键盘辅助控制
            if (Input.GetKeyUp(KeyCode.PageUp))
            {
                // PageUp and PageDown step the current source's ordered behaviors backward or
                // forward. They act only while something plays and the source has at least one
                // orderable behavior; a video never qualifies, because curSpaceSourceObj is null
                // for it.
                if (curPlayingSrc != null)
                {
                    if (curSpaceSourceObj != null && curSpaceSourceObj.orderableBehaviors != null && curSpaceSourceObj.orderableBehaviors.Length > 0)
                    {
                        curSpaceSourceObj.ExecutePreOrder();
                    }
                }
            }
            if (Input.GetKeyUp(KeyCode.PageDown))
            {
                if (curPlayingSrc != null)
                {
                    if (curSpaceSourceObj != null && curSpaceSourceObj.orderableBehaviors != null && curSpaceSourceObj.orderableBehaviors.Length > 0)
                    {
                        curSpaceSourceObj.ExecuteNextOrder();
                    }
                }
            }
            if (Input.GetKeyUp(KeyCode.F11))
            {
                // F11 toggles the interactive camera, subject to SwitchInteractiveCamera's display
                // conditions, and F12 captures the rendering output.
                SwitchInteractiveCamera();
            }
            if (Input.GetKeyUp(KeyCode.F12))
            {
                CaptureVirtualScreenEffect();
            }

        }

        /// <summary>
        /// 加载源（可以是来自拷贝进来的本地文件也可以是来自网络下载的链接）
        /// </summary>
        /// <param name="_spaceSrc"></param>
        /// <param name="doneAction"></param>
        /// <param name="failedAction"></param>
        public void LoadSource(SpaceSrc _spaceSrc, Action doneAction = null, Action<string> failedAction = null)
        {
            // A URL containing ':' is used as given, for example D:/media/a.mp4. Anything else is
            // joined to persistentDataPath, so clips/a.mp4 becomes persistentDataPath/clips/a.mp4.
            string totalUrl = _spaceSrc.url;
            if (!_spaceSrc.url.Contains(":"))
            {
                totalUrl = Path.Combine(Application.persistentDataPath, _spaceSrc.url);
            }
            Debug.Log("totalUrl:" + totalUrl);
            // The path must exist on the local file system; otherwise failedAction receives the
            // path and no coroutine starts.
            if (File.Exists(totalUrl))
            {
                // Extensions match exactly, including case. .mp4, .avi and .wmv play as video and
                // .spss loads as an additive scene bundle. Every other extension, upper-case
                // variants included, loads as a prefab bundle.
                switch (Path.GetExtension(totalUrl))
                {
                    case ".mp4":
                    case ".avi":
                    case ".wmv":
                        StartCoroutine(LoadVideo(_spaceSrc, totalUrl, doneAction, failedAction));
                        break;
                    case ".spss":
                        StartCoroutine(LoadSPSS(_spaceSrc, totalUrl, doneAction, failedAction));
                        break;
                    default:
                        StartCoroutine(LoadSPS(_spaceSrc, totalUrl, doneAction, failedAction));
                        break;
                }                
            }
            else
            {
                Debug.Log("文件不存在:" + totalUrl);
                failedAction?.Invoke($"{totalUrl}不存在");
            }
        }

        private IEnumerator LoadSPS(SpaceSrc _spaceSrc, string totalUrl, Action doneAction = null, Action<string> failedAction = null)
        {
            // Downloads first and tears down the current source only afterwards, so a failed
            // download leaves playback untouched. Teardown sends -1 to the old progress callback
            // and fades out the 3D source (over its own FadeOut duration) or the video screen (0.5
            // s). It then waits and unloads the last added scene for a scene source; the new
            // prefab fades in over the same duration.
            UnityWebRequest request = UnityWebRequestAssetBundle.GetAssetBundle(totalUrl);
            yield return request.SendWebRequest();
            if (request.result == UnityWebRequest.Result.Success)
            {
                float duration = 0.5f;//默认切换视频播放到SP播放时的过渡时间

                if (curPlayingSrc != null)
                {
                    curPlayingSrc.progressAction?.Invoke(-1);
                    curPlayingSrc = null;
                    if (curSpaceSourceObj != null)
                    {
                        // Clears the old entry's srcGO, so UpdateSpaceSrcTransform no longer moves
                        // the object that is fading out.
                        curSpaceSourceObj.sourse.srcGO = null;
                        duration = curSpaceSourceObj.FadeOut();

                        spaceViewer.FadeOutFrom3DSourceScreen(duration);

                        yield return new WaitForSeconds(duration);
                        if (curSpaceSourceObj.isSceneSrc)
                        {
                            // Unloads the most recently added scene, taking it to be the scene
                            // source's. With only one scene open, nothing is unloaded.
                            if (SceneManager.sceneCount > 1)
                            {
                                yield return SceneManager.UnloadSceneAsync(SceneManager.GetSceneAt(SceneManager.sceneCount - 1));
                            }
                        }
                        curSpaceSourceObj = null;
                    }
                    else
                    {
                        spaceViewer.FadeOutFromVideoScreen(duration);
                        yield return new WaitForSeconds(duration);
                    }
                }
                // The previous bundle is unloaded only after the fade-out wait, so assets loaded
                // from it stay in place while the old source is still fading.
                if (spaceSrcBundle != null)
                {
                    spaceSrcBundle.Unload(true);
                }
                Debug.Log("播放资源加载成功");
                spaceSrcBundle = DownloadHandlerAssetBundle.GetContent(request);
                Debug.Log(spaceSrcBundle.name);
                // Instantiates the bundle's first asset and places it under the pivot with the
                // list entry's local position, rotation and scale.
                GameObject obj = spaceSrcBundle.LoadAsset<GameObject>(spaceSrcBundle.GetAllAssetNames()[0]);
                GameObject objSample = Instantiate(obj);
                objSample.name = "SpaceSourceObj";
                objSample.transform.SetParent(spacePivotTran);
                objSample.transform.localPosition = _spaceSrc.localPosition;
                objSample.transform.localEulerAngles = _spaceSrc.localEulerAngles;
                objSample.transform.localScale = _spaceSrc.localScale;
                _spaceSrc.srcGO = objSample;
                //开启预置光照
                if (inPlayer && preLightsTran != null)
                {
                    preLightsTran.gameObject.SetActive(true);
                }
                
                SpaceSourceObj _spaceSourceObj = objSample.GetComponent<SpaceSourceObj>();
                if (_spaceSourceObj == null)
                {
                    _spaceSourceObj = objSample.AddComponent<SpaceSourceObj>();
                }
                // A non-empty mediaID on the list entry overrides the prefab's, and an empty one
                // adopts the prefab's ID. The entry and the component therefore end up matching
                // whenever either has an ID, which CallOrder relies on.
                if (string.IsNullOrEmpty(_spaceSrc.mediaID))
                {
                    if (!string.IsNullOrEmpty(_spaceSourceObj.mediaID))
                    {
                        _spaceSrc.mediaID = _spaceSourceObj.mediaID;
                    }
                }
                else
                {
                    if (_spaceSrc.mediaID != _spaceSourceObj.mediaID)
                    {
                        _spaceSourceObj.mediaID = _spaceSrc.mediaID;
                    }
                }
                _spaceSourceObj.sourse = _spaceSrc;
                _spaceSourceObj.switchNextAction = null;
                // Any handler the prefab carried is replaced, so invoking switchNextAction from
                // the source runs OnSwitchAction and advances the playlist.
                _spaceSourceObj.switchNextAction = OnSwitchAction;
                _spaceSourceObj.isSceneSrc = false;
                if (_spaceSourceObj.WormholeSrc != null)
                {
                    _spaceSourceObj.WormholeSrc.SetMainSrcPath(totalUrl);
                }                   
                curSpaceSourceObj = _spaceSourceObj;

                spaceViewer.FadeInTo3DSourceScreen(duration);
                //如果当前空间简易辅助框架对象上的组件存在旋转跟随模式，则不允许在场景中显示该框架
                if (curSpaceSourceObj.GetComponentInChildren<SPSpaceObj>() != null)
                {
                    spaceGO?.SetActive(false);
                }
                else
                {
                    spaceGO?.SetActive(true);
                }

                // Playback state is set last, so Update starts reporting progress from here. The
                // duration comes from the source component rather than the list entry.
                curPlayingSrc = _spaceSrc;
                curStartTime = Time.time;
                curPlayingSrc.duration = curSpaceSourceObj.duration;

                doneAction?.Invoke();
            }
            else
            {
                Debug.Log("播放资源加载失败");
                failedAction?.Invoke($"{totalUrl}加载失败");
            }
            request.Dispose();
        }
        private IEnumerator LoadSPSS(SpaceSrc _spaceSrc, string totalUrl, Action doneAction = null, Action<string> failedAction = null)
        {
           
            // Follows the same download-then-teardown sequence as LoadSPS, but loads the bundle's
            // first scene path additively instead of instantiating a prefab.
            UnityWebRequest request = UnityWebRequestAssetBundle.GetAssetBundle(totalUrl);
            yield return request.SendWebRequest();
            if (request.result == UnityWebRequest.Result.Success)
            {
                float duration = 0.5f;
                if (curPlayingSrc != null)
                {
                    curPlayingSrc.progressAction?.Invoke(-1);
                    curPlayingSrc = null;
                    if (curSpaceSourceObj != null)
                    {
                        curSpaceSourceObj.sourse.srcGO = null;
                        duration = curSpaceSourceObj.FadeOut();

                        spaceViewer.FadeOutFrom3DSourceScreen(duration);

                        yield return new WaitForSeconds(duration);
                        if (curSpaceSourceObj.isSceneSrc)
                        {
                            if (SceneManager.sceneCount > 1)
                            {
                                yield return SceneManager.UnloadSceneAsync(SceneManager.GetSceneAt(SceneManager.sceneCount - 1));
                            }
                        }
                        curSpaceSourceObj = null;
                    }
                    else
                    {
                        spaceViewer.FadeOutFromVideoScreen(duration);
                        yield return new WaitForSeconds(duration);
                    }
                }
                if (spaceSrcBundle != null)
                {
                    spaceSrcBundle.Unload(true);
                }
                spaceSrcBundle = DownloadHandlerAssetBundle.GetContent(request);

                var asyncOperation = SceneManager.LoadSceneAsync(spaceSrcBundle.GetAllScenePaths()[0], LoadSceneMode.Additive);
                // The completion handler makes the newly loaded scene, the last in SceneManager's
                // list, the active one, and turns off the preset lights.
                asyncOperation.completed += (operation) =>
                {
                    SceneManager.SetActiveScene(SceneManager.GetSceneAt(SceneManager.sceneCount - 1));//将加载的场景设置为激活场景以便光照的转换
                if (preLightsTran != null)
                    {
                        preLightsTran.gameObject.SetActive(false);
                    }
                };
                yield return asyncOperation;
                // Waits one extra frame after the load, then searches all loaded scenes for an
                // active SpaceSourceObj. If none is found it shows a tip and ends without calling
                // doneAction or failedAction; curPlayingSrc stays null and the loaded scene
                // remains.
                yield return null;
                SpaceSourceObj _spaceSourceObj = FindObjectOfType<SpaceSourceObj>();
                if (_spaceSourceObj == null)
                {
                    TipsWinManager.Instance.ShowTips("不是标准的SpacePlayer资源", 0f);
                    request.Dispose();
                    yield break;
                }
                _spaceSrc.srcGO = _spaceSourceObj.gameObject;
                // Applies the list entry's local pose to the found object's transform.
                _spaceSourceObj.transform.localPosition = _spaceSrc.localPosition;
                _spaceSourceObj.transform.localEulerAngles = _spaceSrc.localEulerAngles;
                _spaceSourceObj.transform.localScale = _spaceSrc.localScale;

                if (string.IsNullOrEmpty(_spaceSrc.mediaID))
                {
                    if (!string.IsNullOrEmpty(_spaceSourceObj.mediaID))
                    {
                        _spaceSrc.mediaID = _spaceSourceObj.mediaID;
                    }
                }
                else
                {
                    if (_spaceSrc.mediaID != _spaceSourceObj.mediaID)
                    {
                        _spaceSourceObj.mediaID = _spaceSrc.mediaID;
                    }
                }
                _spaceSourceObj.sourse = _spaceSrc;
                _spaceSourceObj.switchNextAction = null;
                _spaceSourceObj.switchNextAction = OnSwitchAction;
                // Marks the source as a scene, so the next transition unloads the last added scene
                // after fading it out.
                _spaceSourceObj.isSceneSrc = true;
                if (_spaceSourceObj.WormholeSrc != null)
                {
                    _spaceSourceObj.WormholeSrc.SetMainSrcPath(totalUrl);
                }
                    
                curSpaceSourceObj = _spaceSourceObj;

                spaceViewer.FadeInTo3DSourceScreen(duration);

                //如果当前空间简易辅助框架对象上的组件存在旋转跟随模式，则不允许在场景中显示该框架
                if (curSpaceSourceObj.GetComponentInChildren<SPSpaceObj>() != null)
                {
                    spaceGO?.SetActive(false);
                }
                else
                {
                    spaceGO?.SetActive(true);
                }

                curPlayingSrc = _spaceSrc;
                curStartTime = Time.time;
                curPlayingSrc.duration = curSpaceSourceObj.duration;
                Debug.Log("播放资源加载成功");
                doneAction?.Invoke();
            }
            else
            {
                Debug.Log("播放资源加载失败");
                failedAction?.Invoke($"{totalUrl}加载失败");
            }
            request.Dispose();
        }

        private IEnumerator LoadVideo(SpaceSrc _spaceSrc, string totalUrl, Action doneAction = null, Action<string> faildAction = null)
        {
            // No download step, so teardown of the current source happens at once. duration is 60
            // s until the viewer's callback passes the clip length f, which replaces it.
            // doneAction runs only from that callback.
            float duration = 0.5f;//默认切换视频播放时的过渡时间
            if (curPlayingSrc != null)
            {
                curPlayingSrc.progressAction?.Invoke(-1);
                curPlayingSrc = null;
                if (curSpaceSourceObj != null)
                {
                    curSpaceSourceObj.sourse.srcGO = null;
                    duration = curSpaceSourceObj.FadeOut();
                    spaceViewer.FadeOutFrom3DSourceScreen(duration);
                    yield return new WaitForSeconds(duration);
                    if (curSpaceSourceObj.isSceneSrc)
                    {
                        if (SceneManager.sceneCount > 1)
                        {
                            yield return SceneManager.UnloadSceneAsync(SceneManager.GetSceneAt(SceneManager.sceneCount - 1));
                        }
                    }
                    curSpaceSourceObj = null;
                }
                else
                {
                    spaceViewer.FadeOutFromVideoScreen(duration);
                    yield return new WaitForSeconds(duration);
                }
            }
            // A video leaves curSpaceSourceObj null, so the next transition fades the video screen
            // rather than a 3D source.
            spaceViewer.FadeInToVideoScreen(duration);

            curPlayingSrc = _spaceSrc;
            curStartTime = Time.time;
            curPlayingSrc.duration = 60;
            spaceViewer.PlayVideo(totalUrl, (f) =>
            {
                curPlayingSrc.duration = f;
                doneAction?.Invoke();
            });
        }
        /// <summary>
        /// 更新可以调整的源对象的位置，角度和大小（预览时使用）
        /// </summary>
        /// <param name="src"></param>
        public void UpdateSpaceSrcTransform(SpaceSrc src)
        {
            // Applies the entry's stored pose to its live instance. Entries that are not loaded,
            // or whose srcGO was cleared during a transition, are ignored.
            if (src.srcGO != null)
            {
                src.srcGO.transform.localPosition = src.localPosition;
                src.srcGO.transform.localEulerAngles = src.localEulerAngles;
                src.srcGO.transform.localScale = src.localScale;
            }
        }

        internal void OnSwitchAction()
        {
            // JudgeNext also updates curPlayingNum. At -1 the list is exhausted, so the current
            // source only fades out and stays. The same entry as now (LoopOne, or a lone active
            // entry found again) replays in place. Anything else fades out, reloads the background
            // when fixedSpaceID is set and loads the entry through LoadSource.
            SpaceSrc nextSrc = JudgeNext();
            if (curPlayingNum == -1)//说明播放到最后一个资源了，且不再回退
            {
                if (curSpaceSourceObj != null)
                {
                    curSpaceSourceObj.FadeOut();
                }
            }
            else
                if (nextSrc == curPlayingSrc)//说明就一个资源需要使用，重新播放该资源即可
            {
                if (curSpaceSourceObj != null)
                {
                    curSpaceSourceObj.Replay();
                }
            }
            else
            {
                if (curSpaceSourceObj != null)
                {
                    curSpaceSourceObj.FadeOut();
                }
                
                if (!string.IsNullOrEmpty(nextSrc.fixedSpaceID))
                {
                    // LoadSpace is called directly, bypassing CreateSpaceObj's held-frame check,
                    // so the frame is replaced even when one is loaded. Every entry with a
                    // matching ID starts its own load.
                    for (int i = 0, len = spaceObjsList.Count; i < len; i++)
                    {
                        if (spaceObjsList[i].ID == nextSrc.fixedSpaceID)
                        {
                            //切换背景空间
                            StartCoroutine(LoadSpace(spaceObjsList[i]));
                        }
                    }                    
                }
                LoadSource(nextSrc);
            }
        }

        /// <summary>
        /// 判断下一个该播放的资源元素是什么
        /// </summary>
        /// <returns></returns>
        private SpaceSrc JudgeNext()
        {
            // Chooses by customList.playMode. Every branch except LoopOne sets curPlayingNum
            // either to the chosen index or to -1 with a null result; LoopOne returns the current
            // entry and leaves the index alone.
            switch (customList.playMode)
            {
                case PlayMode.LoopList://重复播放当前列表里的所有资源
                    bool found = false;
                    // LoopList searches forward from the next index, then wraps to the start up to
                    // and including the current one. Example: flags [T, F, T, F] with
                    // curPlayingNum 2: index 3 is inactive, so the wrap picks 0. With only index 2
                    // active, the wrap picks 2 again, which OnSwitchAction treats as a replay.
                    for (int i = curPlayingNum + 1, len = customList.srcs.Count; i < len; i++)
                    {
                        if (customList.srcs[i].active)
                        {
                            curPlayingNum = i;
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        for (int i = 0, len = customList.srcs.Count; i <= curPlayingNum && i < len; i++)
                        {
                            if (customList.srcs[i].active)
                            {
                                curPlayingNum = i;
                                found = true;
                                break;
                            }
                        }
                    }
                    if (!found)
                    {
                        curPlayingNum = -1;
                        return null;
                    }
                    return customList.srcs[curPlayingNum];
                case PlayMode.LoopOne:
                    return curPlayingSrc;
                case PlayMode.Random:
                    UpdateActiveSrcsList();
                    if (activeNumList.Count > 0)
                    {
                        // Random.Range with int arguments excludes the upper bound, so the pick is
                        // one of the active indices, possibly the current one again.
                        curPlayingNum = activeNumList[UnityEngine.Random.Range(0, activeNumList.Count)];
                        return customList.srcs[curPlayingNum];
                    }
                    else
                    {
                        curPlayingNum = -1;
                        return null;
                    }
                case PlayMode.ListOnce:
                    bool foundOnce = false;
                    // ListOnce searches forward only. After the last active entry it returns null
                    // and sets -1, which stops further switching.
                    for (int i = curPlayingNum + 1, len = customList.srcs.Count; i < len; i++)
                    {
                        if (customList.srcs[i].active)
                        {
                            curPlayingNum = i;
                            foundOnce = true;
                            break;
                        }
                    }
                    if (!foundOnce)
                    {
                        curPlayingNum = -1;
                        return null;
                    }
                    return customList.srcs[curPlayingNum];

            }
            // Reached only when playMode holds a value outside the four handled cases, such as an
            // out-of-range int passed to SetPlayMode.
            curPlayingNum = -1;
            return null;
        }

        /// <summary>
        /// 设置播放模式
        /// </summary>
        /// <param name="num"></param>
        public void SetPlayMode(int num)//加这个方法是可以给按钮赋值调用
        {
            // Casts without checking the range, so values outside the enum reach JudgeNext's
            // fallback and end playback at the next switch.
            customList.playMode = (PlayMode)num;
        }

        /// <summary>
        /// 存储资源参数
        /// </summary>
        public void SaveSrcParams()
        {
            // Serializes the whole customList and overwrites Custom.json (append is false) as
            // UTF-8 without a byte order mark. customUrl is assigned only in player mode.
            string json = JsonUtility.ToJson(customList);
            //将json数据保存到文件系统
            var fileStream = new StreamWriter(customUrl, false, new UTF8Encoding(false));
            fileStream.Write(json);
            fileStream.Close();
            fileStream.Dispose();

        }
        /// <summary>
        /// 移除资源
        /// </summary>
        /// <param name="_src"></param>
        /// <param name="doneAction"></param>
        /// <param name="failedAction"></param>
        public void RemoveSrc(SpaceSrc _src, System.Action doneAction, Action<string> failedAction)
        {
            // Removes the first matching entry and saves only when something was removed;
            // otherwise failedAction gets a message and the file is left as it was. curPlayingNum
            // is not adjusted, so the index of each later entry drops by one.
            bool result = false;
            if (customList.srcs.Contains(_src))
            {
                customList.srcs.Remove(_src);
                result = true;
            }
            if (result)
            {
                SaveSrcParams();
                if (doneAction != null)
                {
                    doneAction();
                }
            }
            else
            {
                failedAction?.Invoke("移除失败");
            }
        }

        public void ImportSpaceObjToCustomList(string path)
        {
            // The ID is CSO plus a yyMMddHHmmss timestamp, so two imports in the same second get
            // identical IDs. The new space is saved to Custom.json but does not appear in
            // spaceObjsList until InitializeSpaceObjsList runs again.
            string tag = DateTime.Now.ToString("yyMMddHHmmss");
            SpaceObj spaceObj = new SpaceObj
            {
                ID = $"CSO{tag}",
                visible = false,
                name = Path.GetFileNameWithoutExtension(path),
                url = path
            };
            if (customList.spaceObjs == null)
            {
                customList.spaceObjs = new List<SpaceObj>();
            }
            customList.spaceObjs.Add(spaceObj);
            SaveSrcParams();
        }
        /// <summary>
        /// 导入源到自定义列表
        /// </summary>
        /// <param name="path"></param>
        public void ImportSourceToCustomList(string path)
        {
            // New sources start active, with identity pose and no fixed background. They are
            // appended to the end of srcs, so existing indices and curPlayingNum stay valid, and
            // then saved.
            SpaceSrc src = new SpaceSrc
            {
                active = true,
                localEulerAngles = Vector3.zero,
                localPosition = Vector3.zero,
                localScale = Vector3.one,
                fixedSpaceID = "",
                name = Path.GetFileNameWithoutExtension(path),
                url = path
            };
            if (customList.srcs == null)
            {
                customList.srcs = new List<SpaceSrc>();
            }
            customList.srcs.Add(src);
            SaveSrcParams();
        }

        /// <summary>
        /// 调用特定媒体中的指定功能，目前主要是外部控制联动、改变状态标识位和执行动作
        /// </summary>
        /// <param name="mediaID">Media identifier.</param>
        /// <param name="orderNum">Order number.</param>
        /// <param name="doneAction">Done action.</param>
        public void CallOrder(string mediaID, int orderNum, System.Action doneAction = null)
        {
            // Falls back to a scene object named SpaceSrcSample when no source is current. The
            // command runs only when its mediaID matches the current source's; otherwise a tip is
            // shown and doneAction is not called.
            if (curSpaceSourceObj == null)
            {
                curSpaceSourceObj = GameObject.Find("SpaceSrcSample").GetComponent<SpaceSourceObj>();
            }
            Debug.Log("curSpaceSourceObj.mediaID："+ mediaID + "    orderNum："+ orderNum);
            if (curSpaceSourceObj.mediaID == mediaID)
            {
                curSpaceSourceObj.ExecuteOrder(orderNum, doneAction);
            }
            else
            {
                TipsWinManager.Instance.ShowTips("当前播放资源的ID与指令所要控制的ID不一致，不执行该命令", 0f);
            }
        }
        private void OnDrawGizmos()
        {
            //画出编辑器中许可证配置的binding空间
            if (spaceInEditor != null)
            {
                DrawBlueSpaceInEditor();
            }
            //以下是运行阶段不需要用到的调试信息      
            if (inPlayer) { return; }
            if (!Application.isEditor) { return; }
            //编辑模式运行来绘制空间
            if (spaceInEditor != null)
            {
                if (!string.IsNullOrEmpty(spaceInEditor.orgName))
                {
                    if (spaceInEditor.screenType == SPScreenType.MultiSplitScreen)
                    {
                        if (screenEdgesInWorld != null && screenEdgesInWorld.Count > 0)
                        {
                            Gizmos.color = Color.green;
                            // MultiSplitScreen edges are taken in pairs (0,1), (2,3) and so on, as
                            // opposite sides of each screen. Both sides and the two lines joining
                            // their matching endpoints form a quad; an odd trailing edge is drawn
                            // alone.
                            for (int i = 0; i < screenEdgesInWorld.Count; i += 2)
                            {
                                // 绘制对边1
                                EdgeVector3 edge1 = screenEdgesInWorld[i];
                                Gizmos.DrawLine(edge1.point1, edge1.point2);
                                // 绘制对边2（如果存在）
                                if (i + 1 < screenEdgesInWorld.Count)
                                {
                                    EdgeVector3 edge2 = screenEdgesInWorld[i + 1];
                                    Gizmos.DrawLine(edge2.point1, edge2.point2);

                                    // 绘制连接对边端点的直线
                                    Gizmos.DrawLine(edge1.point1, edge2.point1);
                                    Gizmos.DrawLine(edge1.point2, edge2.point2);
                                }
                            }
                        }
                        else
                        {
                            Debug.Log("没有屏幕数据信息");
                        }
                    }
                    else
                    {
                        if (screenEdgesInWorld != null && screenEdgesInWorld.Count > 0)
                        {
                            Gizmos.color = Color.green;
                            for (int i = 0; i < screenEdgesInWorld.Count; i++)//画出屏幕的包围盒的四边
                            {
                                EdgeVector3 edge = screenEdgesInWorld[i];
                                Gizmos.DrawLine(edge.point1, edge.point2);
                            }
#region 绘制屏幕边缘
                            // borderPoints holds four slots per edge: the first 2n take each
                            // edge's endpoints, the next n the point1 values and the last n the
                            // point2 values. Example with three edges: slots 0-5 are endpoints,
                            // 6-8 are point1s and 9-11 are point2s.
                            Vector3[] borderPoints = new Vector3[screenEdgesInWorld.Count * 4];
                            for (int i = 0; i < screenEdgesInWorld.Count; i++)//画出屏幕的左右上下四条屏幕边线
                            {
                                // 记录边的两个顶点坐标
                                borderPoints[i * 2] = screenEdgesInWorld[i].point1;
                                borderPoints[i * 2 + 1] = screenEdgesInWorld[i].point2;
                                // 绘制未闭合的边
                                Gizmos.DrawLine(borderPoints[i * 2], borderPoints[i * 2 + 1]);
                            }
                            int index = screenEdgesInWorld.Count * 2;
                            for (int i = 0; i < screenEdgesInWorld.Count; i++)//画出屏幕两边边线
                            {
                                // Joins consecutive point1 values into a polyline along one side
                                // of the screen strip. The next loop does the same for the point2
                                // values.
                                borderPoints[index + i] = screenEdgesInWorld[i].point1;
                                if (i > 0)
                                {
                                    Gizmos.DrawLine(borderPoints[index + i - 1], borderPoints[index + i]);
                                }
                            }
                            index = screenEdgesInWorld.Count * 3;
                            for (int i = 0; i < screenEdgesInWorld.Count; i++)//画出屏幕两边边线
                            {
                                borderPoints[index + i] = screenEdgesInWorld[i].point2;
                                if (i > 0)
                                {
                                    Gizmos.DrawLine(borderPoints[index + i - 1], borderPoints[index + i]);
                                }
                            }
                            #endregion
                            Gizmos.color = new Color(0, 1f, 0, 0.1f);
                        }
                        else
                        {
                            Debug.Log("没有屏幕数据信息");
                        }
                    }

                }
                else
                {
                    ParseSpaceDataInEditor();//解析放在Gizmos.color修改前，避免矩阵出错
                }
            }
            else
            {
                ParseSpaceDataInEditor();
            }
        }

        private void DrawBlueSpaceInEditor()
        {
            // Draws an oriented box centered on the licensed position, with each corner at the
            // center plus the rotated half-size offset. Example: size (4, 2, 6) gives half-size
            // (2, 1, 3), so with no rotation vertex 0 lies at center + (-2, -1, -3). Vertices 0-3
            // form the bottom face and 4-7 the top, and the previous Gizmos color is restored at
            // the end.
            Vector3 spacePosition = spaceInEditor.position;
            Vector3 spaceSize = spaceInEditor.size;
            Quaternion rotation = Quaternion.Euler(spaceInEditor.localEulur);

            //计算立方体的八个顶点的位置
            Vector3[] vertices = new Vector3[8];
            Vector3 halfSize = spaceSize * 0.5f;
            vertices[0] = spacePosition + rotation * new Vector3(-halfSize.x, -halfSize.y, -halfSize.z);
            vertices[1] = spacePosition + rotation * new Vector3(halfSize.x, -halfSize.y, -halfSize.z);
            vertices[2] = spacePosition + rotation * new Vector3(halfSize.x, -halfSize.y, halfSize.z);
            vertices[3] = spacePosition + rotation * new Vector3(-halfSize.x, -halfSize.y, halfSize.z);
            vertices[4] = spacePosition + rotation * new Vector3(-halfSize.x, halfSize.y, -halfSize.z);
            vertices[5] = spacePosition + rotation * new Vector3(halfSize.x, halfSize.y, -halfSize.z);
            vertices[6] = spacePosition + rotation * new Vector3(halfSize.x, halfSize.y, halfSize.z);
            vertices[7] = spacePosition + rotation * new Vector3(-halfSize.x, halfSize.y, halfSize.z);

            //绘制立方体的边线
            Color oldColor = Gizmos.color;
            Gizmos.color = Color.blue;

            // 绘制立方体的底面边线
            Gizmos.DrawLine(vertices[0], vertices[1]);
            Gizmos.DrawLine(vertices[1], vertices[2]);
            Gizmos.DrawLine(vertices[2], vertices[3]);
            Gizmos.DrawLine(vertices[3], vertices[0]);

            // 绘制立方体的顶面边线
            Gizmos.DrawLine(vertices[4], vertices[5]);
            Gizmos.DrawLine(vertices[5], vertices[6]);
            Gizmos.DrawLine(vertices[6], vertices[7]);
            Gizmos.DrawLine(vertices[7], vertices[4]);

            // 绘制连接立方体的顶面和底面边线的侧面边线
            Gizmos.DrawLine(vertices[0], vertices[4]);
            Gizmos.DrawLine(vertices[1], vertices[5]);
            Gizmos.DrawLine(vertices[2], vertices[6]);
            Gizmos.DrawLine(vertices[3], vertices[7]);
            Gizmos.color = oldColor;
        }

        private Mesh CreateMeshFromPoints(Vector3[] points)
        {
            Mesh mesh = new Mesh();

            List<int> indices = new List<int>();
            for (int i = 0; i < points.Length; i++)
            {
                indices.Add(i);
            }

            mesh.SetVertices(points);
            mesh.SetIndices(indices.ToArray(), MeshTopology.LineStrip, 0);

            return mesh;
        }

        private void ParseSpaceDataInEditor()
        {
            // Parses the license in non-player mode and repeats InitializeSpaceData's edge
            // transform into screenEdgesInWorld. It finds or creates SpacePivotRoot and sets its
            // pose, so a gizmo pass can add that object to the open scene. Unlike the runtime
            // path, it does not mark the pivot DontDestroyOnLoad.
            spaceInEditor = SpacePlayerLicUtility.ParseSpace(false);
            if (spaceInEditor != null)
            {
                //空间变换矩阵
                GameObject spacePivot = GameObject.Find("SpacePivotRoot");
                if (spacePivot == null)
                {
                    spacePivot = new GameObject("SpacePivotRoot");
                }
                Transform spacePivotTran = spacePivot.transform;
                spacePivotTran.localPosition = spaceInEditor.position;
                spacePivotTran.localEulerAngles = spaceInEditor.localEulur;
                //计算每个屏幕边起始和结束点坐标
                screenEdgesInWorld = new List<EdgeVector3>();
                for (int i = 0, len = spaceInEditor.screenlocalEdgesList.Length; i < len; i++)
                {
                    var item = new EdgeVector3()
                    {
                        point1 = spacePivotTran.TransformPoint(spaceInEditor.screenlocalEdgesList[i].point1),
                        point2 = spacePivotTran.TransformPoint(spaceInEditor.screenlocalEdgesList[i].point2)
                    };
                    screenEdgesInWorld.Add(item);
                }

            }
            else
            {
                Debug.Log("空间为空");
            }
        }

        /// <summary>
        /// 开关移动端相机
        /// </summary>
        public void SwitchInteractiveCamera()
        {
            // Toggles the camera only with one display, or with two displays when space.stereopic
            // is set; with any other display count the call does nothing. The same tip text is
            // shown whichever way it toggles.
            if (Display.displays.Length == 1 || (Display.displays.Length == 2 && space.stereopic))//没有副屏
            {
                interactiveCam.enabled = !interactiveCam.enabled;
                TipsWinManager.Instance.ShowTips("没有副屏，切换回输出屏幕模式", 0f);
            }
        }
        /// <summary>
        /// 获取当前渲染输出屏幕的截屏
        /// </summary>
        public void CaptureVirtualScreenEffect()
        {
            // Hides the control canvas through its CanvasGroup alpha and switches the interactive
            // camera off for the capture. The completion callback restores alpha to 1 and the
            // camera's previous enabled state. MultiSmoothScreen uses the viewer's own capture;
            // other types build a VirtualScreenBody once from the screen edges and camRects and
            // reuse it afterwards.
            if (controlCanvas != null)
            {
                controlCanvas.GetComponent<CanvasGroup>().alpha = 0;
            }
            if (space.screenType == SPScreenType.MultiSmoothScreen)
            {
                bool interCamEnabled = interactiveCam.enabled;
                interactiveCam.enabled = false;
                (spaceViewer as MultiSmoothScreenViewer).UpdateLatestImage(true, () =>
                {
                    if (controlCanvas != null)
                    {
                        controlCanvas.GetComponent<CanvasGroup>().alpha = 1;
                    }
                    interactiveCam.enabled = interCamEnabled;
                });
            }
            else
            {
                if (virtualScreenBody == null)
                {
                    GameObject virtualScreenGO = new GameObject();
                    virtualScreenBody = virtualScreenGO.AddComponent<VirtualScreenBody>();
                    virtualScreenBody.Initialize(space.screenlocalEdgesList, space.camRects);
                }
                bool interCamEnabled =interactiveCam.enabled;
                interactiveCam.enabled = false;
                virtualScreenBody.UpdateLatestImage(true, () =>
                {
                    if (controlCanvas != null)
                    {
                        controlCanvas.GetComponent<CanvasGroup>().alpha = 1;
                    }
                    interactiveCam.enabled = interCamEnabled;
                });
            }
        }
    }
}
