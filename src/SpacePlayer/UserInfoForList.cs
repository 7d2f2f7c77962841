/*
 * Record filled by JsonUtility from each user node of the active-user response, matching keys by
 * field name.
 */
using System;

namespace SpacePlayer
{
    public class UserInfoForList
    {
        public string userOpenID;
        public string avatarUrl;
        public string nickName;
        public int clickCount;
        public DateTime lastStartTime;
        public DateTime lastTime;
        public DateTime startTime;
    }
}
