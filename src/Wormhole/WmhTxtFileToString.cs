/*
 * Reads a text source and passes its whole content, as one string, to a UnityEvent<string>. An
 * assigned TextAsset wins; otherwise a relative path is resolved to targetFileFullPath and fetched
 * with UnityWebRequest, which completes in a coroutine after StartTransData returns. Path
 * resolution happens in Initialize and again whenever PathInDir is set, and for MainSourcePath it
 * prefers the directory held by the nearest parent WormholeSrc. With startAtBeginning the load
 * starts from Initialize; otherwise a caller invokes StartTransData.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Events;
using System.IO;

namespace Wormhole
{
    /// <summary>
    /// 加载txt文件的文本输出到虫洞的出口
    /// </summary>
    public class WmhTxtFileToString : WormHoleBase
    {
        [Header("如果是静态的指定的txt文本，直接赋值此项则会初始化时完成显示,该值指定则屏蔽下两个参数")]
        public TextAsset txtAsset;

        [Header("（动态加载文件（txtAsset为空时有效)）的文本所在的路径类型")]
        public DirType directoryType = DirType.MainSourcePath;
        [Header("（动态加载文件（txtAsset为空时有效)）从directoryType指定的文件夹根路径下的文件夹到最终保存的文件夹名称连成的路径，如:WormholeOut/XXX/YYY.txt")]
        public string pathInDir = "";

        /// <summary>
        /// Resolved location fed to UnityWebRequest.Get; when it is empty and no TextAsset is set,
        /// StartTransData neither loads nor fires the event.
        /// </summary>
        internal string targetFileFullPath = "";

        [Header("【参数必须是string类型】txt文件的字符串驱动的事件")]
        public UnityEvent<string> drivingEventByString;

        public bool startAtBeginning=false;

        /// <summary>
        /// Setting the property, unlike assigning the field, re-resolves targetFileFullPath with
        /// the same rules as Initialize, using whatever directoryType is set at that moment.
        /// </summary>
        public string PathInDir   // 供本地文件的URL和HTTP的URL复用
        {
            get { return pathInDir; }
            set
            {
                pathInDir = value;

                if (directoryType == DirType.MainSourcePath)
                {
                    WormholeSrc src = GetComponentInParent<WormholeSrc>();
                    if (src != null)
                    {
                        string path = src.GetMainDirPath();
                        if (!string.IsNullOrEmpty(path))
                        {
                            // Path.Combine joins the WormholeSrc directory and the relative path,
                            // e.g. D:\proj and WormholeOut/a.txt give D:\proj\WormholeOut/a.txt; a
                            // rooted pathInDir replaces the directory entirely.
                            targetFileFullPath = Path.Combine(path, pathInDir);
                        }
                        else
                        {
                            // An empty directory from the WormholeSrc falls back to resolution by
                            // directory type alone.
                            targetFileFullPath = GeneralUtility.GetTargetFilePath(directoryType, pathInDir);
                        }
                    }
                    else
                    {
                        targetFileFullPath = GeneralUtility.GetTargetFilePath(directoryType, pathInDir);
                    }

                }
                else
                {
                    // 从主项目指定的文件夹路径+文件夹下的相对路径
                    targetFileFullPath = GeneralUtility.GetTargetFilePath(directoryType, pathInDir);
                }
                
            }
        }


        /// <summary>
        /// 虫洞初始化方法
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            // The TextAsset needs no path work, so only the autostart check runs for it.
            if(txtAsset != null)
            {
                // 静态的txt文本文件在这里驱动
                if(startAtBeginning)
                    StartTransData();
            }
            else
            {
                if (directoryType == DirType.MainSourcePath)
                {
                    WormholeSrc src = GetComponentInParent<WormholeSrc>();
                    if (src != null)
                    {
                        string path = src.GetMainDirPath();
                        if (!string.IsNullOrEmpty(path))
                        {
                            targetFileFullPath =  Path.Combine(path, pathInDir);
                        }
                        else
                        {
                            targetFileFullPath = GeneralUtility.GetTargetFilePath(directoryType, pathInDir);
                        }
                    }
                    else
                    {
                        targetFileFullPath = GeneralUtility.GetTargetFilePath(directoryType, pathInDir);
                    }
                }
                else
                {
                    // 从主项目指定的文件夹路径+文件夹下的相对路径
                    targetFileFullPath = GeneralUtility.GetTargetFilePath(directoryType, pathInDir);
                }

                if(startAtBeginning)
                    StartTransData();
            }  
        }


        public void StartTransData()
        {
            OnStartTransData();
            // Set before any text arrives, and regardless of whether the event fires or the file
            // load later fails.
            haveResultData = true;
            if (txtAsset != null)
            {
                if (drivingEventByString != null)
                    DriveEventWithString(drivingEventByString, txtAsset.text, out drivenByFirstDatum);
            }
            else if (!string.IsNullOrEmpty(targetFileFullPath))
            {
                // The text arrives asynchronously; StartTransData returns before the event fires.
                StartCoroutine(LoadSourceTxtToDrive());
            }
        }

        private IEnumerator LoadSourceTxtToDrive()
        {
            using (UnityWebRequest uwr = UnityWebRequest.Get(targetFileFullPath))
            {
                // 发送请求并等待结果返回
                yield return uwr.SendWebRequest();

                // On failure the event is not invoked and only a log line is written.
                if (uwr.result == UnityWebRequest.Result.Success)
                {
                    if (drivingEventByString != null)
                        DriveEventWithString(drivingEventByString, uwr.downloadHandler.text, out drivenByFirstDatum);
                }
                else
                {
                    Debug.Log("加载出错。" + uwr.error);
                }
            }
        }
    }
}
