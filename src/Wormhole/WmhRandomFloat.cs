/*
 * Draws random floats between two inclusive bounds and passes them to UnityEvents. StartTransData
 * draws one value, drives the first-datum event with it and stamps preTime. After that, each
 * OnUpdateDrivingEvent call draws fresh values for the always event, either on every call or once
 * per interval measured from preTime.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    /// <summary>
    /// 在指定范围内生成一个随机的float值并以驱动另一个（触发）事件的方式发出，默认每帧产生一个随机值
    /// </summary>

    public class WmhRandomFloat : WormHoleBase
    {
        [Header("随机取值的范围最小值，包含该值")]
        public float minValueInclusive = 0f;
        [Header("随机取值的范围最大值，包含该值")]
        public float maxValueInclusive = 1f;
        public float MinValueInclusive { get => minValueInclusive; set => minValueInclusive = value; }
        public float MaxValueInclusive { get => maxValueInclusive; set => maxValueInclusive = value; }
        /// <summary>
        /// Last drawn value. Every draw in either method overwrites it.
        /// </summary>
        private float value;
        [Header("【方法参数必须是float值】第一个数值驱动的事件")]
        public UnityEvent drivingEventByFirst;
        [Header("drivingEventAlways事件的间隔时间（秒），为0则每帧产生并执行，大于0则以秒")]
        public float interval = 0f;
        /// <summary>
        /// Time.time of the last timed draw. It stays 0 until StartTransData runs, so timed updates
        /// before that measure from the start of play.
        /// </summary>
        private float preTime;
        [Header("【方法参数必须是float值】每帧取一个随机值驱动的事件")]
        public UnityEvent drivingEventAlways;

        /// <summary>
        /// 虫洞总启动方法，用归类好的数据类型方法驱动事件将跳转数据的方向和流速实体化
        /// </summary>
        public void StartTransData()
        {
            OnStartTransData();
            value = Random.Range(minValueInclusive, maxValueInclusive);
            haveResultData = true;
            // This is skipped while drivenByFirstDatum is true. The drive call's out result sets
            // that flag, so once it reports true, later starts leave this event alone.
            if (!drivenByFirstDatum && drivingEventByFirst != null)
                DriveEventWithFloat(drivingEventByFirst, value, out drivenByFirstDatum);

            preTime = Time.time;
        }

        protected override void OnUpdateDrivingEvent()
        {
            base.OnUpdateDrivingEvent();
            if (drivingEventAlways != null)
            {
                // Approximately is used instead of == so that an interval only float noise away
                // from zero still means a draw on every call.
                if (Mathf.Approximately(interval, 0f))
                {
                    value = Random.Range(minValueInclusive, maxValueInclusive);
                    DriveEventWithFloat(drivingEventAlways, value, out transferring);
                }
                else
                {
                    // A negative interval matches neither branch, so the always event is never
                    // driven.
                    if (interval > 0)
                    {
                        // The comparison is strict. With interval 0.5 and preTime 2.0, a call at
                        // 2.4 is skipped, and a call at 2.6 fires and moves preTime to 2.6.
                        if (Time.time - preTime > interval)
                        {
                            value = Random.Range(minValueInclusive, maxValueInclusive);
                            DriveEventWithFloat(drivingEventAlways, value, out transferring);
                            preTime = Time.time;
                        }
                    }
                }
            }
        }

    }
}
