using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
	public class WOutBase : MonoBehaviour
	{
		/// <summary>
		/// 开始输出的信号
		/// </summary>
		[Header("开始输出的时候最先执行的事件")]
		public UnityEvent startingEvent = default;

		/// <summary>
		/// 结束输出的信号
		/// </summary>
		[Header("输出完最后执行")]
		public UnityEvent endedEvent = default;

		/// <summary>
		/// Virtual so subclasses can extend Start and call base; Unity runs it once before the
		/// first Update.
		/// </summary>
		protected virtual void Start()
		{
		}

		/// <summary>
		/// 在输出之前启动的事件
		/// </summary>
		internal virtual void OnStartOut()
		{
			startingEvent?.Invoke();
		}

		/// <summary>
		/// 在输出之后启动的事件
		/// </summary>
		internal virtual void OnEndOut()
		{
			endedEvent?.Invoke();
		}
	}
}
