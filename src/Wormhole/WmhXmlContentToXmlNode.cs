/*
 * Parses an XML document and, for each configured entry, selects one node by XPath under the root
 * element and passes that node's markup to the entry's UnityEvent<string>. The document comes from
 * a URL resolved like a file path and loaded in a coroutine, from the inline xmlContent text, or
 * from a string passed to StartTransData; in Initialize the URL takes priority over the inline
 * text. The parsed XmlDocument is kept in xDoc and reused by every later Drive, so replacing
 * content through XmlContent, SetXMLContent or StartTransData(string) changes what the next drive
 * emits.
 */
using System.Collections;
using System.Xml;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace Wormhole
{
    /// <summary>
    /// XML内容解析
    /// 从XML内容配置地址中加载XML文档
    /// 从XML文档找到某个节点驱动给虫洞的出口发出XML节点内容
    /// </summary>
    [System.Serializable]
    public class XMLNodeEvent
    {
        [Header("【参数必须是表示XMLNode的字符串】XMLNode字符串(连同节点名)驱动的事件")]
        public UnityEvent<string> drivingEventByXMLNodeString;

        /// <summary>
        /// Evaluated as XPath with the root element as context, so for
        /// &lt;actor&gt;&lt;a&gt;&lt;b/&gt;&lt;/a&gt;&lt;/actor&gt; the path a/b selects
        /// &lt;b/&gt;; a path starting with / is taken from the document root instead, and only the
        /// first match is used.
        /// </summary>
        [Header("要用于输出驱动的节点在本XML中的XmlPath（相对于当前XML根节点）")]
        public string targetXmlNodePath = "";
    }
    /// <summary>
    /// 从XML地址获取XML内容，并解析为XML的节点，根据指定的XML节点地址，输出到虫洞出口
    /// </summary>
    public class WmhXmlContentToXmlNode : WormHoleBase
    {
        [Header("XML的URL地址（相对于targetDirType对应的根文件夹的路径），不为空的情况下，会从该地址读取XML以开启数据虫洞")]
        public string xmlUrlInDirector = "";

        [Header("是否在启动的时候就直接传送")]
        public bool startAtBeginning = false;

        [Header("通过XML地址指定目标XML的时候，描述XML文件所在的文件夹的类型")]
        public DirType targetDirType = DirType.MainSourcePath;
        /// <summary>
        /// Unlike XmlContent, this setter only stores the text; the new URL is resolved and loaded
        /// only by a later Initialize.
        /// </summary>
        public string XmlUrlInDirector
        {
            get { return xmlUrlInDirector; }
            set { xmlUrlInDirector = value; }
        }
        private string xmlFullPath;

        /// <summary>
        /// A null XmlResolver keeps parsing from fetching external DTDs or entities referenced by
        /// the document.
        /// </summary>
        private XmlDocument xDoc = new XmlDocument { XmlResolver = null };

        [Header("XmlUrl为空时，可以从此处直接指定XML的内容;xmlUrl不为空则此值的设置无效")]
        [TextArea(1, 50)]
        public string xmlContent;
        public string XmlContent
        {
            get { return xmlContent; }
            set {
                xmlContent = value;
                if (xDoc == null) xDoc = new XmlDocument { XmlResolver = null };
                if (string.IsNullOrEmpty(xmlContent)) { Debug.Log("设置的XML内容为空");xDoc = new XmlDocument { XmlResolver = null }; return; }
                // LoadXml throws on malformed text and the exception is not caught here; the field
                // has already been overwritten by then.
                xDoc.LoadXml(xmlContent);
            }
        }

        public XMLNodeEvent[] xmlNodeEvents;

        public override void Initialize()
        {
            base.Initialize();

            if (!string.IsNullOrEmpty(xmlUrlInDirector))
            {
                if (targetDirType == DirType.MainSourcePath)
                {
                    WormholeSrc src = GetComponentInParent<WormholeSrc>();
                    if (src != null)
                    {
                        string path = src.GetMainDirPath();
                        if (!string.IsNullOrEmpty(path))
                        {
                            xmlFullPath = System.IO.Path.Combine(path, xmlUrlInDirector);
                        }
                        else
                        {
                            xmlFullPath = GeneralUtility.GetTargetFilePath(targetDirType, xmlUrlInDirector);
                        }
                    }
                    else
                    {
                        xmlFullPath = GeneralUtility.GetTargetFilePath(targetDirType, xmlUrlInDirector);
                    }

                }
                else
                {
                    xmlFullPath = GeneralUtility.GetTargetFilePath(targetDirType, xmlUrlInDirector);
                }

                Debug.Log("xmlFullPath:" + xmlFullPath);

                //加载XML，加载到xDoc
                StartCoroutine(LoadXML());
            }
            else if (!string.IsNullOrEmpty(xmlContent))
            {
                // Inline content is parsed synchronously, so autostart can drive immediately,
                // unlike the URL branch which waits for LoadXML.
                xDoc.LoadXml(xmlContent);
                if (startAtBeginning)
                    Drive();
            }
        }
        // 加载XML
        IEnumerator LoadXML()
        {

            using (UnityWebRequest uwr = UnityWebRequest.Get(xmlFullPath))
            {
                // 发送请求并等待结果返回
                yield return uwr.SendWebRequest();

                if (uwr.result == UnityWebRequest.Result.Success)
                {
                    //text就是我们请求的结果
                    if (string.IsNullOrEmpty(uwr.downloadHandler.text)) { Debug.Log("地址指向的XML内容为空"); yield break; }
                    // Writes the field rather than the property so the downloaded text is parsed
                    // only once, on the next line.
                    xmlContent = uwr.downloadHandler.text;
                    xDoc.LoadXml(uwr.downloadHandler.text);
                    if(startAtBeginning)
                        Drive();
                }
                else
                {
                    Debug.LogError("XML加载错误。" + uwr.error);
                }
            }
        }

        //执行数据转换
        public void StartTransData()
        {

            // A fresh XmlDocument has empty InnerXml, which catches content that was never loaded
            // or was reset by an empty XmlContent.
            if (xDoc ==null || string.IsNullOrEmpty(xDoc.InnerXml))
            {
                Debug.Log("XML文件或XML内容为空，无法转换和传送");
                return;
            }

            OnStartTransData();
            Drive();
        }
        public void StartTransData(string xmlNodeStr)
        {
            if (string.IsNullOrEmpty(xmlNodeStr))
            {
                Debug.Log("xmlNodeStr内容为空");
                return;
            }
            try
            {
                // OnStartTransData runs before parsing, so it has already happened when a
                // malformed string lands in the catch below.
                OnStartTransData();
                xDoc.LoadXml(xmlNodeStr);
                Drive();
            }
            catch (System.Exception e)
            {
                Debug.LogError("XML节点解析失败。" + e.Message);
            }
        }


        // 驱动数据节点输出

        private void Drive()
        {
            try
            {
                if (xmlNodeEvents == null)
                {
                    Debug.LogWarning($"[WmhXmlContentToXmlNode] xmlNodeEvents 未配置");
                    return;
                }
                // 节点要以actor根节点下的节点为目的地
                XmlNode rootNode = xDoc.DocumentElement; // actor根节点
                if (rootNode != null)
                {
                    Debug.Log("rootNode:" + rootNode.Name);
                    // Entries are independent: a missing node only logs, while an exception such
                    // as an invalid XPath expression ends the loop and skips the remaining
                    // entries.
                    for (int i = 0, len = xmlNodeEvents.Length; i < len; i++)
                    {
                        if (xmlNodeEvents[i] != null && !string.IsNullOrEmpty(xmlNodeEvents[i].targetXmlNodePath))
                        {
                            XmlNode targetNode = rootNode.SelectSingleNode(xmlNodeEvents[i].targetXmlNodePath);
                            if (targetNode != null)
                            {
                                // Set only when at least one entry finds its node; OuterXml
                                // includes the node's own tag, e.g. <b x="1"/> rather than its
                                // children alone.
                                haveResultData = true;
                                if (xmlNodeEvents[i].drivingEventByXMLNodeString != null)
                                    DriveEventWithString(xmlNodeEvents[i].drivingEventByXMLNodeString, targetNode.OuterXml, out drivenByFirstDatum);

                            }
                            else
                            {
                                // The logged index is one-based, so element 0 of xmlNodeEvents
                                // appears as the first.
                                Debug.Log(transform.name + "上的WmhXmlContentToXmlNode脚本的第" + (i + 1).ToString() + "元素指定的targetXmlNodePath节点(" + xmlNodeEvents[i].targetXmlNodePath + ")没找到");
                            }
                        }
                    }

                }
                else
                {
                    Debug.LogError("XML根节点不存在");
                }
            }
            catch (System.Exception e)
            {
                Debug.Log("驱动过程出错。" + e.Message);
            }
        }


        public void SetXMLContent(string _xmlContent)
        {
            XmlContent = _xmlContent;
        }
    }
}
