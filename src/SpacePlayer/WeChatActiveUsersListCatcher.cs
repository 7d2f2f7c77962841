/*
 * Requests the active-user list, turns each entry of the result's data array into a
 * UserInfoForList and passes the list to usersListUIAction. It replaces the base body builder with
 * a fixed three-key body unless useDefaultForImageSpace is off. The base class still drives its
 * drivers first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpacePlayer
{
    /// <summary>
    /// 抓取活跃用户列表
    /// </summary>
    [Serializable]
    public class WeChatActiveUsersListCatcher : WeChatDataCatcher
    {
        [HideInInspector]
        public Action<List<UserInfoForList>> usersListUIAction;

        List<UserInfoForList> usersList = new List<UserInfoForList>();

        [Header("默认采用这组数据type:getOrgData；orgID:[machineCode]；orderID:UpdateUser")]
        public bool useDefaultForImageSpace = true;

        /// <summary>
        /// With machine code M, the default body is
        /// {"type":"getSPAction","orgID":"M","orderID":"UpdateUser"}; otherwise the non-empty
        /// weChatRequestParams pairs are used.
        /// </summary>
        protected override string GetRequestParamsString()
        {
            string resultString = "{";
            if (useDefaultForImageSpace)
            {
                resultString += "\"type\":\"getSPAction\",";
                resultString += "\"orgID\":\"" + SpacePlayerManager.Instance.space.machineCode + "\",";
                resultString += "\"orderID\":\"UpdateUser\",";
            }
            else
            {
                for (int i = 0; i < weChatRequestParams.Length; i++)
                {
                    if (!string.IsNullOrEmpty(weChatRequestParams[i].key) && !string.IsNullOrEmpty(weChatRequestParams[i].value))
                    {
                        resultString += "\"" + weChatRequestParams[i].key + "\":" + "\"" + weChatRequestParams[i].value + "\",";
                    }
                }
            }
            if (resultString.EndsWith(","))
            {
                resultString = resultString.Remove(resultString.Length - 1);
            }
            resultString += "}";
            Debug.Log("获取活跃用户的的jsonBody：" + resultString);
            return resultString;
        }

        public override void ParseDatumForDriver(SimpleJSON.JSONNode resultNode)
        {
            base.ParseDatumForDriver(resultNode);
            // The same list instance is cleared and refilled on every response, so a receiver that
            // keeps it sees its contents replaced by the next response.
            usersList.Clear();
            foreach (SimpleJSON.JSONNode userNode in resultNode["data"].AsArray)
            {
                UserInfoForList userInfo = JsonUtility.FromJson<UserInfoForList>(userNode.ToString());
                usersList.Add(userInfo);
            }
            usersListUIAction?.Invoke(usersList);
        }
    }
}
