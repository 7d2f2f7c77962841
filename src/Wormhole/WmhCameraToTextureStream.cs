/*
 * Streams camera frames as Texture2D through three events. drivingEventByFirstDatum fires at the
 * start, drivingEventAllways fires on each OnUpdateDrivingEvent call, and drivingEventByLastDatum
 * fires at the end. Initialize and StartTransData find the port, open it, start the coroutine and
 * lock, the same way as the single-frame capture. Unlike that capture, the coroutine here does not
 * wait for the camera and does not end the transfer. The port stays open until EndTransData is
 * called from outside, which drives the last event, closes the port and calls Reset.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityVIP;
using System.Collections;
using System.Collections.Generic;

namespace Wormhole
{
    /// <summary>
    /// Wormhole组件插件之WmhCameraToTextureStream
    ///功能描述：Wormhole组件插件，用于把摄像头结果转换为Texture2D作为数据内容暂存，并用这个Texture2D图像作为参数，驱动关联的事件，注意摄像头视频流的刷新虫洞，每一次getFrame（）都会驱动数据流向前一次，也就是说，当下一帧读取虫洞的数据点getFrame（）被再次执行的时候，当前的读取出来的数据继续向前流动，进入识图虫洞结果数据点，触发识图，这个过程是持续发生的，当deviceCamera不为空时，这个持续的过程一直自我重复
    /// 
    /// 使用方法：在一个GameObject的物体最好是指定了端口方式的CameraDevice摄像机上挂载该组件后，识图驿站可以不挂载，只要添加一个关联关系就可以实现，另外这个次组件配置的键值对Pair数组，可以在02F方法中统一配置，或者分开，分别在方法里单独配置，单独添加一个键值对
    /// 
    ///==================================
    /// 开发技术：C#
    /// 开发平台：Unity 3D
    ///==================================
    /// 完成日期：2021-10-28
    ///==================================
    /// 更新履历:
    /// 2021-11-08
    /// 虫洞从具体的一个类拆分为基类和不同输入输出数据类型的引用，将继承关系从类变为接口
    /// 
    /// 2021-11-07
    /// 虫洞的基类抽象出接口，数据接收和驱动事件接口、数据纯数据处理加工接口，具体的虫洞继承接口
    /// 
    /// 2021-11-03
    /// 第一版流程骨架初步建立：以封装的数据接收事件和件操作接转方法为节点、以线段连接数据，数据驱动联系的事件，形成完整的数据转接过程和数据驱动计算
    /// 
    /// ==================================
    /// </summary>
    public class WmhCameraToTextureStream : WormHoleBase
    {
        /// <summary>
        /// 识图驿站
        /// </summary>
        
		protected WebCameraDataPort dataPort;
		/// <summary>
		/// 【参数为Texture2D】虫洞转换输出的第一个数据驱动的事件
        /// 这个是你输入口前一次视频给的数据
		///   </summary>
		[Header("【参数为Texture2D】虫洞转换输出的第一个数据驱动的事件")]
		public UnityEvent drivingEventByFirstDatum;
		/// <summary>
		/// 【参数为Texture2D】虫洞转换传输的数据自始至终都驱动的事件
        /// 这个是你输入现在的视频图片
        ///   </summary>
		[Header("【参数为Texture2D】虫洞转换传输的数据自始至终都驱动的事件")]
		public UnityEvent drivingEventAllways;
		/// <summary>
		/// 【参数为Texture2D】虫洞转换输出的最后一个数据驱动的事件
        ///   </summary>
		[Header("【参数为Texture2D】虫洞转换输出的最后一个数据驱动的事件")]
		public UnityEvent drivingEventByLastDatum;


		
		/// <summary>
		/// 初始化
		/// </summary>
		public override void Initialize()
        {
            base.Initialize();
			// Takes WebCameraDataPort.Instance first and adds a port to this GameObject only if
			// that is null. InitializePort runs on every call.
			if (dataPort == null)
			{
				dataPort = WebCameraDataPort.Instance;
			}
			if (dataPort == null)
			{
				dataPort = this.gameObject.AddComponent<WebCameraDataPort>();
			}

			dataPort.InitializePort(0, true, false);
		}

		/// <summary>
		/// 虫洞转换的开始函数
		/// </summary>
		public void StartTransData()
		{
			// A start while lockIn is set is ignored with a log message. The stream keeps running
			// from the earlier start.
			if (lockIn)
			{
				Debug.Log("数据虫洞入口处于锁定状态，执行完当前操作可以用Reset方法对其放开");
				return;
			}
			OnStartTransData();

			// Initialize runs here only if no port is set yet. The second check stops with an
			// error if one is still missing.
			if (dataPort == null)
			{
				Initialize();
			}
			if (dataPort == null)
			{
				Debug.LogError("摄像头数据站未初始化");
				return;
			}
			dataPort.OpenPort(true);

			// The coroutine's body up to its yield runs inside StartCoroutine, so the first-datum
			// event fires before LockIn.
			StartCoroutine(CaptureTextureFromCam());
			LockIn();
		}

		/// <summary>
		/// 抓取摄像头图像生成Texture2D
		/// </summary>
		/// <returns></returns>
		IEnumerator CaptureTextureFromCam()
		{
			// There is no wait for the camera, so the first event receives resultTex2D as it is at
			// this moment.
			haveResultData = true;  // 标记已有可用数据
			if (!drivenByFirstDatum && haveResultData
				&& drivingEventByFirstDatum != null)
			{
				// The out argument sets drivenByFirstDatum, which keeps this event from firing
				// again until it is cleared.
				DriveEventWithTexture2D(drivingEventByFirstDatum, dataPort.resultTex2D, out drivenByFirstDatum);
			}
			// The coroutine ends after one frame and does not call EndTransData. Only an outside
			// EndTransData call closes the stream.
			yield return null;
		}

		/// <summary>
		/// 虫洞传输视频流图像，当视频播放状态发生变化时，该方法被执行
		/// </summary>
		protected override void OnUpdateDrivingEvent()
		{
            // Skips the call while there is no port or no frame yet, so handlers never receive a
            // null texture from here.
            if(dataPort==null || dataPort.resultTex2D==null)
            {
				return;
			}
			// Each call pushes whatever frame resultTex2D currently holds and records the result
			// in transferring.
			DriveEventWithTexture2D(drivingEventAllways, dataPort.resultTex2D, out transferring);
		}
		/// <summary>
		/// 结束视频流图像的虫洞传输过程，这一般仅在类似视频虫洞这样的，存在一个头、一个尾以及头尾之间持续不断地进行数据传输和事件驱动的场景才能实现
		/// </summary>
		public override void EndTransData()
        {
            base.EndTransData();
			// The last-datum event fires only if data was marked available, the event has not
			// fired before and a texture exists.
			if (!drivenByLastDatum && haveResultData
				&& drivingEventByLastDatum != null)
			{
				if (dataPort!=null && dataPort.resultTex2D != null)
				{
					DriveEventWithTexture2D(drivingEventByLastDatum, dataPort.resultTex2D, out drivenByLastDatum);
				}
			}

			// The port closes after the last event, so handlers see the frame before the camera
			// stops.
			if (dataPort != null)
			{
				dataPort.ClosePort();
			}

			// Reset runs last, after the port is closed.
			Reset();//做过数据转换和归还控制权之后解除数据对象的锁定状态
		}
    }
}
