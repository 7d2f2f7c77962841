/*
 * Shows and hides a panel through its CanvasGroup: OpenWindow and CloseWindow record isOpen and
 * pass the target alpha to SetVisible, which fades it with DOTween or sets it at once, while
 * ShowSubWin activates one child panel by index. Awake caches the CanvasGroup, so it must run
 * before any open or close; subclasses that override Awake call base.Awake.
 */
using DG.Tweening;
using UnityEngine;

namespace GeneralBehaviour
{
    /// <summary>
    /// 常驻界面窗口：通过 CanvasGroup 的透明度、可交互与射线阻挡来打开和关闭，可在子窗口之间切换
    /// </summary>
    [RequireComponent(typeof(CanvasGroup))]
    public class StaticWindow : MonoBehaviour
    {
        [Header("窗口的子窗口（ShowSubWin 按序号显示其一）")]
        public GameObject[] subWins;
        /// <summary>
        /// 窗口是否打开
        /// </summary>
        protected bool isOpen;
        protected CanvasGroup myCanvasGroup;
        const float fadeTime = 0.3f;

        protected virtual void Awake()
        {
            myCanvasGroup = GetComponent<CanvasGroup>();
        }

        /// <summary>
        /// 打开窗口，immediate 为 false 时淡入
        /// </summary>
        public virtual void OpenWindow(bool immediate = false)
        {
            isOpen = true;
            SetVisible(1, immediate);
        }

        /// <summary>
        /// 关闭窗口，immediate 为 false 时淡出
        /// </summary>
        public virtual void CloseWindow(bool immediate = false)
        {
            isOpen = false;
            SetVisible(0, immediate);
        }

        void SetVisible(float alpha, bool immediate)
        {
            // Kills any fade still running, so a close right after an open does not finish at the
            // old alpha. Input is switched at once even when fading, so a closing window stops
            // taking clicks at once.
            myCanvasGroup.DOKill();
            myCanvasGroup.interactable = alpha > 0;
            myCanvasGroup.blocksRaycasts = alpha > 0;
            if (immediate)
            {
                myCanvasGroup.alpha = alpha;
            }
            else
            {
                myCanvasGroup.DOFade(alpha, fadeTime);
            }
        }

        /// <summary>
        /// 显示第 index 个子窗口，隐藏其余子窗口
        /// </summary>
        public void ShowSubWin(int index)
        {
            // An index outside the array, such as -1, hides every sub-window; null entries are
            // skipped.
            for (int i = 0; i < subWins.Length; i++)
            {
                if (subWins[i] != null)
                {
                    subWins[i].SetActive(i == index);
                }
            }
        }
    }
}
