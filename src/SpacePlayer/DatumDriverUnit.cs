using System;
using UnityEngine;

namespace SpacePlayer
{
    /// <summary>
    /// 数据驱动器单元，
    /// </summary>
    [Serializable]
    public class DatumDriverUnit
    {
        /// <summary>
        /// 给数据起的名字，方便管理
        /// </summary>
        [SerializeField] public string dataName;

        /// <summary>
        /// 数据在JsonNode中的键名，用于从数据对象中找到对应数值
        /// </summary>
        [SerializeField] public string dataNodeID;

        /// <summary>
        /// 驱动器组
        /// </summary>
        [SerializeField] public BaseDatumDriver[] drivers;
    }
}
