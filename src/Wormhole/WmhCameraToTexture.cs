/*
 * Captures one camera frame as a Texture2D and passes it once to drivingEventByFirstDatum.
 * Initialize finds or creates a WebCameraDataPort, and StartTransData opens it and starts the
 * CaptureTextureFromCam coroutine. The coroutine waits for the camera to play, copies a frame,
 * drives the event and then calls EndTransData. EndTransData closes the port and calls Reset.
 * Between StartTransData and EndTransData, lockIn is checked so a second start is refused.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityVIP;
using System.Collections;
using System.Collections.Generic;

namespace Wormhole
{
    /// <summary>
    /// Wormhole组件插件之WmhCameraToTexture
    ///功能描述：Wormhole组件插件，用于把摄像头图像转换为Texture2D作为数据内容暂存，并用这个Texture2D图像作为参数，驱动关联的事件 
    ///==================================
    /// 开发技术：C#
    /// 开发平台：Unity 3D
    ///==================================
    /// 完成日期：2021-0-08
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
    /// 
    /// ==================================
    /// </summary>
    public class WmhCameraToTexture : WormHoleBase
    {
        /// <summary>
        /// 识图驿站
        /// </summary>
       
        protected WebCameraDataPort dataPort;
        /// <summary>
        /// 【参数为Texture2D】虫洞转换输出的第一个数据驱动的事件
        ///   </summary>
        [Header("【参数为Texture2D】虫洞转换输出的第一个数据驱动的事件")]
		public UnityEvent drivingEventByFirstDatum;

        // 等待摄像头真正可用的超时阈值（秒）
        private const float CameraStartTimeoutSec = 10f;


		/// <summary>
		/// Uses the shared WebCameraDataPort.Instance first. It adds a new port to this GameObject
		/// only when that is null.
		/// </summary>
		public override void Initialize()
        {
            base.Initialize();
            if (dataPort == null)
            {
                dataPort = WebCameraDataPort.Instance;
            }
            if (dataPort == null)
            {
                dataPort = this.gameObject.AddComponent<WebCameraDataPort>();
            }

            // This runs on every Initialize call, including when the port already existed.
            dataPort.InitializePort(0, true, false);
        }

		/// <summary>
		/// 虫洞转换的开始函数
		/// </summary>
		public void StartTransData()
        {
			// Refuses to start while lockIn is set, logging a hint instead of opening the camera
			// again.
			if (lockIn)
            {
                Debug.Log("数据虫洞入口处于锁定状态，执行完当前操作可以用Reset方法对其放开");
                return;
            }

            OnStartTransData();

            // Initialize runs lazily here if no port has been set yet. The check after it logs and
            // stops if there is still none.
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

			// StartCoroutine runs the coroutine up to its first yield before returning. The
			// coroutine always yields at least at the 0.5 s wait, so LockIn runs before that
			// capture reaches EndTransData.
			StartCoroutine(CaptureTextureFromCam());
			LockIn();
        }

        IEnumerator CaptureTextureFromCam()
        {
            // 1️⃣ 等待摄像头真正启动（带超时）
            float startTime = Time.time;
            // Checked once per frame. If the camera starts at t = 3.0 s and never plays, the
            // capture gives up once Time.time passes 13.0. In that case EndTransData runs and no
            // event fires.
            while (dataPort == null || dataPort.webCamTexture == null || !dataPort.webCamTexture.isPlaying)
            {
                if (Time.time - startTime > CameraStartTimeoutSec)
                {
                    Debug.LogError("摄像头启动超时，抓取中止");
                    EndTransData();
                    yield break;
                }
                yield return null;
            }

            // 2️⃣ 让摄像头再稳定几帧（很关键）
            yield return new WaitForSeconds(0.5f);
            // The event below receives dataPort.resultTex2D as it stands after this call.
            dataPort.UpdateWebCamTextureToTexture2D();

            haveResultData = true;  // 标记已有可用数据
            if (!drivenByFirstDatum && haveResultData
                && drivingEventByFirstDatum != null)
            {
                // The out argument writes drivenByFirstDatum. Once it comes back true, later
                // captures skip this event unless something clears it.
                DriveEventWithTexture2D(drivingEventByFirstDatum,dataPort.resultTex2D, out drivenByFirstDatum);
            }
            yield return null;
            // Ending one frame after driving the event closes the port and releases the lock for
            // the next StartTransData.
            EndTransData();
        }

        /// <summary>
        /// 结束数据转换过程，解除数据对象的锁定状态，启动虫洞链条后面的更新驱动事件
        /// </summary>
        public override void EndTransData()
        {
            base.EndTransData();

            // The null check covers EndTransData being called before any port was set.
            if (dataPort != null)
            {
                dataPort.ClosePort();
            }

            Reset();//做过数据转换和归还控制权之后解除数据对象的锁定状态
        }
    }
}
