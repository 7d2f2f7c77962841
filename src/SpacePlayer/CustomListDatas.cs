/*
 * Serializable data for the custom list: background spaces, play sources with their placement, the
 * play mode and attached objects. Fields marked NonSerialized hold loaded objects and playback
 * state, so they are never written out and start at their defaults after loading; ListWin shows
 * each space and source by name and loads or plays them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpacePlayer
{
    /// <summary>
    /// 资源列表的播放模式
    /// </summary>
    public enum PlayMode
    {
        /// <summary>
        /// 列表循环
        /// </summary>
        LoopList,
        /// <summary>
        /// 单个循环
        /// </summary>
        LoopOne,
        /// <summary>
        /// 随机播放
        /// </summary>
        Random,
        /// <summary>
        /// 列表播放一次
        /// </summary>
        ListOnce,
    }

    /// <summary>
    /// 背景空间（空间框架资源包）
    /// </summary>
    [Serializable]
    public class SpaceObj
    {
        public string ID;
        public string name;
        public string url;
        public bool visible;
        /// <summary>
        /// 加载后的空间物体
        /// </summary>
        [NonSerialized]
        public GameObject spaceGO;
    }

    /// <summary>
    /// 播放资源（视频、预制体资源包或场景资源包）及其在空间中的摆放
    /// </summary>
    [Serializable]
    public class SpaceSrc
    {
        public string name;
        public string url;
        [Header("指定的背景空间ID，为空则不切换背景空间")]
        public string fixedSpaceID;
        public string mediaID;
        public bool active;
        public Vector3 localPosition;
        public Vector3 localEulerAngles;
        /// <summary>
        /// Defaults to one so a source created without a scale keeps its size instead of collapsing
        /// to zero.
        /// </summary>
        public Vector3 localScale = Vector3.one;

        /// <summary>
        /// 运行时：加载后的资源物体、播放时长和播放进度回调（0~1，停止时为-1）
        /// </summary>
        [NonSerialized]
        public GameObject srcGO;
        [NonSerialized]
        public float duration;
        [NonSerialized]
        public Action<float> progressAction;
    }

    /// <summary>
    /// 自定义列表（Custom.json）：导入的背景空间、资源和播放模式
    /// </summary>
    [Serializable]
    public class CustomList
    {
        /// <summary>
        /// Initialized so a new list has empty collections, not null ones, for ListWin to loop
        /// over.
        /// </summary>
        public List<SpaceObj> spaceObjs = new List<SpaceObj>();
        public List<SpaceSrc> srcs = new List<SpaceSrc>();
        public PlayMode playMode;
    }

    /// <summary>
    /// 附加物体（附加物体资源包）
    /// </summary>
    [Serializable]
    public class AttachObjData
    {
        public string url;
    }
}
