/*
 * Extends ILComponent so the hosted script class is created as a HotFixClassBase subclass and
 * driven directly. Awake loads the dll through SrcAssemblyManager, registers
 * HotFixClassBaseAdapter, instantiates the class and forwards Unity's Awake, Start and Update to
 * it. It also fills the inherited myClass and classInstance fields, so ILComponent's string-based
 * RunMethod, SetField and GetField work on the same object.
 */
using ILRuntime.CLR.Method;
using ILRuntime.CLR.TypeSystem;
using ILRuntime.Runtime.Enviorment;
using ILRuntime.Runtime.Intepreter;
using ILRuntime.Runtime.Stack;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace DllUtility
{
    public class HotFixInheritComponent : ILComponent
    {
        protected HotFixClassBase instance = null;

        /// <summary>
        /// 在MonoBehaviour的Awake方法前执行，完成dll程序集的加载和注册跨域继承适配器
        /// </summary>
        private void Awake()
        {
            myAssembly = SrcAssemblyManager.Instance.LoadAssembly(textAsset.bytes, textAsset.name);
            if (null == myAssembly)
            {
                return;
            }
            Debug.Log("注册适配器");
            // Must come before Instantiate<HotFixClassBase>; without the adaptor, the interpreted
            // subclass cannot be returned as a HotFixClassBase.
            myAssembly.RegisterCrossBindingAdaptor(new HotFixClassBaseAdapter());


            Debug.Log("创建一个热更实例");
            instance = myAssembly.Instantiate<HotFixClassBase>(namespaceAndClassName);
            classInstance = instance;
            // namespaceAndClassName must be a key of LoadedTypes. This lookup runs even when
            // instantiation returned null.
            IType ilType = myAssembly.LoadedTypes[namespaceAndClassName];
            myClass = ilType.ReflectionType;


            if (instance != null)
            {
                // The transform is injected before Awake so the script can already use myTransform
                // there.
                instance.SetTransform(this.transform);
                instance.Awake();
            }
            awakeEvent?.Invoke();
        }

        //start方法中要执行的
        private void Start()
        {
            if (null != instance)
            {
                instance.Start();
            }

            startEvent?.Invoke();
        }

        //Update方法中要执行的
        private void Update()
        {
            if (null != instance)
            {
                instance.Update();
            }
        }


        /*********************    定义反射跨继承方法的快捷调用接口 ********************/

        /// <summary>
        /// 快捷调用热更脚本的VDefaultVoidMethod方法
        /// </summary>
        public void RunDefaultVoidMethod()
        {
            if (null != instance)
            {
                instance.VDefaultVoidMethod();
            }
        }

        /// <summary>
        /// 快捷调用热更脚本的方法,带字符串参数，无返回值
        /// </summary>
        public void RunDefaultVoidMethodStr(string str)
        {
            if (null != instance)
            {
                instance.VDefaultVoidMethodStr(str);
            }
        }


        /// <summary>
        /// 快捷调用热更脚本的方法，带字符串参数，有字符串返回值
        /// </summary>
        public string RunDefaultStrMethodStr(string str)
        {
            if (null != instance)
            {
                return instance.VDefaultStrMethodStr(str);
            }

            // Returns an empty string, not null, when no instance exists, so callers cannot tell
            // this case from a script that returned "".
            return "";
        }
    }
}
