/*
 * Keeps a process-wide cache of ILRuntime domains keyed by assembly name, each domain built from
 * raw dll bytes. LoadAssembly is the single place a domain is created: it returns the cached
 * domain for a known name, otherwise loads the bytes, records the calling thread as Unity's main
 * thread and caches the result. LoadAssemblyAsyn reads the file from StreamingAssets in a
 * coroutine on the caller's MonoBehaviour and then hands the bytes to LoadAssembly. Both paths use
 * the file name without extension as the key, so they share cache entries. UnloadAssembly disposes
 * a domain and drops its entry.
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
    public class AssemblyLoader
    {
        /// <summary>
        /// Static, so every caller shares it. A name maps to at most one domain, and an entry stays
        /// until UnloadAssembly removes it.
        /// </summary>
        public static Dictionary<string, AppDomain> dicAssemblyByName { get; protected set; } = new Dictionary<string, AppDomain>();

        /// <summary>
        /// 加载热更dll程序集
        /// </summary>
        /// <param name="dllBytes">热更dll资源</param>
        /// <param name="dllName">程序集名字</param>
        public static AppDomain LoadAssembly(byte[] dllBytes, string dllName)
        {
            var curDllName = dllName;
            Debug.Log($"{curDllName}程序集即将加载");
            // A cached name wins over the passed bytes: calling again with the same name but a
            // different dll returns the old domain unchanged.
            if (dicAssemblyByName.ContainsKey(curDllName))
            {
                return dicAssemblyByName[curDllName];
            }

            AppDomain myAssembly = new AppDomain();

            MemoryStream fs = new MemoryStream(dllBytes);
            // Any exception from parsing the stream is swallowed. The half-built domain is
            // disposed and null is returned, so nothing is cached for that name and a later call
            // can try again.
            try
            {
                myAssembly.LoadAssembly(fs);
            }
            catch
            {
                Debug.LogError("加载热更DLL失败，请确保Dll资源不为空");
                myAssembly.Dispose();
                return null;
            }

            // The id comes from the current thread, so LoadAssembly should run on Unity's main
            // thread, as it does when reached from the coroutine below.
            myAssembly.UnityMainThreadID = Thread.CurrentThread.ManagedThreadId;
            if (myAssembly == null)
            {
                return null;
            }
            if (!dicAssemblyByName.ContainsKey(curDllName))
                dicAssemblyByName.Add(curDllName, myAssembly);
            Debug.Log($"{curDllName}程序集已经加载");
            return myAssembly;
        }

        /// <summary>
        /// 加载热更dll程序集
        /// </summary>
        /// <param name="_urlInStreamingAssetsPath">热更dll存放的路径是StreamingAssets文件夹下</param>
        public static void LoadAssemblyAsyn(MonoBehaviour mono, string _urlInStreamingAssetsPath, Action<AppDomain> loadedAction = null)
        {
            // The key is derived the same way as in LoadAssemblyFile: "Hotfix/Game.dll" gives
            // "Game". A domain already loaded under that name is found here and the callback runs
            // synchronously.
            var dllName = Path.GetFileNameWithoutExtension(_urlInStreamingAssetsPath);
            if (dicAssemblyByName.ContainsKey(dllName))
            {
                loadedAction?.Invoke(dicAssemblyByName[dllName]);
                return;
            }

            var url = Path.Combine(Application.streamingAssetsPath, _urlInStreamingAssetsPath);
            // The coroutine runs on the given MonoBehaviour, so disabling or destroying that
            // object stops the load and the callback never fires.
            mono.StartCoroutine(LoadAssemblyFile(url, loadedAction));
        }

        private static IEnumerator LoadAssemblyFile(string url, Action<AppDomain> loadedAction = null)
        {
            //使用UnityWebRequest
            UnityWebRequest www = UnityWebRequest.Get(url);
            yield return www.SendWebRequest();
            // A failed request only writes a log line; loadedAction is not called.
            if (www.isHttpError || www.isNetworkError)
            {
                Debug.Log("程序集文件下载失败");
            }
            else
            {
                byte[] dllBytes = www.downloadHandler.data;
                var dllName = Path.GetFileNameWithoutExtension(url);
                AppDomain myAssembly = LoadAssembly(dllBytes, dllName);
                // On success LoadAssembly has already cached the domain, and the ContainsKey guard
                // keeps Add from throwing on the duplicate key. loadedAction still receives null
                // when loading failed.
                if (myAssembly != null && !dicAssemblyByName.ContainsKey(dllName))
                {
                    dicAssemblyByName.Add(dllName, myAssembly);
                }
                loadedAction?.Invoke(myAssembly);
            }
        }

        /// <summary>
        /// 得到软件包
        /// </summary>
        public static AppDomain GetAssembly(string _alyName)
        {
            // Returns null for an unknown name rather than throwing.
            if (dicAssemblyByName.ContainsKey(_alyName))
            {
                return dicAssemblyByName[_alyName];
            }

            return null;
        }

        /// <summary>
        /// 卸载程序集
        /// </summary>
        public static void UnloadAssembly(string dllName)
        {
            Debug.Log($"{dllName}程序集即将被卸载");
            // An unknown name only produces the log lines. A known one is disposed before its
            // entry is removed.
            if (dicAssemblyByName.ContainsKey(dllName))
            {
                dicAssemblyByName[dllName].Dispose();
                dicAssemblyByName.Remove(dllName);
            }

            Debug.Log($"{dllName}程序集即将被卸载");
        }
    }
}
