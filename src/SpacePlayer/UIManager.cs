/*
 * Sets up the main windows at start based on whether a licensed space exists: with one, the list
 * window opens with its space objects list and, when custom data exists, its source list; without
 * one, the list window is closed and the parameter window opens on sub-window 1. Update then polls
 * until both organisation and player names are present and writes them into the title text once.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using UnityEngine.SceneManagement;
using GeneralBehaviour;
using SimpleFileBrowser;

namespace SpacePlayer
{
    public class UIManager : MonoBehaviour
    {

        public Text platformText;

        public ListWin listWin;
        public ParaWin paraWin;

        public Button quitBtn;
        
        /// <summary>
        /// Latches after the title is written so Update stops rebuilding the string each frame.
        /// </summary>
        bool setPlatformText;


        void Start()
        {
            // 授权后用授权参数开启相关的窗口
            if(SpacePlayerManager.Instance.space != null)
            {
                listWin.OpenWindow(false);
                listWin.ShowSubWin(0);
                listWin.InitializeSpaceObjsListUI();
                if (SpacePlayerManager.Instance.customExist)
                {
                    listWin.InitializeSrcsListUI();
                }
                
            }
            else
            {
                listWin.CloseWindow(true);
                paraWin.OpenWindow(false);
                paraWin.ShowSubWin(1);
            }

            // The quit button is optional; when present it asks for confirmation before quitting.
            if (quitBtn != null)
            {
                quitBtn.onClick.AddListener(() => {
                    MsgWinManager.Instance?.ShowMsg("确定退出？", "确定", ()=> { Application.Quit(); });
                });
            }
        }

        void Update()
        {
            // 获取授权后管理界面改名
            if (!setPlatformText && SpacePlayerManager.Instance.space != null)
            {
                // Both names must be non-empty; until then the check repeats every frame.
                if(!string.IsNullOrEmpty(SpacePlayerManager.Instance.space.orgName)&& !string.IsNullOrEmpty(SpacePlayerManager.Instance.space.playerName))
                {
                    platformText.text = SpacePlayerManager.Instance.space.orgName+"-"+ SpacePlayerManager.Instance.space.playerName;
                    setPlatformText = true;
                }

            }
        }

    }
}
