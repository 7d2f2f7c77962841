/*
 * Holds inspector-set request parameters for six speech, chat and text-to-speech service types and
 * hands each group to the matching ISetAIAuth consumer as a block of text. Awake publishes the
 * component through the static Instance property. Callers then pass an array of consumers to
 * SetAIConfigForSource. That method first requires SpacePlayerManager.Instance and its space to
 * exist, and the space's machine code to contain no dot. It then asks each consumer for its type
 * name and, on a match, builds a brace-wrapped text from that group's fields and passes it to
 * SetAuthInfo; consumers whose type name matches no case receive nothing.
 */
using System;
using UnityEngine;
using Wormhole;

namespace SpacePlayer
{
    //AI问答请求的一些的设置，在Source中设置
    [Serializable]
    public class AIChatRequestManager : MonoBehaviour
    {
        /// <summary>
        /// Refers to whichever instance ran Awake last.
        /// </summary>
        public static AIChatRequestManager Instance { get; set; }

        void Awake()
        {
            // An earlier instance is only dropped from Instance, not destroyed, so with several
            // instances in a scene the last one to awake is the one reachable here while the
            // others stay alive.
            if (Instance != null)
            {
                Instance = null;
            }
            Instance = this;
        }

        /// <summary>
        /// Each header group below feeds exactly one case in SetAIConfigForSource; field values are
        /// copied into the text as they are, so an empty field yields an empty quoted value.
        /// </summary>
        [Header("音频转文字的请求参数,从阿里云获取,url、apikey、workspace、model为必填项")]
        [SerializeField] string urlForWmhMicrophoneToStringByAliCfg = "";
        [SerializeField] string apiKeyForWmhMicrophoneToStringByAliCfg = "";
        [SerializeField] string userAgentForWmhMicrophoneToStringByAliCfg = "";
        [SerializeField] string workspaceForWmhMicrophoneToStringByAliCfg = "";
        /// <summary>
        /// This group has no model field, so its text carries only url, apiKey, userAgent,
        /// workspace and dataInspection.
        /// </summary>
        [SerializeField] string dataInspectionForWmhMicrophoneToStringByAliCfg = "";

        [Header("大模型非流式问答请求参数,从阿里云获取,url、apikey、workspace、model为必填项")]
        [SerializeField] string urlForWmhQStringToAStringByAli = "";
        [SerializeField] string apiKeyForWmhQStringToAStringByAli = "";
        [SerializeField] string modelForWmhQStringToAStringByAli = "";

        [Header("大模型问答流式回答请求参数,从阿里云获取,url、apikey、model为必填项")]
        [SerializeField] string urlForWmhQStringToAStringStreamByAli = "";
        [SerializeField] string apiKeyForWmhQStringToAStringStreamByAli = "";
        [SerializeField] string modelForWmhQStringToAStringStreamByAli = "";

        [Header("大模型问答流式回答请求参数,从阿里云获取,url、apikey、model为必填项")]
        [SerializeField] string urlForWmhQStringToAStringStreamByAliAgent = "";
        [SerializeField] string apiKeyForWmhQStringToAStringStreamByAliAgent = "";
        [SerializeField] string modelForWmhQStringToAStringStreamByAliAgent = "";

        [Header("文本转语音请求参数,从阿里云获取,url、apikey、workspace、model为必填项")]
        [SerializeField] string urlForWmhStringToSoundByAli = "";
        [SerializeField] string apiKeyForWmhStringToSoundByAli = "";
        [SerializeField] string workspaceForWmhStringToSoundByAli = "";
        [SerializeField] string modelForWmhStringToSoundByAli = "";
        [SerializeField] string userAgentForWmhStringToSoundByAli = "";
        /// <summary>
        /// Unlike most fields this one defaults to a non-empty value, so the text-to-speech text
        /// carries it unless it is changed in the inspector.
        /// </summary>
        [SerializeField] string dataInspectionForWmhStringToSoundByAli = "enable";

        [Header("文本转流式语音请求参数,从阿里云获取,url、apikey、workspace、model为必填项")]
        [SerializeField] string urlForWmhStringToSoundStreamByAliSambert = "";
        [SerializeField] string apiKeyForWmhStringToSoundStreamByAliSambert = "";
        [SerializeField] string workspaceForWmhStringToSoundStreamByAliSambert = "";
        [SerializeField] string modelForWmhStringToSoundStreamByAliSambert = "";
        [SerializeField] string userAgentForWmhStringToSoundStreamByAliSambert = "";
        [SerializeField] string dataInspectionForWmhStringToSoundStreamByAliSambert = "enable";

        /// <summary>
        /// Nothing is sent when the array is null, when SpacePlayerManager.Instance is missing
        /// (silently), or when its space is missing or the machine code contains a dot (each with a
        /// warning). The check runs once before any consumer is touched, so either every matching
        /// consumer is filled or none is.
        /// </summary>
        public void SetAIConfigForSource(ISetAIAuth[] setAIAuths)
        {
            if(setAIAuths == null)
            {
                return;
            }

            if(SpacePlayerManager.Instance != null)
            {
                if(SpacePlayerManager.Instance.space != null)
                {
                    if(SpacePlayerManager.Instance.space.machineCode.Contains("."))
                    {
                        Debug.LogWarning("AI功能需要机器码授权方可正常使用");
                        return;
                    }
                }
                else
                {
                    Debug.LogWarning("AI功能需要机器码授权方可正常使用");
                    return;
                }
            }
            else
            {
                return;
            }

            // Consumers are handled independently; several consumers reporting the same type each
            // receive their own copy of the same text.
            for (int i = 0; i < setAIAuths.Length; i++)
            {
                switch(setAIAuths[i].GetAIWormholeType())
                {
                    case "WmhMicrophoneToStringByAli":
                        {
                            string authInfo = "{";
                            authInfo += "\nurl : \"" + urlForWmhMicrophoneToStringByAliCfg + "\"";
                            authInfo += "\napiKey: \"" + apiKeyForWmhMicrophoneToStringByAliCfg + "\"";
                            authInfo += "\nuserAgent: \"" + userAgentForWmhMicrophoneToStringByAliCfg + "\"";
                            authInfo += "\nworkspace: \"" + workspaceForWmhMicrophoneToStringByAliCfg + "\"";
                            authInfo += "\ndataInspection: \"" + dataInspectionForWmhMicrophoneToStringByAliCfg + "\"";
                            authInfo += "\n}";
                            setAIAuths[i].SetAuthInfo(authInfo);
                        }
                        break;
                    case "WmhQStringToAStringByAli":
                        {
                            // For url u, apiKey k and model m this builds the lines {, url : "u",
                            // apiKey: "k", model: "m" and } joined by newlines; no commas separate
                            // the entries, and only the url key has a space before its colon.
                            string authInfo = "{";
                            authInfo += "\nurl : \"" + urlForWmhQStringToAStringByAli + "\"";
                            authInfo += "\napiKey: \"" + apiKeyForWmhQStringToAStringByAli + "\"";
                            authInfo += "\nmodel: \"" + modelForWmhQStringToAStringByAli + "\"";
                            authInfo += "\n}";
                            setAIAuths[i].SetAuthInfo(authInfo);
                        }
                        break;
                    case "WmhQStringToAStringStreamByAli":
                        {
                            string authInfo = "{";
                            authInfo += "\nurl : \"" + urlForWmhQStringToAStringStreamByAli + "\"";
                            authInfo += "\napiKey: \"" + apiKeyForWmhQStringToAStringStreamByAli + "\"";
                            authInfo += "\nmodel: \"" + modelForWmhQStringToAStringStreamByAli + "\"";
                            authInfo += "\n}";
                            setAIAuths[i].SetAuthInfo(authInfo);
                        }
                        break;

                    // Same three-key layout as the stream case above, but filled from the Agent
                    // field group.
                    case "WmhQStringToAStringStreamByAliAgent":
                        {
                            string authInfo = "{";
                            authInfo += "\nurl : \"" + urlForWmhQStringToAStringStreamByAliAgent + "\"";
                            authInfo += "\napiKey: \"" + apiKeyForWmhQStringToAStringStreamByAliAgent + "\"";
                            authInfo += "\nmodel: \"" + modelForWmhQStringToAStringStreamByAliAgent + "\"";
                            authInfo += "\n}";
                            setAIAuths[i].SetAuthInfo(authInfo);
                        }
                        break;
                    case "WmhStringToSoundByAli":
                        {
                            // Six keys, written in the order url, apiKey, workspace, model,
                            // userAgent, dataInspection.
                            string authInfo = "{";
                            authInfo += "\nurl : \"" + urlForWmhStringToSoundByAli + "\"";
                            authInfo += "\napiKey: \"" + apiKeyForWmhStringToSoundByAli + "\"";
                            authInfo += "\nworkspace: \"" + workspaceForWmhStringToSoundByAli + "\"";
                            authInfo += "\nmodel: \"" + modelForWmhStringToSoundByAli + "\"";
                            authInfo += "\nuserAgent: \"" + userAgentForWmhStringToSoundByAli + "\"";
                            authInfo += "\ndataInspection: \"" + dataInspectionForWmhStringToSoundByAli + "\"";
                            authInfo += "\n}";
                            setAIAuths[i].SetAuthInfo(authInfo);
                        }
                        break;
                    case "WmhStringToSoundStreamByAliSambert":
                        {
                            string authInfo = "{";
                            authInfo += "\nurl : \"" + urlForWmhStringToSoundStreamByAliSambert + "\"";
                            authInfo += "\napiKey: \"" + apiKeyForWmhStringToSoundStreamByAliSambert + "\"";
                            authInfo += "\nworkspace: \"" + workspaceForWmhStringToSoundStreamByAliSambert + "\"";
                            authInfo += "\nmodel: \"" + modelForWmhStringToSoundStreamByAliSambert + "\"";
                            authInfo += "\nuserAgent: \"" + userAgentForWmhStringToSoundStreamByAliSambert + "\"";
                            authInfo += "\ndataInspection: \"" + dataInspectionForWmhStringToSoundStreamByAliSambert + "\"";
                            authInfo += "\n}";
                            setAIAuths[i].SetAuthInfo(authInfo);
                        }
                        break;
                }
            }
        }
    }
}
