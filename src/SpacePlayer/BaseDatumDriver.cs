/*
 * Abstract base for components that apply one JSON value: a caller stores the value in valueNode,
 * then calls DriveStatus to apply it.
 */
using TFFrame.Networking;
using UnityEngine;

using SimpleJSON;
using Wormhole;
using System;
using EPOOutline;
using System.Security.Cryptography;
using UnityEngine.UI;

namespace SpacePlayer
{
    [Serializable]
    public abstract class BaseDatumDriver : MonoBehaviour
    {
        /// <summary>
        /// 存储数据的Json结点
        /// </summary>
        internal JSONNode valueNode;
        public abstract void DriveStatus();
    }
}
