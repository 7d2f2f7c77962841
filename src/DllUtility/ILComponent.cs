/*
 * MonoBehaviour that hosts one class from the hot-fix dll held in textAsset. Awake gets a domain
 * from SrcAssemblyManager, looks up the class named by namespaceAndClassName and creates an
 * instance; Unity's Awake, Start and Update then raise the matching UnityEvents. Callers drive the
 * instance through string codes of the form "name|value", resolved by reflection over the
 * interpreted type. SrcAssemblyManager keeps only one domain, so a component whose dll name
 * differs from the current one disposes the domain other components hold.
 */
using System.Reflection;
using ILRuntime.Runtime.Enviorment;
using UnityEngine;
using UnityEngine.Events;

namespace DllUtility
{
    public class ILComponent : MonoBehaviour
    {
        [Header("要动态加载执行的脚本的命名空间和类名，写法举例：TestNameSpace.TestClass；无命名空间则写TestClass")]
        public string namespaceAndClassName = "";
        public TextAsset textAsset;
        public TextAsset pdbAsset;
        //热更DLL内容 方便起见直接挂在这里 实际项目需要自行掌握热更DLL加载机制
        protected AppDomain myAssembly;
        //反射取到的类型

        protected System.Type myClass;
        /// <summary>
        /// Created by the domain in Awake. RunMethod, SetField and GetField act on this object and
        /// refuse to run while it is null.
        /// </summary>
        protected object classInstance;
        [Space(5)]
        public UnityEvent awakeEvent;
        [Space(5)]
        public UnityEvent startEvent;
        [Space(5)]
        public UnityEvent updateEvent;
        private void Awake()
        {
            myAssembly = SrcAssemblyManager.Instance.LoadAssembly(textAsset.bytes, textAsset.name);
            if (null == myAssembly)
            {
                return;
            }
            // The class name must exist in LoadedTypes; its ReflectionType is what the reflection
            // calls below search.
            var ilType = myAssembly.LoadedTypes[this.namespaceAndClassName];
            myClass = ilType.ReflectionType;
            classInstance = myAssembly.Instantiate(this.namespaceAndClassName);
            awakeEvent?.Invoke();
        }

        private void Start()
        {
            startEvent?.Invoke();
        }

        private void Update()
        {
            updateEvent?.Invoke();
        }

        /// <summary>
        /// 执行热更新dll里面的方法
        /// 示例：热更新dll里面的命名空间和类名是TestNameSpace.TestClass，方法名是TestPrintStr
        /// 那么你需要写：
        /// 如果方法有接收参数 ： myDllRunner.RunMethod("TestPrintStr|谢谢你呀");   传了一个字符串参数
        /// 如果方法没有接收参数 ： myDllRunner.RunMethod("TestPrintStr");              空参数传递比较常规，不传参数也有问题
        /// </summary>
        public void RunMethod(string _methodCode)
        {
            if (!JudgeBaseCondition(_methodCode))
            {
                return;
            }

            Debug.Log(_methodCode);
            // Everything after the first '|' becomes one string argument, with later '|'
            // characters restored. "Show|a|b" calls Show("a|b"), and "Show" calls Show() with no
            // arguments.
            string[] arr = _methodCode.Split('|');
            string methodName;
            if (arr.Length > 0)
            {
                methodName = arr[0];
                if (string.IsNullOrEmpty(methodName))
                {
                    Debug.Log("方法名为空");
                    return;
                }
            }
            else
            {
                Debug.Log("未指定要运行的方法名");
                return;
            }

            if (arr.Length == 1)
            {
                try
                {
                    // GetMethod returns null for an unknown name, so Invoke then throws; an
                    // overloaded name makes GetMethod throw instead. Every exception, including
                    // one from the script, is logged and rethrown to the caller.
                    myClass.GetMethod(methodName).Invoke(classInstance, null);
                }
                catch (System.Exception e)
                {
                    Debug.Log("error : " + e.Message);
                    throw;
                }
            }
            else if (arr.Length > 1)
            {
                string classCode = arr[1];
                for (int i = 2, c = arr.Length; i < c; i++)
                {
                    classCode += "|";
                    classCode += arr[i];
                }
                try
                {
                    // Only a method taking a single string fits this branch; any other signature
                    // makes Invoke throw.
                    myClass.GetMethod(methodName).Invoke(classInstance, new object[] { /*参数*/ classCode });
                }
                catch (System.Exception e)
                {
                    Debug.Log("error : " + e.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Uses the same code format as RunMethod but calls a static method through the domain's
        /// Invoke with a null instance, so it needs neither classInstance nor myClass.
        /// </summary>
        public void RunStaticMethod(string _methodCode)
        {
            Debug.Log(_methodCode);
            string[] arr = _methodCode.Split('|');
            string methodName;
            if (arr.Length > 0)
            {
                methodName = arr[0];
                if (string.IsNullOrEmpty(methodName))
                {
                    Debug.Log("方法名为空");
                    return;
                }
            }
            else
            {
                Debug.Log("未指定要运行的方法名");
                return;
            }

            if (arr.Length == 1)
            {
                try
                {
                    myAssembly.Invoke(this.namespaceAndClassName, methodName, null);
                }
                catch (System.Exception e)
                {
                    Debug.Log("error : " + e.Message);
                    throw;
                }
            }
            else if (arr.Length > 1)
            {
                string classCode = arr[1];
                for (int i = 2, c = arr.Length; i < c; i++)
                {
                    classCode += "|";
                    classCode += arr[i];
                }
                try
                {
                    myAssembly.Invoke(this.namespaceAndClassName, methodName, null, new object[] { /*参数*/ classCode });
                }
                catch (System.Exception e)
                {
                    Debug.Log("error : " + e.Message);
                    throw;
                }
            }
        }
        /// <summary>
        /// 执行热更新dll里面的静态属性
        /// 示例：热更新dll里面的命名空间和类名是TestNameSpace.TestClass，成员变量是TestBool
        /// 那么你需要写
        /// myDllRunner.SetField("TestBool|true");
        /// </summary>
        public void SetField(string _setFieldCode)
        {
            if (!JudgeBaseCondition(_setFieldCode))
            {
                return;
            }

            // The code needs at least one '|'; without one, only the final log runs.
            string[] arr = _setFieldCode.Split('|');
            if (arr.Length > 1)
            {
                string fieldName = arr[0];
                if (string.IsNullOrEmpty(fieldName))
                {
                    Debug.Log("_fieldName字符串为空");
                    return;
                }

                // GetField without binding flags finds only public fields, static or instance.
                FieldInfo fi = myClass.GetField(fieldName);
                if (null == fi)
                {
                    Debug.Log("没找到" + fieldName + "名称的属性");
                    return;
                }

                string value = arr[1];

                for (int i = 2, c = arr.Length; i < c; i++)
                {
                    value += "|";
                    value += arr[i];
                }

                // The text is converted to the field's type, so "TestBool|true" stores true. A
                // value that cannot be parsed, or a type Convert cannot produce, makes ChangeType
                // throw, and that exception is not caught here.
                fi.SetValue(classInstance, System.Convert.ChangeType(value, fi.FieldType));
                Debug.Log(fieldName + "值已经重新设置为：" + value);
                return;
            }

            Debug.Log("设置属性的字符串码不合法：" + _setFieldCode);
        }

        /// <summary>
        /// Returns null both when a check fails or the field is missing and when the field itself
        /// holds null.
        /// </summary>
        public object GetField(string fieldName)
        {
            if (!JudgeBaseCondition(fieldName))
            {
                return null;
            }

            FieldInfo fi = myClass.GetField(fieldName);
            if (null == fi)
            {
                Debug.Log("没找到" + fieldName + "名称的属性");
                return null;
            }

            return fi.GetValue(classInstance);
        }

        /// <summary>
        /// The checks run in this order and only the first failure is logged. RunMethod, SetField
        /// and GetField each call this first.
        /// </summary>
        private bool JudgeBaseCondition(string code)
        {
            if (null == myAssembly)
            {
                Debug.Log("myAssembly为空");
                return false;
            }

            if (null == myClass)
            {
                Debug.Log("myClass为空");
                return false;
            }

            if (null == classInstance)
            {
                Debug.Log("instance为空");
                return false;
            }
            if (string.IsNullOrEmpty(code))
            {
                Debug.Log("code字符串为空");
                return false;
            }

            return true;
        }
    }
}
