/*
 * Spawns a copy of a prefab under a parent Transform each time DriveStatus runs while the JSON
 * boolean is true; a false value does nothing. Each spawned copy is recorded in resultObjs. When
 * duration is positive, a coroutine destroys the copy after that many seconds and removes it from
 * the list. In single mode, the list's count decides whether a new copy may appear, so spawning
 * depends on earlier copies being removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Wormhole;

using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Video;
using DG.Tweening;
using TFFrame.Networking;
using SimpleJSON;
using System.Linq;

namespace SpacePlayer
{
    public class CommonBoolDriveNewObj : BaseDatumDriver
    {
        /// <summary>
        /// 如果变量valueNode存储的数据的当前值改变为true，产生的新的物体是否受限制: 如果支持多个同时存续，那么当变量valueNode存储的数据的当前值改变为true，系统不会销毁之前存续的物体，同时还会不断生成出物体
        /// 如果不支持，那么当变量valueNode存储的数据的当前值改变为true，系统不会生成新的物体，前提是之前已经至少有一个物体存续，否则依然可以继续生成新的物体
        /// </summary>
        [Header("是否支持多个同时存续")]
        public bool suportMulti;

        /// <summary>
        /// 预设的代表fullBundle数据的prefab物体
        /// </summary>
        public GameObject oriObjPrefab;

        /// <summary>
        /// 物体生成时的父目录
        /// </summary>
        public Transform objsParent;

        /// <summary>
        /// 标记Bundle存续的时间，为0则表示不会自动销毁
        /// </summary>
        [Header("标记Bundle存续的时间，为0则表示不会自动销毁")]
        public float duration = 3;
        
        /// <summary>
        /// 存续的Bundle列表，用于当支持多个Bundle存续时的管理
        /// </summary>
        List<GameObject> resultObjs = new List<GameObject>();

        /// <summary>
        /// Falling back to this object's own Transform means InstantiateBundle always has a parent,
        /// even when none is assigned in the Inspector.
        /// </summary>
        private void Awake()
        {
            if (objsParent == null)
            {
                objsParent = transform;
            }
        }

        public override void DriveStatus()
        {
            if (valueNode.AsBool)
            {
                if (suportMulti)
                {
                    InstantiateBundle();
                }
                else
                {
                    // Single mode only spawns when nothing is tracked. Example with duration 3: a
                    // true value at 0 s spawns a copy, a true value at 2 s is ignored, the copy is
                    // removed at 3 s, and the next true value spawns again. With duration 0 the
                    // first copy is never removed, so single mode spawns only once.
                    if (resultObjs.Count == 0)
                    {
                        InstantiateBundle();
                    }
                }
            }
        }

        /// <summary>
        /// 初始化Bundle对象
        /// </summary>
        /// <returns></returns>
        private void InstantiateBundle()
        {
            GameObject _newObj = GameObject.Instantiate(oriObjPrefab, objsParent);
            // The copy is activated explicitly so that it shows even if the prefab asset is saved
            // inactive.
            _newObj.SetActive(true);
            resultObjs.Add(_newObj);
            // A duration of zero or less leaves the copy in the scene and in the list
            // indefinitely.
            if (duration > 0)
            {
                StartCoroutine(DelayToDestroy(duration, _newObj));
            }
        }

        /// <summary>
        /// 延时销毁
        /// </summary>
        /// <param name="_duration"></param>
        /// <param name="_targetObj"></param>
        /// <returns></returns>
        IEnumerator DelayToDestroy(float _duration = 3, GameObject _targetObj = null)
        {
            yield return new WaitForSeconds(_duration);
            // The copy leaves the list before it is destroyed, which lets single mode spawn again
            // on the next true value.
            if (resultObjs.Contains(_targetObj))
            {
                resultObjs.Remove(_targetObj);
            }
            // Unity's null check also treats an object that was already destroyed elsewhere as
            // null, so Destroy is skipped for it.
            if (_targetObj != null)
            {
                Destroy(_targetObj);
            }
        }
    }
}
