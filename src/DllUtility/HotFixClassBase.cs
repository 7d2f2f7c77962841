/*
 * Base class that interpreted hot-fix classes derive from. It gives them lifecycle-style virtual
 * methods, which HotFixInheritComponent calls, and a Transform that the component injects before
 * Awake.
 */
using UnityEngine;

namespace DllUtility
{
    /*
     *HotFixClassBase：定义基类继承规则
     */
    public class HotFixClassBase
    {
        public Transform myTransform;
        /// <summary>
        /// Internal, so only code inside this assembly, such as HotFixInheritComponent, can set the
        /// transform.
        /// </summary>
        internal void SetTransform(Transform tran)
        {
            myTransform = tran;
        }

        public virtual void Awake()
        {
            UnityEngine.Debug.Log("HotFixClassBase正常Awake");
        }

        public virtual void Start()
        {
            UnityEngine.Debug.Log("HotFixClassBase正常Start");
        }
        /// <summary>
        /// Empty, so a subclass without an override does no work per frame.
        /// </summary>
        public virtual void Update()
        {
        }

        public virtual void VDefaultVoidMethod()
        {
            UnityEngine.Debug.Log("!! TestClassBase.VDefaultVoidMethod……");
        }

        public virtual void VDefaultVoidMethodStr(string str)
        {
            UnityEngine.Debug.Log("!! TestClassBase.VDefaultVoidMethodStr, str = " + str);
        }

        /// <summary>
        /// The default implementation logs the argument and returns it unchanged.
        /// </summary>
        public virtual string VDefaultStrMethodStr(string str)
        {
            UnityEngine.Debug.Log("!! TestClassBase.VDefaultStrMethodStr, str = " + str);
            return str;
        }
    }
}
