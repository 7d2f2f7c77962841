/*
 * Sets the active state of each configured GameObject from one boolean, optionally inverted. Every
 * call is wrapped in OnStartShow/OnEndShow, so the base class sees a full show cycle even when
 * nothing is configured.
 */
using UnityEngine;

namespace Wormhole
{
    /// <summary>
    /// 根据输入布尔值设置任意数量物体的激活状态（可取反）。
    ///
    /// 用法：
    /// 在 Inspector 中把 <see cref="targetGameObjects"/> 拖为任意数量的受控物体，
    /// 勾选 <see cref="inverse"/> 可切换为"true 失活 / false 激活"（与默认相反）。
    /// </summary>
    public class DispBoolToActive : DisplayBase
    {
        [Header("勾选后：true 失活、false 激活（与默认相反）")]
        public bool inverse = false;

        [Header("受控的目标物体列表")]
        public GameObject[] targetGameObjects;

        public void Show(bool value)
        {
            OnStartShow();

            if (targetGameObjects == null || targetGameObjects.Length == 0)
            {
                Debug.LogWarning(name + " 的 DispBoolToActive 未配置 targetGameObjects", this);
                OnEndShow();
                return;
            }

            // With inverse set, true deactivates and false activates; otherwise the value is used
            // as it is.
            bool isActive = inverse ? !value : value;
            for (int i = 0, n = targetGameObjects.Length; i < n; i++)
            {
                GameObject go = targetGameObjects[i];
                // Null slots are warned about and skipped, so one missing reference does not stop
                // the rest from updating.
                if (go == null)
                {
                    Debug.LogWarning(name + " 的 DispBoolToActive.targetGameObjects[" + i + "] 为空", this);
                    continue;
                }
                // Only objects whose own activeSelf differs are written; the parents' state is not
                // considered.
                if (go.activeSelf != isActive)
                    go.SetActive(isActive);
            }

            OnEndShow();
        }
    }
}
