/*
 * Reads Unity's Input Manager axes and forwards each value as a float to its own UnityEvent.
 * StartTransData only marks the transfer as having results, and Initialize calls it when
 * startAtBeginning is set. OnUpdateDrivingEvent then samples every axis whose event is assigned
 * and drives that event. EndTransData ends the base transfer and calls Reset.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    /// <summary>输入轴虫洞</summary>
    /// <remarks><para>根据InputManager设置的输入对应，将输入源映射到对应的事件上</para></remarks>
    public class WmhInputAxisToFloat : WormHoleBase
    {

        /// <summary>
        /// When true, Initialize starts the transfer itself instead of waiting for an outside call
        /// to StartTransData.
        /// </summary>
        [Header("是否在开始的时候就直接启动")]
        public bool startAtBeginning;

        #region 驱动事件
        [Header("【参数必须为float】InputManager中的轴驱动事件-Horizontal")]
        public UnityEvent drivingEventByHorizontal;
        [Header("【参数必须为float】InputManager中的轴驱动事件-Vertical")]
        public UnityEvent drivingEventByVertical;
        [Header("【参数必须为float】InputManager中的轴驱动事件-Fire1")]
        public UnityEvent drivingEventByFire1;
        [Header("【参数必须为float】InputManager中的轴驱动事件-Fire2")]
        public UnityEvent drivingEventByFire2;
        [Header("【参数必须为float】InputManager中的轴驱动事件-Fire3")]
        public UnityEvent drivingEventByFire3;
        [Header("【参数必须为float】InputManager中的轴驱动事件-Jump")]
        public UnityEvent drivingEventByJump;
        [Header("【参数必须为float】InputManager中的轴驱动事件-Submit")]
        public UnityEvent drivingEventBySubmit;
        [Header("【参数必须为float】InputManager中的轴驱动事件-MouseX")]
        public UnityEvent drivingEventByMouseX;
        [Header("【参数必须为float】InputManager中的轴驱动事件-MouseY")]
        public UnityEvent drivingEventByMouseY;
        [Header("【参数必须为float】InputManager中的轴驱动事件-Mouse ScrollWheel")]
        public UnityEvent drivingEventByMouseScrollWheel;
        #endregion

        public override void Initialize()
        {
            // Base setup runs before the optional automatic start.
            base.Initialize();
            if (startAtBeginning)
            {
                StartTransData();
            }
        }
        /// <summary>开始输出"输入轴转浮点型"的传输</summary>
        public void StartTransData()
        {
            OnStartTransData();
            // Axis values are not read here; they are sampled each time OnUpdateDrivingEvent runs.
            haveResultData = true;
        }

        protected override void OnUpdateDrivingEvent()
        {
            #region 输入轴的驱动事件
            // Each axis has its own try block because Input.GetAxis throws when the axis name is
            // not defined in the Input Manager. A missing axis then only logs a message, and the
            // remaining axes are still driven.
            base.OnUpdateDrivingEvent();
            try
            {
                if (drivingEventByHorizontal != null)
                {
                    // Every drive writes its result into transferring, so after the method ends
                    // that flag holds the result of the last event that was driven.
                    DriveEventWithFloat(drivingEventByHorizontal, Input.GetAxis("Horizontal"), out transferring);
                }
            }
            catch (Exception e)
            {
                Debug.Log("Horizontal轴驱动失败。" + e.Message);
            }
            try
            {
                if (drivingEventByVertical != null)
                {
                    DriveEventWithFloat(drivingEventByVertical, Input.GetAxis("Vertical"), out transferring);
                }
            }
            catch (Exception e)
            {
                Debug.Log("Vertical轴驱动失败。" + e.Message);
            }
            try
            {
                if (drivingEventByFire1 != null)
                {
                    DriveEventWithFloat(drivingEventByFire1, Input.GetAxis("Fire1"), out transferring);
                }
            }
            catch (Exception e)
            {
                Debug.Log("Fire1轴驱动失败。" + e.Message);
            }
            try
            {
                if (drivingEventByFire2 != null)
                {
                    DriveEventWithFloat(drivingEventByFire2, Input.GetAxis("Fire2"), out transferring);
                }
            }
            catch (Exception e)
            {
                Debug.Log("Fire2轴驱动失败。" + e.Message);
            }
            try
            {
                if (drivingEventByFire3 != null)
                {
                    DriveEventWithFloat(drivingEventByFire3, Input.GetAxis("Fire3"), out transferring);
                }
            }
            catch (Exception e)
            {
                Debug.Log("Fire3轴驱动失败。" + e.Message);
            }
            try
            {
                if (drivingEventByJump != null)
                {
                    DriveEventWithFloat(drivingEventByJump, Input.GetAxis("Jump"), out transferring);
                }
            }
            catch (Exception e)
            {
                Debug.Log("Jump轴驱动失败。" + e.Message);
            }
            try
            {
                if (drivingEventBySubmit != null)
                {
                    DriveEventWithFloat(drivingEventBySubmit, Input.GetAxis("Submit"), out transferring);
                }
            }
            catch (Exception e)
            {
                Debug.Log("Submit轴驱动失败。" + e.Message);
            }
            try
            {
                if (drivingEventByMouseX != null)
                {
                    // The Input Manager names contain spaces ("Mouse X", "Mouse Y", "Mouse
                    // ScrollWheel"), unlike the field names.
                    DriveEventWithFloat(drivingEventByMouseX, Input.GetAxis("Mouse X"), out transferring);
                }
            }
            catch (Exception e)
            {
                Debug.Log("Mouse X轴驱动失败。" + e.Message);
            }
            try
            {
                if (drivingEventByMouseY != null)
                {
                    DriveEventWithFloat(drivingEventByMouseY, Input.GetAxis("Mouse Y"), out transferring);
                }
            }
            catch (Exception e)
            {
                Debug.Log("Mouse Y轴驱动失败。" + e.Message);
            }
            try
            {
                if (drivingEventByMouseScrollWheel != null)
                {
                    DriveEventWithFloat(drivingEventByMouseScrollWheel, Input.GetAxis("Mouse ScrollWheel"), out transferring);
                }
            }
            catch (Exception e)
            {
                Debug.Log("Mouse ScrollWheel轴驱动失败。" + e.Message);
            }
            #endregion
        }

        public override void EndTransData()
        {
            base.EndTransData();
            Reset();
        }
    }

}
