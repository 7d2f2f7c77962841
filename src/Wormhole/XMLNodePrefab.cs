/*
 * Serializable inspector record with no behaviour. It pairs an XML child node name with a prefab
 * to instantiate, its parent, the component type that shows the node's content, the path root for
 * resource paths, and whether to keep passing XML into the instance.
 */
using UnityEngine;

namespace Wormhole
{
    /// <summary>
    /// 【实例化】子节点内容映射到 Prefab 数据容器（文本/资源全路径或视频等）
    /// </summary>
    [System.Serializable]
    public class XMLNodePrefab
    {
        [Header("该节点内容要呈现到预制体上的组件类型")]
        public ExtendSrcShowType xmlNodeTargetSrcShowType;

        [Header("资源路径根类型；完整路径 = 根目录 + 节点 InnerText（文本类若以 @ 开头则去掉 @ 再拼路径）")]
        public DirType targetDirType;

        [Header("实例化用的原型 Prefab")]
        public Transform typePrefab;

        [Header("实例父节点；为空则挂到本脚本所在 Transform 下")]
        public Transform prefabsParent;

        [Header("要匹配的 XML 子节点名")]
        public string nodeName = "";

        [Header("勾选：在实例上查找 WmhXmlContentToXmlNode / WmhXmlNodeToGameObjectOrder 并继续传递 XML")]
        public bool continueTransXmlNode;
    }
}
