/*
 * Scene-wide holder of the IL2CPP build flag; Awake lets the newest instance win and caches in a
 * static field whether this is an IL2CPP Windows player.
 */
using UnityEngine;

namespace Wormhole
{
    public class WormholeGlobalSetting : MonoBehaviour
    {
        public static WormholeGlobalSetting instance;

        public static WormholeGlobalSetting Instance { get { return instance; } }
        public bool builtByIL2CPP;
        public static bool builtByIL2CPPInWindowsPlayer;

        private void Awake()
        {
            if (instance != null)
                instance = null;
            instance = this;
            builtByIL2CPPInWindowsPlayer = builtByIL2CPP && Application.platform == RuntimePlatform.WindowsPlayer;
        }
    }
}
