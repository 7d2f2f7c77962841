/*
 * Serializable per-type AI record: agent, model, and allocated versus used tokens, which
 * WormholeSrc checks and increments.
 */
using System;

namespace Wormhole
{
    /// <summary>
    /// 向Src发送的AI认证和统计的信息结构
    /// </summary>
    [System.Serializable]
    public class AIVerifiedInfo
    {
        public string aiWormholeType;
        public string agentId;
        public string model;
        public int aiTokenAllocatedCount;
        public int aiTokenUsedCount;
    }
}
