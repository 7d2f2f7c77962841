using UnityEngine;

namespace Wormhole
{
	/// <summary>
	/// IsOpen starts false; only subclasses can set it, and each must define ClosePort.
	/// </summary>
	public abstract class DataPortBase : MonoBehaviour
	{
		/// <summary>
		/// 数据站是否已经启用
		/// </summary>
		public virtual bool IsOpen { get; protected set; } = default;

		/// <summary>
		/// 关闭数据站
		/// </summary>
		public abstract void ClosePort();

	}
}
