/*
 * Fills two lists of buttons, one per background space and one per play source, by cloning hidden
 * templates inside their own parents. A space button loads that space through SpacePlayerManager,
 * or unloads it if it is already loaded; a source button makes that source current, loads it and
 * opens it in ParaWin. Each Initialize call destroys the buttons from its previous run, so it can
 * run again after the data changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using GeneralBehaviour;

namespace SpacePlayer
{
    /// <summary>
    /// 列表窗口：列出背景空间和资源，点击条目加载背景空间或播放资源并打开其参数面板
    /// </summary>
    public class ListWin : StaticWindow
    {
        public static ListWin Instance;

        [Header("背景空间条目的模板（列表中的一个按钮，克隆后放在同一父物体下）")]
        public Button spaceObjItemTemplate;
        [Header("资源条目的模板（列表中的一个按钮，克隆后放在同一父物体下）")]
        public Button srcItemTemplate;

        List<GameObject> spaceObjItems = new List<GameObject>();
        List<GameObject> srcItems = new List<GameObject>();

        protected override void Awake()
        {
            if (Instance != null) Instance = null;
            Instance = this;
            base.Awake();
            // The templates stay hidden so only clones appear; CreateItem activates each clone,
            // because Instantiate copies the inactive state.
            spaceObjItemTemplate.gameObject.SetActive(false);
            srcItemTemplate.gameObject.SetActive(false);
        }

        /// <summary>
        /// 初始化背景空间列表：点击加载该背景空间，已加载的再点击则卸载
        /// </summary>
        public void InitializeSpaceObjsListUI()
        {
            List<SpaceObj> spaceObjs = SpacePlayerManager.Instance.SpaceObjsList;
            ClearItems(spaceObjItems);
            for (int i = 0; i < spaceObjs.Count; i++)
            {
                SpaceObj spaceObj = spaceObjs[i];
                Button item = CreateItem(spaceObjItemTemplate, spaceObj.name, spaceObjItems);
                // spaceObj is declared inside the loop, so each listener captures its own entry;
                // the loaded state is checked at click time, so one button toggles between load
                // and unload.
                item.onClick.AddListener(() =>
                {
                    if (spaceObj.spaceGO != null)
                    {
                        SpacePlayerManager.Instance.DestroySpaceObj(spaceObj);
                    }
                    else
                    {
                        SpacePlayerManager.Instance.CreateSpaceObj(spaceObj, null, (str) => TipsWinManager.Instance.ShowTips(str));
                    }
                });
            }
        }

        /// <summary>
        /// 初始化资源列表：点击从该资源开始播放，并在参数面板中编辑它
        /// </summary>
        public void InitializeSrcsListUI()
        {
            List<SpaceSrc> srcs = SpacePlayerManager.Instance.customList.srcs;
            ClearItems(srcItems);
            for (int i = 0; i < srcs.Count; i++)
            {
                SpaceSrc src = srcs[i];
                // The loop variable i is a single variable shared by all iterations, so this copy
                // gives each listener its own index.
                int num = i;
                Button item = CreateItem(srcItemTemplate, src.name, srcItems);
                item.onClick.AddListener(() =>
                {
                    SpacePlayerManager.Instance.CurPlayingNum = num;
                    SpacePlayerManager.Instance.LoadSource(src, null, (str) => TipsWinManager.Instance.ShowTips(str));
                    ParaWin.Instance.InitializeSrcParamsPanel(src);
                });
            }
        }

        Button CreateItem(Button template, string itemName, List<GameObject> items)
        {
            Button item = Instantiate(template, template.transform.parent);
            item.gameObject.SetActive(true);
            item.GetComponentInChildren<Text>(true).text = itemName;
            items.Add(item.gameObject);
            return item;
        }

        void ClearItems(List<GameObject> items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                // Destroy takes effect at the end of the frame, but the list is cleared now so the
                // new items replace the old ones in it.
                Destroy(items[i]);
            }
            items.Clear();
        }
    }
}
