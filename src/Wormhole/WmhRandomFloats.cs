/*
 * Draws a fixed number of random floats per round and sends them as one comma-joined string to
 * UnityEvents, for receivers that split the string back into numbers. StartTransData builds one
 * list for the first-datum event and stamps preTime. OnUpdateDrivingEvent rebuilds the list for
 * the always event on every call when interval is zero, or once per elapsed interval when it is
 * positive. Both methods replace the value array each round, so only the latest list is kept.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    /// <summary>
    /// 在指定范围内生成指定个数的随机float值；
    /// 发送的数据最终连接成带逗号的字符串输出，然后外部脚本再分析输出的连接字符串转化成单个数据
    /// </summary>
    public class WmhRandomFloats : WormHoleBase
    {
        [Header("随机取值的范围最小值，包含该值")]
        public float minValueInclusive = 0f;
        [Header("随机取值的范围最大值，包含该值")]
        public float maxValueInclusive = 1f;
        [Header("随机产生的小数数组的个数")]
        public int resultFloatsCount = 10;
        public float MinValueInclusive { get => minValueInclusive; set => minValueInclusive = value; }
        public float MaxValueInclusive { get => maxValueInclusive; set => maxValueInclusive = value; }
        public int ResultFloatsCount { get => resultFloatsCount; set => resultFloatsCount = value; }
        /// <summary>
        /// Holds the latest round of draws. A new array is allocated every round, sized by
        /// resultFloatsCount at that moment.
        /// </summary>
        private float[] value;
        [Header("【方法参数必须是String连接的float[]值】第一个数值驱动的事件")]
        public UnityEvent drivingEventByFirst;
        [Header("drivingEventAlways事件的间隔时间（秒），为0则每帧产生并执行，大于0则以秒")]
        public float interval = 0f;
        private float preTime;
        [Header("【方法参数必须是String连接的float[]值】每帧取一个随机值驱动的事件")]
        public UnityEvent drivingEventAlways;

        /// <summary>
        /// The floats argument is not read. The values come only from the random draws below.
        /// </summary>
        public void StartTransData(string floats)
        {
            OnStartTransData();
            // This check only logs. With a count of 0 the loop does not run, the result stays "",
            // and the empty string is still sent.
            if (resultFloatsCount <= 0)
                Debug.Log(transform.name + "的脚本WmhRandomFloats的resultFloatsCount必须大于等于1才有效");
            string _result = "";
            value = new float[resultFloatsCount];
            for (int i = 0; i < resultFloatsCount; i++)
            {
                value[i] = Random.Range(minValueInclusive, maxValueInclusive);
                // InvariantCulture keeps '.' as the decimal separator, so a locale that writes
                // decimals with ',' cannot collide with the list separator. For example, three
                // draws give "0.25,0.7,0.1," before trimming.
                _result += value[i].ToString(CultureInfo.InvariantCulture) + ",";
            }
            // Removes the one trailing separator the loop leaves, turning "0.25,0.7,0.1," into
            // "0.25,0.7,0.1". An empty result has no trailing comma and is left as it is.
            if (_result.EndsWith(','))
                _result = _result.TrimEnd(',');

            haveResultData = true;
            // The first-datum event fires only while drivenByFirstDatum is false. The drive call's
            // out result is what sets that flag.
            if (!drivenByFirstDatum && drivingEventByFirst != null)
                DriveEventWithString(drivingEventByFirst, _result, out drivenByFirstDatum);

            preTime = Time.time;
        }

        protected override void OnUpdateDrivingEvent()
        {
            base.OnUpdateDrivingEvent();
            if (drivingEventAlways != null)
            {
                // A zero interval, compared approximately, rebuilds and sends the list on every
                // update call.
                if (Mathf.Approximately(interval, 0f))
                {
                    string result = "";
                    value = new float[resultFloatsCount];
                    for (int i = 0; i < resultFloatsCount; i++)
                    {
                        value[i] = Random.Range(minValueInclusive, maxValueInclusive);
                        result += value[i].ToString(CultureInfo.InvariantCulture) + ",";
                    }
                    if (result.EndsWith(','))
                        result = result.TrimEnd(',');

                    // The drive result is written into transferring.
                    DriveEventWithString(drivingEventAlways, result, out transferring);
                }
                else
                {
                    // A negative interval falls through here, and nothing is sent.
                    if (interval > 0)
                    {
                        // The comparison is strict. With interval 1 and preTime 3.0, calls up to
                        // 4.0 are skipped, and the first call after that sends a new list and
                        // resets preTime.
                        if (Time.time - preTime > interval)
                        {
                            string result = "";
                            value = new float[resultFloatsCount];
                            for (int i = 0; i < resultFloatsCount; i++)
                            {
                                value[i] = Random.Range(minValueInclusive, maxValueInclusive);
                                result += value[i].ToString(CultureInfo.InvariantCulture) + ",";
                            }
                            if (result.EndsWith(','))
                                result = result.TrimEnd(',');

                            DriveEventWithString(drivingEventAlways, result, out transferring);

                            preTime = Time.time;
                        }
                    }
                }
            }
        }

    }
}
