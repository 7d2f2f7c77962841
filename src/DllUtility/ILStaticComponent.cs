/*
 * Hosts a hot-fix dll without creating an object from it. Awake loads the domain through
 * SrcAssemblyManager and raises awakeEvent, Start and Update raise their events, and
 * RunStaticMethod calls static methods of the class named by namespaceAndClassName. The domain is
 * the single one SrcAssemblyManager keeps, so loading a dll under another name elsewhere disposes
 * it.
 */
using UnityEngine;
using ILRuntime.Runtime.Enviorment;
using UnityEngine.Events;

namespace DllUtility
{
    public class ILStaticComponent : MonoBehaviour
    {
        public string namespaceAndClassName = "";
        public TextAsset textAsset;
        public TextAsset pdbAsset;
        //热更DLL内容 方便起见直接挂在这里 实际项目需要自行掌握热更DLL加载机制
        private AppDomain myAssembly;

        [Space(5)]
        public UnityEvent awakeEvent;
        [Space(5)]
        public UnityEvent startEvent;
        [Space(5)]
        public UnityEvent updateEvent;

        private void Awake()
        {
            // A failed load leaves myAssembly null but awakeEvent still fires; JudgeBaseCondition
            // then refuses later RunStaticMethod calls.
            myAssembly = SrcAssemblyManager.Instance.LoadAssembly(textAsset.bytes, textAsset.name);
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
        /// 如果方法有接收参数 ： myDllRunner.RunStaticMethod("TestPrintStr|谢谢你呀");   传了一个字符串参数
        /// 如果方法没有接收参数 ： myDllRunner.RunStaticMethod("TestPrintStr");              空参数传递比较常规，不传参数也有问题
        /// </summary>
        public void RunStaticMethod(string _methodCode)
        {
            if (!JudgeBaseCondition(_methodCode))
            {
                return;
            }

            Debug.Log(_methodCode);
            // Parsed like ILComponent.RunMethod: "Log|a|b" calls Log("a|b"), and "Log" calls Log()
            // with no arguments.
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
                    // The null third argument is the instance, which targets a static method. Any
                    // error is logged and rethrown.
                    myAssembly.Invoke(namespaceAndClassName, methodName, null);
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
        /// Only the domain and the code string are checked, since no instance is involved.
        /// </summary>
        private bool JudgeBaseCondition(string code)
        {
            if (null == myAssembly)
            {
                Debug.Log("myAssembly为空");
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
