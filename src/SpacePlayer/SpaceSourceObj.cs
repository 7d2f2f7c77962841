/*
 * Root component of a playing resource. On Start it hands the resource's AI auth components to
 * AIChatRequestManager and starts a countdown that invokes switchNextAction after duration
 * seconds. FadeOut and Replay stop or restart that single countdown. ExecutePreOrder,
 * ExecuteNextOrder and ExecuteOrder step through orderableBehaviors using curOrderNum as a shared
 * cursor.
 */
using System;
using System.Collections;
using UnityEngine;
using Wormhole;

namespace SpacePlayer
{
    /// <summary>
    /// 播放资源的根组件，挂在每个资源（预制体资源包或场景资源包）的根物体上。
    /// 记录媒体ID和播放时长，时长到了通知SpacePlayerManager切换下一个资源；
    /// 按序号执行可点播的行为（键盘PageUp/PageDown、远程指令）；把AI配置交给资源中的AI组件
    /// </summary>
    public class SpaceSourceObj : MonoBehaviour
    {
        [Header("媒体ID，远程点播时用它对应当前播放的资源")]
        public string mediaID;
        [Header("播放时长（秒），到时自动切换到下一个资源；≤0 则不自动切换")]
        public float duration;
        [Header("淡出时长（秒）")]
        public float fadeOutTime = 0.5f;
        [Header("可按序号点播的行为")]
        public SpaceSrcBehaviour[] orderableBehaviors;

        internal SpaceSrc sourse;
        internal Action switchNextAction;
        internal bool isSceneSrc;

        /// <summary>
        /// -1 means nothing has run yet, so ExecuteNextOrder starts at index 0 and ExecutePreOrder
        /// tries -2, which is ignored.
        /// </summary>
        int curOrderNum = -1;
        /// <summary>
        /// Handle of the one running countdown; it is cleared whenever the countdown finishes or is
        /// stopped, so restarts never stack two timers.
        /// </summary>
        Coroutine switchCoroutine;
        WormholeSrc wormholeSrc;

        /// <summary>
        /// 资源中的Wormhole根（没有则为空）
        /// </summary>
        public WormholeSrc WormholeSrc
        {
            get
            {
                // Searches inactive children too; if none is found the field stays null and the
                // search repeats on every access.
                if (wormholeSrc == null)
                {
                    wormholeSrc = GetComponentInChildren<WormholeSrc>(true);
                }
                return wormholeSrc;
            }
        }

        void Start()
        {
            // 把AI鉴权配置交给资源中的AI组件
            if (AIChatRequestManager.Instance != null)
            {
                AIChatRequestManager.Instance.SetAIConfigForSource(GetComponentsInChildren<ISetAIAuth>(true));
            }
            StartSwitchTimer();
        }

        void StartSwitchTimer()
        {
            // Stopping the old countdown first means Replay restarts the timing instead of adding
            // a second countdown.
            if (switchCoroutine != null)
            {
                StopCoroutine(switchCoroutine);
                switchCoroutine = null;
            }
            if (duration > 0)
            {
                switchCoroutine = StartCoroutine(SwitchNextAfterDuration());
            }
        }

        IEnumerator SwitchNextAfterDuration()
        {
            yield return new WaitForSeconds(duration);
            // Cleared before the callback, so a FadeOut or Replay triggered by the switch sees no
            // running countdown.
            switchCoroutine = null;
            switchNextAction?.Invoke();
        }

        /// <summary>
        /// 淡出（预制体资源淡出后销毁，场景资源由SpacePlayerManager卸载），返回淡出时长
        /// </summary>
        public float FadeOut()
        {
            if (switchCoroutine != null)
            {
                StopCoroutine(switchCoroutine);
                switchCoroutine = null;
            }
            // Scene resources are not destroyed here; the returned time lets the caller wait
            // before unloading.
            if (!isSceneSrc)
            {
                Destroy(gameObject, fadeOutTime);
            }
            return fadeOutTime;
        }

        /// <summary>
        /// 从头重新播放：点播序号复位，重新计时
        /// </summary>
        public void Replay()
        {
            curOrderNum = -1;
            StartSwitchTimer();
        }

        /// <summary>
        /// 执行上一个可点播的行为
        /// </summary>
        public void ExecutePreOrder()
        {
            ExecuteOrder(curOrderNum - 1, null);
        }

        /// <summary>
        /// 执行下一个可点播的行为
        /// </summary>
        public void ExecuteNextOrder()
        {
            ExecuteOrder(curOrderNum + 1, null);
        }

        /// <summary>
        /// 执行第n个可点播的行为，执行完调用doneAction；n超出范围（如远程空闲时的-2）则忽略
        /// </summary>
        public void ExecuteOrder(int n, Action doneAction)
        {
            // An invalid index leaves curOrderNum unchanged and never calls doneAction; e.g. with
            // 3 behaviours and the cursor at 2, ExecuteNextOrder asks for 3 and nothing happens.
            if (orderableBehaviors == null || n < 0 || n >= orderableBehaviors.Length || orderableBehaviors[n] == null)
            {
                return;
            }
            // The cursor moves before Execute, so next/previous calls made from doneAction step
            // from n.
            curOrderNum = n;
            orderableBehaviors[n].Execute(doneAction);
        }
    }
}
