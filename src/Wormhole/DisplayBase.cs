using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
	public class DisplayBase : MonoBehaviour
	{
		/// <summary>
		/// 开始显示之前，最先执行的事件
		/// </summary>
		[Header("显示的时候最先执行的事件")]
		public UnityEvent startingEvent = default;
		/// <summary>
		/// 结束显示之前，最后执行的事件
		/// </summary>
		[Header("显示完最后执行")]
		public UnityEvent endedEvent = default;
		/// <summary>
		/// 表示动作序列已被锁定
		/// </summary>
		protected bool lockIn = false;

		/// <summary>
		/// 在展示之前启动的事件
		/// </summary>
		internal virtual void OnStartShow()
		{
			// The field initializer leaves this null, not empty, so the null check avoids a throw
			// before Unity fills it.
			startingEvent?.Invoke();
		}

		/// <summary>
		/// 在展示之后启动的事件
		/// </summary>
		internal virtual void OnEndShow()
		{
			// Overrides should call base, or the inspector event stops firing.
			endedEvent?.Invoke();
		}

		/// <summary>
		/// 重置
		/// </summary>
		public virtual void Reset()
		{

		}
	}
}
