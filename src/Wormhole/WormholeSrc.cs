/*
 * Holds the main source path for a hierarchy of wormhole components and acts as their hub for AI
 * authentication and token accounting. Children look it up with GetComponentInParent to use
 * GetMainDirPath as a base directory. Configuration is pushed down to ISetAIAuth children by type,
 * and token usage is summed per type and forwarded to an optional callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Wormhole
{
    public class WormholeSrc : MonoBehaviour
    {
        internal string mainSrcPath = "";
        /// <summary>
        /// Derived from mainSrcPath in SetMainSrcPath, e.g. D:\proj\main.xml gives D:\proj; empty
        /// until that call.
        /// </summary>
        internal string mainSrcDir = "";

        // 用于 AI 鉴权的容器
        private List<AIVerifiedInfo> aiVerifiedInfos = new List<AIVerifiedInfo>();

        public Action<AIRequestRecord> onAIRequestRecordToSrcCallback = null;

        /// <summary>
        /// AI对接失败错误提示回调
        /// 参数含义：string message: 失败的原因描述 (来自 API Code, Error Field 或 HTTP Status)
        /// </summary>
        public Action<string> onAIRequestFailedCallback = null;
        public string GetMainSrcPath()
        {
            return mainSrcPath;
        }

        public string GetMainDirPath()
        {
            return mainSrcDir;
        }

        public void SetMainSrcPath(string str)
        {
            mainSrcPath = str;
            mainSrcDir = Path.GetDirectoryName(mainSrcPath);
        }

        public void SetWormholeAPIConfig(string type, string configJson)
        {
            // GetComponentsInChildren includes this object's own components and, by default, skips
            // inactive ones, which then receive no configuration.
            ISetAIAuth[] auths = transform.GetComponentsInChildren<ISetAIAuth>();
            if (auths != null && auths.Length > 0)
            {
                for (int i = 0; i < auths.Length; i++)
                {
                    if (auths[i].GetAIWormholeType() == type)
                    {
                        auths[i].SetAuthInfo(configJson);
                    }
                }
            }
        }
        public bool IsVerified(string aiWormholeType)
        {
            foreach (var info in aiVerifiedInfos)
            {
                if (info.aiWormholeType == aiWormholeType)
                    return true;
            }
            return false;
        }

        public bool IsRemainTokenEnough(string aiWormholeType)
        {
            foreach (var info in aiVerifiedInfos)
            {
                if (info.aiWormholeType == aiWormholeType)
                    return info.aiTokenAllocatedCount - info.aiTokenUsedCount > 0;
            }
            return false;
        }

        public void RecordAIRequestStat(string aiWormholeType, int promptTokens, int completionTokens, string modelId, string requestId = "")
        {
            // 1. 内部累加统计 (Src 字段)
            if (aiVerifiedInfos != null && aiVerifiedInfos.Count > 0)
            {
                foreach (var info in aiVerifiedInfos)
                {
                    if (info.aiWormholeType == aiWormholeType)
                    {
                        // Both token counts are added to the first matching entry; with no entry
                        // for the type nothing is counted, but the callback below still fires.
                        info.aiTokenUsedCount += (promptTokens + completionTokens);
                        break;
                    }
                }
            }

            // 2. 外部记录回调触发
            if (onAIRequestRecordToSrcCallback != null)
            {
                AIRequestRecord record = new AIRequestRecord(aiWormholeType, promptTokens, completionTokens, modelId, requestId);
                onAIRequestRecordToSrcCallback.Invoke(record);
            }
        }

        public void InvokeAIRequestFailedCallback(string errorMessage)
        {
            // Empty messages are dropped, so listeners receive only a non-empty reason.
            if (onAIRequestFailedCallback != null && !string.IsNullOrEmpty(errorMessage))
            {
                onAIRequestFailedCallback.Invoke(errorMessage);
            }
        }
    }
}
