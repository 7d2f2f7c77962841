/*
 * Lets classes inside an ILRuntime-interpreted assembly inherit HotFixClassBase. The domain
 * matches the base through BaseCLRType, and CreateCLRInstance wraps each interpreted object in an
 * Adapter, a real HotFixClassBase that native code can call. Each virtual the Adapter overrides
 * asks its static CrossBindingMethodInfo whether the interpreted class overrides that method, then
 * runs either the script's version or the CLR base. The adaptor has to be registered on the domain
 * before instances are created, as HotFixInheritComponent does.
 */
using System;
using ILRuntime.CLR.Method;
using ILRuntime.CLR.TypeSystem;
using ILRuntime.Runtime.Enviorment;
using ILRuntime.Runtime.Intepreter;
using ILRuntime.Runtime.Stack;
using UnityEngine;
using AppDomain = ILRuntime.Runtime.Enviorment.AppDomain;

namespace DllUtility
{
    public class HotFixClassBaseAdapter : CrossBindingAdaptor
    {
        public override Type BaseCLRType =>
            typeof(HotFixClassBase);

        public override Type AdaptorType =>
            typeof(Adapter);

        public override object CreateCLRInstance(AppDomain appdomain, ILTypeInstance instance) =>
            new Adapter(appdomain, instance);

        /// <summary>
        /// These lookups are by method name and shared by every Adapter. A new virtual added to
        /// HotFixClassBase needs an entry here and a matching override in Adapter; without them,
        /// calls run only the base version.
        /// </summary>
        static CrossBindingMethodInfo mVStart_2 = new CrossBindingMethodInfo("Start");
        static CrossBindingMethodInfo mVAwake_3 = new CrossBindingMethodInfo("Awake");
        static CrossBindingMethodInfo mVUpdate_4 = new CrossBindingMethodInfo("Update");
        static CrossBindingMethodInfo mVvoidMethod_5 = new CrossBindingMethodInfo("VDefaultVoidMethod");
        static CrossBindingMethodInfo<string> mVvoidMethodStr_6 = new CrossBindingMethodInfo<string>("VDefaultVoidMethodStr");
        /// <summary>
        /// The function form carries a return type, so the last string type argument is the result
        /// of VDefaultStrMethodStr.
        /// </summary>
        static CrossBindingFunctionInfo<string, string> mVstrMethodStr_7 = new CrossBindingFunctionInfo<string, string>("VDefaultStrMethodStr");

        public class Adapter : HotFixClassBase, CrossBindingAdaptorType
        {
            private readonly ILTypeInstance instance;
            private readonly AppDomain appdomain;

            /// <summary>
            /// Leaves appdomain and instance null.
            /// </summary>
            public Adapter()
            {
            }

            public Adapter(AppDomain appdomain, ILTypeInstance instance)
            {
                this.appdomain = appdomain;
                this.instance = instance;
            }

            /// <summary>
            /// Exposes the wrapped interpreted object, as the CrossBindingAdaptorType interface
            /// requires.
            /// </summary>
            public ILTypeInstance ILInstance => this.instance;

            public override void Awake()
            {
                // True when the interpreted class does not override Awake, so the base logging
                // runs; otherwise the script's Awake is invoked on the wrapped instance.
                if (mVAwake_3.CheckShouldInvokeBase(this.instance))
                    base.Awake();
                else
                    mVAwake_3.Invoke(this.instance);
            }

            public override void Start()
            {
                if (mVStart_2.CheckShouldInvokeBase(this.instance))
                    base.Start();
                else
                    mVStart_2.Invoke(this.instance);
            }

            public override void Update()
            {
                if (mVUpdate_4.CheckShouldInvokeBase(this.instance))
                    base.Update();
                else
                    mVUpdate_4.Invoke(this.instance);
            }

            public override void VDefaultVoidMethod()
            {
                if (mVvoidMethod_5.CheckShouldInvokeBase(this.instance))
                    base.VDefaultVoidMethod();
                else
                    mVvoidMethod_5.Invoke(this.instance);
            }

            public override void VDefaultVoidMethodStr(string str)
            {
                if (mVvoidMethodStr_6.CheckShouldInvokeBase(this.instance))
                    base.VDefaultVoidMethodStr(str);
                else
                    mVvoidMethodStr_6.Invoke(this.instance, str);
            }

            public override string VDefaultStrMethodStr(string str)
            {
                // Same dispatch as the void methods, with the result passed back from whichever
                // side ran.
                if (mVstrMethodStr_7.CheckShouldInvokeBase(this.instance))
                    return base.VDefaultStrMethodStr(str);
                else
                    return mVstrMethodStr_7.Invoke(this.instance, str);
            }

            public override string ToString()
            {
                // Resolves the script type's override of object.ToString. With no override, or an
                // interpreted one, the wrapped instance formats itself; otherwise the type's full
                // name is returned.
                IMethod m = appdomain.ObjectType.GetMethod("ToString", 0);
                m = instance.Type.GetVirtualMethod(m);
                if (m == null || m is ILMethod)
                {
                    return instance.ToString();
                }
                else
                    return instance.Type.FullName;
            }
        }
    }
}
