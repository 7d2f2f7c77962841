/*
 * Sends an XML string to named methods on other GameObjects via SendMessage. Each configured entry
 * targets either a referenced GameObject or one found by name, and the stored xmlContent is passed
 * as the single argument. Content comes from the inspector text, from SetXMLContent, or from the
 * string overload of StartTransData, which also stores it for later calls.
 */
using UnityEngine;

namespace Wormhole
{
    /// <summary>
    /// 要执行的脚本所在物体命令
    /// </summary>
    [System.Serializable]
    public class GameObjectOrderWithXMLNode
    {
        /// <summary>
        /// When assigned, the name field is ignored and no scene search happens.
        /// </summary>
        [Header("要执行的脚本所在物体，为空则可以通过gameObjectName指定")]
        public GameObject gameObject;

        /// <summary>
        /// GameObject.Find returns only an active object, and with duplicate names which one is
        /// returned is not defined.
        /// </summary>
        [Header("要执行的脚本所在物体的名称，gameObject为空时有效，注意唯一性")]
        public string gameObjectName = "";
        /// <summary>
        /// SendMessage calls this method name on every MonoBehaviour of the target; with the
        /// default options Unity logs an error when no component has it.
        /// </summary>
        [Header("要以XmlContent为参数执行的方法的名称，一般就是DispXmlTemplateItemToDynamicComponents和DispXmlTemplateItemToStaticComponents上的ShowContent方法")]
        public string orderName = "ShowContent";
    }

    /// <summary>
    /// XML节点传送到脚本命令上去
    /// </summary>
    public class WmhXmlNodeToGameObjectOrder : WormHoleBase
    {

        [Header("XML节点字符串，设置则为静态，不设置则可以通过Show方法直接调用")]
        [TextArea(1, 50)]
        public string xmlContent="";

        public string XmlContent { get { return xmlContent; } set { xmlContent = value; } }


        [Header("要用本脚本中的XmlContent作为参数驱动执行的物体命令信息")]
        public GameObjectOrderWithXMLNode[] gameObjectOrderWithXMLNodes;

        public void StartTransData() // 空参数的方法也要定义，否则UnityEvent不显示
        {
            OnStartTransData();
            // OnStartTransData has already run when the content turns out empty, whereas the
            // string overload checks before calling it.
            if (string.IsNullOrEmpty(xmlContent))
            {
                Debug.Log("xmlContent为空，没有指定XML内容可供显示");
                return;
            }
            DriveTargetGameObjectOrder();
        }
        public void StartTransData(string _xmlContetn)
        {
            if (string.IsNullOrEmpty(_xmlContetn))
            {
                Debug.Log("_xmlContetn参数为空，没有指定XML内容可供显示");
                return;
            }
            OnStartTransData();
            // Stored so a later parameterless StartTransData resends the same content.
            xmlContent = _xmlContetn;
            DriveTargetGameObjectOrder();
        }

        private void DriveTargetGameObjectOrder()
        {
            // A missing array or empty content stops the whole drive, while null entries inside
            // the array are skipped silently.
            if (gameObjectOrderWithXMLNodes == null || string.IsNullOrEmpty(xmlContent))
            {
                Debug.Log("没有指定gameObjectOrderWithXMLNodes内容可供显示");
                return;
            }

            for (int i=0,len=gameObjectOrderWithXMLNodes.Length;i < len; i++)
            {
                if(gameObjectOrderWithXMLNodes[i] != null)
                {
                    // A referenced object takes precedence; the name lookup runs only when the
                    // reference is empty.
                    if(gameObjectOrderWithXMLNodes[i].gameObject == null)
                    {
                        if (!string.IsNullOrEmpty(gameObjectOrderWithXMLNodes[i].gameObjectName))
                        {
                            if (!string.IsNullOrEmpty(gameObjectOrderWithXMLNodes[i].orderName))
                            {
                                // The search repeats on every drive, since found objects are not
                                // cached back into the entry.
                                GameObject go = GameObject.Find(gameObjectOrderWithXMLNodes[i].gameObjectName);
                                if(go != null)
                                {
                                    go.SendMessage(gameObjectOrderWithXMLNodes[i].orderName,xmlContent);
                                }
                                else
                                {
                                    Debug.Log("gameObjectOrderWithXMLNodes["+ i.ToString()+"].gameObjectName物体没有被找到");
                                }
                            }
                            else
                            {
                                Debug.Log("gameObjectOrderWithXMLNodes[" + i.ToString() + "].orderName没有指定命令名称");
                            }
                        }
                        else
                        {
                            Debug.Log("gameObjectOrderWithXMLNodes[" + i.ToString() + "].gameObjectName没有指定名称");
                        }
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(gameObjectOrderWithXMLNodes[i].orderName))
                        {
                            Debug.Log("gameObjectOrderWithXMLNodes[" + i.ToString() + "].orderName没有指定命令名称");
                        }
                        else
                        {
                            gameObjectOrderWithXMLNodes[i].gameObject.SendMessage(gameObjectOrderWithXMLNodes[i].orderName, xmlContent);
                        }
                        
                    }

                }
            }
        }

        public void SetXMLContent(string _xmlContent)
        {
            XmlContent = _xmlContent;
        }
    }
}
