/*
 * Parses an XML string and, for each direct child element of the root whose name matches an entry
 * in xmlNodePrefabList, creates that entry's prefab and hands the node's content to a component
 * inside the new instance according to the entry's show type. Show and ShowContent both run
 * through ParseAndShow into ShowContentToContainer. The created instances and the runtime assets
 * are kept in two lists so that ClearInstances can destroy them before a rebuild, on Reset and on
 * destroy. A dirty flag and the last shown string let a repeat call reactivate the existing
 * instances instead of rebuilding them. Images, text, audio and bundles load in coroutines, so
 * their callbacks check their targets again before use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using UnityEngine;
using UnityEngine.Video;
using UnityEngine.UI;
using TMPro;

namespace Wormhole
{
    /// <summary>
    /// 将 XML 根节点下的子节点按节点名映射为预制体实例，
    /// 并按映射的显示类型把节点内容（或其指向的资源）呈现到实例内的对应组件上。
    /// </summary>
    public class DispXmlTemplateItemToDynamicComponents : DisplayBase
    {
        /// <summary>
        /// Writing this field directly does not set xmlChanged, so the reuse check also compares it
        /// with shownXmlContent to catch a changed string.
        /// </summary>
        [Header("XML 字符串；也可通过 Show / ShowContent 传入")]
        [TextArea(1, 50)]
        public string xmlContent = "";

        [Header("节点名 → 预制体 / 显示类型 映射表")]
        public XMLNodePrefab[] xmlNodePrefabList;

        /// <summary>
        /// Starts true so the first show always builds. It is cleared only after a full rebuild and
        /// set again by the XmlContent setter and by Reset.
        /// </summary>
        private bool xmlChanged = true;
        /// <summary>
        /// Holds the string used by the last completed rebuild. It stays null until the first
        /// rebuild.
        /// </summary>
        private string shownXmlContent;
        /// <summary>
        /// Holds the prefab instances from the last rebuild. Hide deactivates them, the reuse
        /// branch reactivates them and ClearInstances destroys them.
        /// </summary>
        private readonly List<Transform> transformInstances = new List<Transform>();
        /// <summary>
        /// Holds the textures, materials and sprites created by load callbacks, so ClearInstances
        /// can destroy them along with the instances.
        /// </summary>
        private readonly List<UnityEngine.Object> loadedAssets = new List<UnityEngine.Object>();

        public string XmlContent
        {
            get => xmlContent;
            set
            {
                xmlContent = value;
                xmlChanged = true;
            }
        }

        /// <summary>
        /// OnStartShow and OnEndShow are called as a pair on both exit paths, including the early
        /// return for empty content.
        /// </summary>
        public void Show()
        {
            OnStartShow();
            if (string.IsNullOrEmpty(xmlContent))
            {
                Debug.LogWarning(name + " 的 DispXmlTemplateItemToDynamicComponents.xmlContent 为空", this);
                OnEndShow();
                return;
            }
            ParseAndShow(xmlContent);
            OnEndShow();
        }

        /// <summary>
        /// This goes through the XmlContent setter, which always sets xmlChanged. So a call with
        /// the same string as last time still rebuilds every instance.
        /// </summary>
        public void ShowContent(string xmlNodeContent)
        {
            OnStartShow();
            if (string.IsNullOrEmpty(xmlNodeContent))
            {
                Debug.LogWarning(name + " 的 DispXmlTemplateItemToDynamicComponents.ShowContent 参数为空", this);
                OnEndShow();
                return;
            }
            XmlContent = xmlNodeContent;
            ParseAndShow(xmlContent);
            OnEndShow();
        }

        /// <summary>
        /// Only deactivates the instances and destroys nothing. A later Show with unchanged XML
        /// takes the reuse branch and turns them back on.
        /// </summary>
        public void Hide()
        {
            for (int i = 0; i < transformInstances.Count; i++)
            {
                if (transformInstances[i] != null)
                {
                    transformInstances[i].gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// An empty mapping list returns before any parsing. Malformed XML and any exception thrown
        /// while building are caught and logged. In that case xmlChanged stays true, so the next
        /// call rebuilds.
        /// </summary>
        private void ParseAndShow(string content)
        {
            if (xmlNodePrefabList == null || xmlNodePrefabList.Length == 0)
            {
                Debug.LogWarning(name + " 的 xmlNodePrefabList 未配置", this);
                return;
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(content);
                XmlNode rootNode = doc.DocumentElement;
                if (rootNode == null)
                {
                    Debug.LogWarning(name + " 的 XML 根节点不存在", this);
                    return;
                }
                ShowContentToContainer(rootNode);
            }
            catch (Exception e)
            {
                Debug.LogWarning(name + " XML 解析失败: " + e.Message, this);
            }
        }

        private void ShowContentToContainer(XmlNode rootNode)
        {
            // Reuse path: the XML is still parsed, but if nothing changed since the last build the
            // old instances are just reactivated.
            if (!xmlChanged && xmlContent == shownXmlContent)
            {
                for (int i = 0; i < transformInstances.Count; i++)
                {
                    if (transformInstances[i] != null)
                    {
                        transformInstances[i].gameObject.SetActive(true);
                    }
                }
                return;
            }

            // Old instances and assets are destroyed before the new ones are created, so the
            // instances from two builds never mix.
            ClearInstances();

            // Only the root's direct children are visited. The index counts all child nodes, so in
            // <root><!--c--><a/></root> element a is logged as entry 1.
            for (int i = 0; i < rootNode.ChildNodes.Count; i++)
            {
                if (!(rootNode.ChildNodes[i] is XmlElement xe))
                {
                    continue;
                }

                // Elements without a mapping are skipped silently. Only a mapping with a null
                // prefab gets a warning.
                XMLNodePrefab mapping = FindMapping(xe.Name);
                if (mapping == null)
                {
                    continue;
                }
                if (mapping.typePrefab == null)
                {
                    Debug.LogWarning(name + " 节点 \"" + xe.Name + "\" 的 typePrefab 为空，跳过", this);
                    continue;
                }

                // When the mapping gives no parent, the instance goes under this component's own
                // transform.
                Transform parent = mapping.prefabsParent != null ? mapping.prefabsParent : transform;
                Transform instance = Instantiate(mapping.typePrefab, parent);
                transformInstances.Add(instance);
                // Activated explicitly in case the prefab asset was saved inactive.
                instance.gameObject.SetActive(true);

                // 「继续传递 XML 节点」：把当前节点外层 XML 同时交给实例内部的两种 XML 接收组件
                if (mapping.continueTransXmlNode)
                {
                    ForwardXmlNode(instance, xe.OuterXml);
                }

                // Gives an empty path when the text-mode node lacks the @ prefix or the node text
                // is empty. Text modes then show the node text inline.
                string srcFullPath = ResolveSrcFullPath(mapping, xe.InnerText);
                ApplyToInstance(instance, mapping, xe, srcFullPath, i);
            }

            // Set only after the loop has finished, so a build interrupted by an exception is not
            // treated as shown.
            xmlChanged = false;
            shownXmlContent = xmlContent;
        }

        /// <summary>
        /// Linear search with case-sensitive string equality. The first non-null entry with a
        /// matching name wins, so later duplicates are never used.
        /// </summary>
        private XMLNodePrefab FindMapping(string nodeName)
        {
            for (int i = 0; i < xmlNodePrefabList.Length; i++)
            {
                XMLNodePrefab cand = xmlNodePrefabList[i];
                if (cand != null && cand.nodeName == nodeName)
                {
                    return cand;
                }
            }
            return null;
        }

        /// <summary>
        /// GetComponentInChildren searches the instance and its active descendants and returns only
        /// the first match. A second receiver of the same type gets nothing.
        /// </summary>
        private void ForwardXmlNode(Transform instance, string outerXml)
        {
            WmhXmlContentToXmlNode contentToXml = instance.GetComponentInChildren<WmhXmlContentToXmlNode>();
            if (contentToXml != null)
            {
                contentToXml.SetXMLContent(outerXml);
            }
            WmhXmlNodeToGameObjectOrder nodeToOrder = instance.GetComponentInChildren<WmhXmlNodeToGameObjectOrder>();
            if (nodeToOrder != null)
            {
                nodeToOrder.SetXMLContent(outerXml);
            }
        }

        /// <summary>
        /// 文本类模式下 InnerText 须带 @ 前缀，去掉后再与根目录拼接：完整路径 = 根目录 + 节点内容(去@)；不带 @ 时返回空，直接显示节点文本。
        /// MainSourcePath 根：若本组件处于 WormholeSrc 之下，则优先使用其主路径，否则沿用 GeneralUtility.GetTargetFilePath。
        /// </summary>
        private string ResolveSrcFullPath(XMLNodePrefab mapping, string innerText)
        {
            // Empty node text gives an empty path for every show type.
            if (string.IsNullOrEmpty(innerText))
            {
                return string.Empty;
            }

            bool isTextMode = mapping.xmlNodeTargetSrcShowType == ExtendSrcShowType.TextMesh
                || mapping.xmlNodeTargetSrcShowType == ExtendSrcShowType.TMPText
                || mapping.xmlNodeTargetSrcShowType == ExtendSrcShowType.UIText;

            string content = innerText;
            if (isTextMode)
            {
                // For example, "@docs/a.txt" becomes "docs/a.txt" before it is joined to the root,
                // while "Hello" returns an empty path and is displayed as is. In non-text modes a
                // leading @ is kept.
                if (!content.StartsWith("@", StringComparison.Ordinal))
                {
                    return string.Empty;
                }
                content = content.Substring(1);
            }

            if (mapping.targetDirType == DirType.MainSourcePath)
            {
                // GetComponentInParent searches this object and its ancestors. With no
                // WormholeSrc, or with an empty main path, control falls through to
                // GeneralUtility.GetTargetFilePath.
                WormholeSrc wormholeSrc = GetComponentInParent<WormholeSrc>();
                if (wormholeSrc != null)
                {
                    string mainPath = wormholeSrc.GetMainDirPath();
                    if (!string.IsNullOrEmpty(mainPath))
                    {
                        // Path.Combine returns content unchanged when content is already a rooted
                        // path.
                        return Path.Combine(mainPath, content);
                    }
                }
            }

            return GeneralUtility.GetTargetFilePath(mapping.targetDirType, content);
        }

        /// <summary>
        /// Each case uses the first component of its type found in the instance. If none exists, it
        /// logs and leaves the instance as created. The load callbacks run later, so they check
        /// comp again: a rebuild in between may have destroyed it, and Unity's null check then
        /// reports it as null.
        /// </summary>
        private void ApplyToInstance(Transform instance, XMLNodePrefab mapping, XmlElement xe, string srcFullPath, int nodeIndex)
        {
            switch (mapping.xmlNodeTargetSrcShowType)
            {
                case ExtendSrcShowType.Renderer:
                {
                    Renderer comp = instance.GetComponentInChildren<Renderer>();
                    if (comp == null)
                    {
                        LogMissingComponent(nodeIndex, "Renderer");
                        break;
                    }
                    StartCoroutine(GeneralUtility.LoadImage(srcFullPath, t2D =>
                    {
                        // The texture is recorded before the component check, so it is destroyed
                        // on the next clear even if it was never assigned.
                        loadedAssets.Add(t2D);
                        if (comp != null)
                        {
                            comp.material.mainTexture = t2D;
                            // Reading Renderer.material gives the renderer its own material copy,
                            // which is recorded so it can be destroyed later.
                            loadedAssets.Add(comp.material);
                        }
                    }, err => LogLoadError(nodeIndex, err)));
                    break;
                }
                case ExtendSrcShowType.UIImage:
                {
                    Image comp = instance.GetComponentInChildren<Image>();
                    if (comp == null)
                    {
                        LogMissingComponent(nodeIndex, "Image");
                        break;
                    }
                    StartCoroutine(GeneralUtility.LoadImage(srcFullPath, t2D =>
                    {
                        loadedAssets.Add(t2D);
                        if (comp == null || t2D == null)
                        {
                            return;
                        }
                        // The sprite covers the whole texture, with a centred pivot and 100 pixels
                        // per unit.
                        Rect rect = new Rect(0, 0, t2D.width, t2D.height);
                        comp.sprite = Sprite.Create(t2D, rect, new Vector2(0.5f, 0.5f), 100);
                        loadedAssets.Add(comp.sprite);
                    }, err => LogLoadError(nodeIndex, err)));
                    break;
                }
                case ExtendSrcShowType.UIRawImage:
                {
                    RawImage comp = instance.GetComponentInChildren<RawImage>();
                    if (comp == null)
                    {
                        LogMissingComponent(nodeIndex, "RawImage");
                        break;
                    }
                    StartCoroutine(GeneralUtility.LoadImage(srcFullPath, t2D =>
                    {
                        loadedAssets.Add(t2D);
                        if (comp != null)
                        {
                            comp.texture = t2D;
                        }
                    }, err => LogLoadError(nodeIndex, err)));
                    break;
                }
                case ExtendSrcShowType.TextMesh:
                {
                    TextMesh comp = instance.GetComponentInChildren<TextMesh>();
                    if (comp == null)
                    {
                        LogMissingComponent(nodeIndex, "TextMesh");
                        break;
                    }
                    // The first delegate shows the raw node text when there is no path. The second
                    // one receives the loaded file text.
                    ApplyText(() =>
                    {
                        comp.text = xe.InnerText;
                    }, t =>
                    {
                        if (comp != null)
                        {
                            comp.text = t;
                        }
                    }, srcFullPath, nodeIndex);
                    break;
                }
                case ExtendSrcShowType.TMPText:
                {
                    TMP_Text comp = instance.GetComponentInChildren<TMP_Text>();
                    if (comp == null)
                    {
                        LogMissingComponent(nodeIndex, "TMP_Text");
                        break;
                    }
                    ApplyText(() =>
                    {
                        comp.text = xe.InnerText;
                    }, t =>
                    {
                        if (comp != null)
                        {
                            comp.text = t;
                        }
                    }, srcFullPath, nodeIndex);
                    break;
                }
                case ExtendSrcShowType.UIText:
                {
                    Text comp = instance.GetComponentInChildren<Text>();
                    if (comp == null)
                    {
                        LogMissingComponent(nodeIndex, "Text");
                        break;
                    }
                    ApplyText(() =>
                    {
                        comp.text = xe.InnerText;
                    }, t =>
                    {
                        if (comp != null)
                        {
                            comp.text = t;
                        }
                    }, srcFullPath, nodeIndex);
                    break;
                }
                case ExtendSrcShowType.Video:
                {
                    VideoPlayer comp = instance.GetComponentInChildren<VideoPlayer>();
                    if (comp == null)
                    {
                        LogMissingComponent(nodeIndex, "VideoPlayer");
                        break;
                    }
                    // No coroutine here: the URL is set directly and playback starts, even when
                    // the path is empty.
                    comp.url = srcFullPath;
                    comp.Play();
                    break;
                }
                case ExtendSrcShowType.Audio:
                {
                    AudioSource comp = instance.GetComponentInChildren<AudioSource>();
                    if (comp == null)
                    {
                        LogMissingComponent(nodeIndex, "AudioSource");
                        break;
                    }
                    // The audio type comes from the file extension, and unrecognised extensions
                    // are passed as UNKNOWN.
                    StartCoroutine(GeneralUtility.LoadAudioClip(srcFullPath, GetAudioType(srcFullPath), clip =>
                    {
                        if (comp == null)
                        {
                            return;
                        }
                        comp.clip = clip;
                        comp.Play();
                    }, err => LogLoadError(nodeIndex, err)));
                    break;
                }
                case ExtendSrcShowType.AssetBundle:
                {
                    // The bundle is loaded from the path and every asset that loads as a
                    // GameObject is instantiated under the instance. Assets of other types load as
                    // null and are skipped. These children are destroyed together with the
                    // instance, and Unload(false) releases the bundle but keeps the loaded
                    // objects.
                    StartCoroutine(GeneralUtility.LoadAssetBundle(srcFullPath, bundle =>
                    {
                        if (bundle == null || instance == null)
                        {
                            return;
                        }
                        string[] assetNames = bundle.GetAllAssetNames();
                        for (int k = 0; k < assetNames.Length; k++)
                        {
                            GameObject asset = bundle.LoadAsset<GameObject>(assetNames[k]);
                            if (asset != null)
                            {
                                Instantiate(asset, instance);
                            }
                        }
                        bundle.Unload(false);
                    }, err => LogLoadError(nodeIndex, err)));
                    break;
                }
                case ExtendSrcShowType.TransformOrder:
                {
                    // Calls the method named after the node on the instance's own GameObject, not
                    // its children, with the node text as argument. DontRequireReceiver makes a
                    // missing receiver silent.
                    instance.SendMessage(mapping.nodeName, xe.InnerText, SendMessageOptions.DontRequireReceiver);
                    break;
                }
                case ExtendSrcShowType.WmhXMLNode:
                {
                    // Passes the whole element, including its tag and children, not only its text.
                    instance.SendMessage("StartTransData", xe.OuterXml, SendMessageOptions.DontRequireReceiver);
                    break;
                }
                case ExtendSrcShowType.DispXMLNode:
                {
                    // Lets a nested display of the same kind render this element as its own XML
                    // document.
                    instance.SendMessage("ShowContent", xe.OuterXml, SendMessageOptions.DontRequireReceiver);
                    break;
                }
                default:
                {
                    break;
                }
            }
        }

        // =========================
        // 文本类读取助手
        // =========================
        private void ApplyText(Action setInline, Action<string> setLoaded, string srcFullPath, int nodeIndex)
        {
            // An empty path means the text stays inline. Otherwise the file is loaded and the
            // setter runs when loading completes.
            if (string.IsNullOrEmpty(srcFullPath))
            {
                setInline();
                return;
            }
            StartCoroutine(GeneralUtility.LoadText(srcFullPath, setLoaded, err => LogLoadError(nodeIndex, err)));
        }

        private static AudioType GetAudioType(string path)
        {
            // The comparison ignores case, so "clip.MP3" maps to MPEG. A path with no extension
            // yields an empty string and falls to UNKNOWN.
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".wav":
                {
                    return AudioType.WAV;
                }
                case ".ogg":
                {
                    return AudioType.OGGVORBIS;
                }
                case ".mp3":
                {
                    return AudioType.MPEG;
                }
                default:
                {
                    return AudioType.UNKNOWN;
                }
            }
        }

        private void LogMissingComponent(int nodeIndex, string componentName)
        {
            Debug.LogWarning(name + " 动态条目 " + nodeIndex + " 上找不到 " + componentName, this);
        }

        private void LogLoadError(int nodeIndex, string error)
        {
            Debug.LogWarning(name + " 动态条目 " + nodeIndex + " 加载失败: " + error, this);
        }

        /// <summary>
        /// Destroy is deferred to the end of the frame, so the lists are emptied immediately while
        /// the objects may remain until then.
        /// </summary>
        private void ClearInstances()
        {
            for (int i = 0; i < transformInstances.Count; i++)
            {
                if (transformInstances[i] != null)
                {
                    Destroy(transformInstances[i].gameObject);
                }
            }
            transformInstances.Clear();
            for (int i = 0; i < loadedAssets.Count; i++)
            {
                if (loadedAssets[i] != null)
                {
                    Destroy(loadedAssets[i]);
                }
            }
            loadedAssets.Clear();
        }

        /// <summary>
        /// Besides clearing, setting xmlChanged makes the next show rebuild even if the XML string
        /// is the same.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            ClearInstances();
            xmlChanged = true;
        }

        /// <summary>
        /// Destroys the runtime textures, materials and sprites, which are not freed when this
        /// component's GameObject is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            ClearInstances();
        }
    }

    /// <summary>
    /// 一条条目模板：节点内容的呈现类型、资源根路径类型、目标物体及其 XML 路径。
    /// </summary>
    [Serializable]
    public class XMLItemTemplate
    {
        /// <summary>
        /// Kept at runtime only: an internal field without SerializeField is not saved by Unity's
        /// serializer.
        /// </summary>
        internal XmlElement itemXmlElement;

        [Header("该节点内容的呈现类型")]
        public ExtendSrcShowType xmlNodeTargetSrcShowType;

        [Header("资源路径根类型；完整路径 = 根目录 + 节点 InnerText（文本类若以 @ 开头则去掉 @ 再拼路径）")]
        public DirType targetDirType;

        [Header("承载显示 / 命令 / 虫洞传递的目标物体（在其上 GetComponent 对应类型）")]
        public Transform targetViewerTransform;

        [Header("勾选：在目标物体及其子级查找 WmhXmlContentToXmlNode / WmhXmlNodeToGameObjectOrder 并继续传递 XML")]
        public bool continueTransXmlNode;

        [Header("相对根节点的 XML 路径（供 SelectSingleNode 使用）")]
        public string targetXmlPath = "";
    }
}
