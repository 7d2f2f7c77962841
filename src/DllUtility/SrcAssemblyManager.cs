/*
 * Scene singleton that owns at most one ILRuntime domain at a time, remembered together with its
 * dll name. LoadAssembly returns the current domain when the name matches; otherwise it disposes
 * that domain and loads the new bytes, so every component using the manager loses its domain when
 * a different name is loaded. LoadAssemblyAsyn fetches a file from StreamingAssets in a coroutine
 * and passes it to LoadAssembly. UnloadAssembly clears everything and also runs on application
 * quit and on destroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ILRuntime.Runtime.Enviorment;
using UnityEngine;
using UnityEngine.Networking;
using AppDomain = ILRuntime.Runtime.Enviorment.AppDomain;

namespace DllUtility
{
    public class SrcAssemblyManager : MonoBehaviour
    {
        private static SrcAssemblyManager instance;
        public static SrcAssemblyManager Instance
        {
            get
            {
                // Unity's overloaded null check is also true for a destroyed manager, so a
                // replacement is found in the scene or created on a new GameObject.
                if (instance == null)
                {
                    instance = FindObjectOfType<SrcAssemblyManager>();
                    if (null == instance)
                    {
                        instance = new GameObject().AddComponent<SrcAssemblyManager>();
                        instance.gameObject.name = "SrcAssemblyManager";
                    }
                }
                return instance;
            }
        }
        public AppDomain appDomain;
        private string dllName;
        private MemoryStream fs;
        private MemoryStream p;

        /// <summary>
        /// 加载热更dll程序集
        /// </summary>
        /// <param name="dllBytes">热更dll资源</param>
        /// <param name="_dllName">程序集名字</param>
        public AppDomain LoadAssembly(byte[] dllBytes, string _dllName)
        {
            if (string.IsNullOrEmpty(_dllName))
            {
                Debug.Log("程序集名称字符串为空");
                return null;
            }

            // A matching name returns the existing domain and ignores dllBytes, so new bytes under
            // an old name are not loaded.
            if (_dllName == dllName)
            {
                return appDomain;
            }

            // The previous domain is disposed before the new one is built, so references that
            // components still hold point to a disposed domain.
            if (null != appDomain)
            {
                appDomain.Dispose();
                appDomain = null;
                dllName = "";
            }

            Debug.Log($"{_dllName}程序集即将加载");
            appDomain = new AppDomain();

            fs = new MemoryStream(dllBytes);
            // On a parse failure the new domain is disposed and nulled and dllName is not set to
            // this name, so the next call with the same name tries again.
            try
            {
                appDomain.LoadAssembly(fs);
            }
            catch
            {
                Debug.LogError("加载热更DLL失败，请确保Dll资源不为空");
                appDomain.Dispose();
                appDomain = null;
            }

            if (appDomain == null)
            {
                Debug.Log($"没有找到{_dllName}这个程序集");
                return null;
            }
            else
            {
                // The id comes from the calling thread, so loading should happen on Unity's main
                // thread.
                appDomain.UnityMainThreadID = Thread.CurrentThread.ManagedThreadId;
                Debug.Log($"{_dllName}程序集已经加载");
            }

            // Set only after a successful load, so a matching dllName here goes with a live domain
            // until UnloadAssembly clears both.
            dllName = _dllName;
            return appDomain;
        }

        /// <summary>
        /// 加载热更dll程序集
        /// </summary>
        /// <param name="_urlInStreamingAssetsPath">热更dll存放的路径是StreamingAssets文件夹下</param>
        public void LoadAssemblyAsyn(MonoBehaviour mono, string _urlInStreamingAssetsPath, Action<AppDomain> loadedAction = null)
        {
            // A matching name with a live domain answers synchronously. Otherwise the file is
            // loaded and keyed by its name without extension: "Hotfix/Game.dll" becomes "Game".
            if (Path.GetFileNameWithoutExtension(_urlInStreamingAssetsPath) == dllName && appDomain != null)
            {
                loadedAction?.Invoke(appDomain);
                return;
            }

            var url = Path.Combine(Application.streamingAssetsPath, _urlInStreamingAssetsPath);
            mono.StartCoroutine(LoadAssemblyFile(url, loadedAction));
        }

        private IEnumerator LoadAssemblyFile(string url, Action<AppDomain> loadedAction = null)
        {
            //使用UnityWebRequest  
            UnityWebRequest www = UnityWebRequest.Get(url);
            yield return www.SendWebRequest();
            // A failed request only logs and does not call loadedAction. After a failed load,
            // loadedAction is called with null.
            if (www.isHttpError || www.isNetworkError)
            {
                Debug.Log("程序集文件下载失败");
            }
            else
            {
                byte[] dllBytes = www.downloadHandler.data;
                var _dllName = Path.GetFileNameWithoutExtension(url);
                var _dllData = LoadAssembly(dllBytes, _dllName);
                loadedAction?.Invoke(_dllData);
            }
        }

        /// <summary>
        /// 得到软件包
        /// </summary>
        public AppDomain GetAssembly()
        {
            if (appDomain != null)
            {
                return appDomain;
            }

            return null;
        }

        /// <summary>
        /// 卸载程序集
        /// </summary>
        public void UnloadAssembly()
        {
            // Clearing dllName makes the next LoadAssembly with the same name reload rather than
            // return a stale domain. Every step checks for null, so a second call, such as
            // OnDestroy after OnApplicationQuit, does nothing more.
            dllName = "";
            if (appDomain != null)
            {
                appDomain.Dispose();
                appDomain = null;
            }

            fs?.Close();
            fs = null;
            p?.Close();
            p = null;
        }

        private void OnApplicationQuit()
        {
            UnloadAssembly();
        }

        private void OnDestroy()
        {
            UnloadAssembly();
        }
    }
}
