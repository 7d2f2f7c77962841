using System;

namespace Wormhole
{
    /// <summary>
    /// AI 请求统计记录
    /// </summary>
    public class AIRequestRecord
    {
        /// <summary>
        /// AI 类型的 __WORMHOLE__ 名字
        /// </summary>
        public string AIType;

        /// <summary>
        /// 输入角色消耗的 token 数量
        /// </summary>
        public int PromptTokens;

        /// <summary>
        /// 输出角色消耗的 token 数量
        /// </summary>
        public int CompletionTokens;

        /// <summary>
        /// PromptTokens + CompletionTokens
        /// </summary>
        public int TotalTokens;

        /// <summary>
        /// 模型ID
        /// </summary>
        public string ModelId;

        /// <summary>
        /// AI请求ID，对于Dify是 "dify_api_key"，对于CosyVoice是 "requestId_xxx"
        /// </summary>
        public string RequestId;

        /// <summary>
        /// 记录的时间 (本地时间)
        /// </summary>
        public DateTime Timestamp;

        /// <summary>
        /// TotalTokens is computed once here, so later edits to PromptTokens or CompletionTokens do
        /// not update it. The int sum is unchecked and wraps negative if the two counts are very
        /// large.
        /// </summary>
        public AIRequestRecord(string aiType, int promptTokens, int completionTokens, string modelId, string requestId = "")
        {
            AIType = aiType;
            PromptTokens = promptTokens;
            CompletionTokens = completionTokens;
            TotalTokens = promptTokens + completionTokens;
            RequestId = requestId;
            ModelId = modelId;
            // Taken when the record is built, not when the request was sent, and in local rather
            // than UTC time.
            Timestamp = DateTime.Now;
        }
    }
}
