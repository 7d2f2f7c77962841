/*
 * Abstract base for a transfer pipeline component. Start calls Initialize, which calls
 * OnLoadConfig. OnStartTransData resets the run flags and raises startingEvent. Update then calls
 * OnUpdateDrivingEvent every frame while haveDataIn, transferring and haveResultData are all true,
 * and EndTransData stops that. The static helpers send a typed argument to each persistent
 * listener of a UnityEvent by SendMessage or reflection and report the outcome through an out
 * flag.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
	public abstract class WormHoleBase : MonoBehaviour, ITransData
	{
		/// <summary>
		/// 表示动作已被锁定
		/// </summary>
		protected bool lockIn = false;
		/// <summary>
		/// 是否有数据输入
		/// </summary>
		protected bool haveDataIn = false;
		/// <summary>
		/// 是否已经获得最终的数据
		/// </summary>
		protected bool haveResultData = false;
		/// <summary>
		/// 是否已经由变换后的第一个数据驱动了程序的运行
		/// </summary>
		protected bool drivenByFirstDatum = false;
		/// <summary>
		/// 数据的传输程序是否正在运行
		/// </summary>
		protected bool transferring = false;
		/// <summary>
		/// 是否已经由变换后的最后一个数据驱动了程序的运行
		/// </summary>
		protected bool drivenByLastDatum = false;

		/// <summary>
		/// 启动信号
		/// </summary>
		[Header("启动虫洞的函数StartTransData触发事件")]
		public UnityEvent startingEvent = default;

		/// <summary>
		/// 传输结束
		/// </summary>
		[Header("虫洞传输数据结束函数EndTransData的触发事件")]
		public UnityEvent endingEvent = default;

		protected virtual void Start()
		{
			// Subclasses hook setup by overriding Initialize or OnLoadConfig instead of Start.
			Initialize();
		}

		public virtual void Initialize()
		{
			OnLoadConfig();
		}

		/// <summary>
		/// 读取配置文件
		/// </summary>
		protected virtual void OnLoadConfig()
		{

		}

		/// <summary>
		/// 启动虫洞进行传输
		/// </summary>
		protected virtual void OnStartTransData()
		{
			haveDataIn = true;
			transferring = true;
			// With haveResultData false, Update does not drive events until a subclass sets it.
			haveResultData = false;
			drivenByFirstDatum = false;
			drivenByLastDatum = false;

			startingEvent?.Invoke();
		}

		protected virtual void Update()
		{
			// All three flags must be set; EndTransData or Reset clearing transferring stops the
			// per-frame driving.
			if (haveDataIn && transferring && haveResultData)
			{
				OnUpdateDrivingEvent();
			}
		}

		/// <summary>
		/// 驱动事件
		/// </summary>
		protected virtual void OnUpdateDrivingEvent()
		{
		}

		/// <summary>
		/// 程序传输结束
		/// </summary>
		public virtual void EndTransData()
		{
			// Only transferring is cleared, so the result flags stay as they were until Reset.
			transferring = false;
			endingEvent?.Invoke();
		}

		/// <summary>
		/// 重置虫洞
		/// </summary>
		public virtual void Reset()
		{
			// Unlike EndTransData, this also clears lockIn and raises no event.
			haveDataIn = false;
			transferring = false;
			drivenByFirstDatum = false;
			drivenByLastDatum = false;
			haveResultData = false;
			lockIn = false;
		}

		/// <summary>
		/// 锁定状态
		/// </summary>
		public void LockIn()
		{
			// Only sets the flag, which stays set until Reset.
			lockIn = true;
		}

		/// <summary>
		/// 驱动事件
		/// </summary>
		/// <param name="_unityEvent">要驱动的事件</param>
		/// <param name="_haveDriven">是否已驱动</param>
		protected static void DriveEvent(UnityEvent _unityEvent, out bool _haveDriven)
		{
			_unityEvent?.Invoke();
			// Reports true even when the event is null.
			_haveDriven = true;
		}

		/// <summary>
		/// 带bool参数的驱动事件
		/// </summary>
		/// <param name="_ue">要驱动的事件</param>
		/// <param name="_param">bool类型参数</param>
		/// <param name="_haveDriven">是否已驱动</param>
		protected static void DriveEventWithBool(UnityEvent _ue, bool _param, out bool _haveDriven)
		{
			// Only inspector-assigned (persistent) listeners are visited; each target is treated
			// as a Component, and inactive GameObjects are skipped. SendMessage reaches every
			// component on that GameObject with a method of that name, and _haveDriven is true
			// regardless of the result.
			for (int i = 0; i < _ue.GetPersistentEventCount(); i++)
			{
				GameObject go = (_ue.GetPersistentTarget(i) as Component).gameObject;
				if (go.activeInHierarchy)
				{
					go.SendMessage(_ue.GetPersistentMethodName(i), _param);
				}
			}
			_haveDriven = true;
		}

		/// <summary>
		/// 带 string 参数的驱动事件
		/// </summary>
		protected static void DriveEventWithString(UnityEventBase _ue, string _param, out bool _haveDriven)
		{
			// Unlike the other helpers, this one reports true only if at least one listener call
			// succeeded; a null event returns false.
			_haveDriven = false;
			if (_ue == null) return;

			for (int i = 0; i < _ue.GetPersistentEventCount(); i++)
			{
				Object target = _ue.GetPersistentTarget(i);
				string methodName = _ue.GetPersistentMethodName(i);
				// Listener slots with no target or method are skipped.
				if (target == null || string.IsNullOrEmpty(methodName)) continue;

				Component comp = target as Component;
				if (comp == null)
				{
					Debug.LogWarning($"DriveEventWithString: 目标不是 Component，无法调用 {methodName}");
					continue;
				}

				GameObject go = comp.gameObject;
				if (!go.activeInHierarchy)
				{
					Debug.Log($"{go.name} activeInHierarchy == false，跳过 {methodName}");
					continue;
				}

				if (TryInvokeStringMethod(comp, methodName, _param))
				{
					_haveDriven = true;
				}
			}
		}

		private static bool TryInvokeStringMethod(Component target, string methodName, string param)
		{
			// 优先：反射确定目标方法后再调用
			if (TryInvokeStringMethodByReflection(target, methodName, param))
			{
				return true;
			}

			// 备选：SendMessage（与现有 DriveEventWithBool / DriveEventWithFloat 保持一致）
			try
			{
				// The fallback reaches any component on the GameObject with that method name, and
				// counts as success unless it throws.
				target.gameObject.SendMessage(
					methodName,
					param,
					SendMessageOptions.RequireReceiver
				);
				return true;
			}
			catch (System.Exception ex)
			{
				Debug.LogWarning($"DriveEventWithString: SendMessage 调用失败 {methodName} @ {target.name}: {ex.Message}");
				return false;
			}
		}

		private static bool TryInvokeStringMethodByReflection(Component target, string methodName, string param)
		{
			var type = target.GetType();
			// GetMethod does not return private methods declared in base classes, so the loop
			// walks up BaseType to find them. Only a void method with exactly one string parameter
			// matches.
			while (type != null)
			{
				var method = type.GetMethod(
					methodName,
					System.Reflection.BindingFlags.Public |
					System.Reflection.BindingFlags.Instance |
					System.Reflection.BindingFlags.NonPublic,
					null,
					new System.Type[] { typeof(string) },
					null
				);
				if (method != null && method.ReturnType == typeof(void))
				{
					method.Invoke(target, new object[] { param });
					return true;
				}
				type = type.BaseType;
			}

			return false;
		}
		/// <summary>
		/// 带 float 参数的驱动事件
		/// </summary>
		/// <param name="_ue">要驱动的事件</param>
		/// <param name="_param">float类型参数</param>
		/// <param name="_haveDriven">是否已驱动</param>
		protected static void DriveEventWithFloat(UnityEventBase _ue, float _param, out bool _haveDriven)
		{
			// Same dispatch as the bool version, but accepts any UnityEventBase.
			for (int i = 0; i < _ue.GetPersistentEventCount(); i++)
			{
				GameObject go = (_ue.GetPersistentTarget(i) as Component).gameObject;
				if (go.activeInHierarchy)
				{
					go.SendMessage(_ue.GetPersistentMethodName(i), _param);
				}
			}
			_haveDriven = true;
		}

		/// <summary>
		/// 带 int 参数的驱动事件
		/// </summary>
		/// <param name="_ue">要驱动的事件</param>
		/// <param name="_param">int类型参数</param>
		/// <param name="_haveDriven">是否已驱动</param>
		protected static void DriveEventWithInt(UnityEventBase _ue, int _param, out bool _haveDriven)
		{
			// Same per-listener SendMessage dispatch, with an int argument.
			for (int i = 0; i < _ue.GetPersistentEventCount(); i++)
			{
				GameObject go = (_ue.GetPersistentTarget(i) as Component).gameObject;
				if (go.activeInHierarchy)
				{
					go.gameObject.SendMessage(_ue.GetPersistentMethodName(i), _param);
				}
			}
			_haveDriven = true;
		}

		/// <summary>
		/// 带 AudioClip 参数的驱动事件
		/// </summary>
		/// <param name="_ue">要驱动的事件</param>
		/// <param name="_param">AudioClip类型参数</param>
		/// <param name="_haveDriven">是否已驱动</param>
		protected static void DriveEventWithAudioClip(UnityEvent _ue, AudioClip _param, out bool _haveDriven)
		{
			// Same dispatch, passing the AudioClip reference.
			for (int i = 0; i < _ue.GetPersistentEventCount(); i++)
			{
				GameObject go = (_ue.GetPersistentTarget(i) as Component).gameObject;
				if (go.activeInHierarchy)
				{
					go.SendMessage(_ue.GetPersistentMethodName(i), _param);
				}
			}
			_haveDriven = true;
		}

		/// <summary>
		/// 带 Texture2D 参数的驱动事件
		/// </summary>
		/// <param name="_ue">要驱动的事件</param>
		/// <param name="_param">Texture2D类型参数</param>
		/// <param name="_haveDriven">是否已驱动</param>
		protected static void DriveEventWithTexture2D(UnityEvent _ue, Texture2D _param, out bool _haveDriven)
		{
			// Same dispatch, passing the Texture2D reference.
			for (int i = 0; i < _ue.GetPersistentEventCount(); i++)
			{
				GameObject go = (_ue.GetPersistentTarget(i) as Component).gameObject;
				if (go.activeInHierarchy)
				{
					go.SendMessage(_ue.GetPersistentMethodName(i), _param);
				}
			}
			_haveDriven = true;
		}
	}
}
