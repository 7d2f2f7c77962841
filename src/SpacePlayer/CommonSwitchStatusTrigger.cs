/*
 * Cycles an object through a list of states, each with enter and exit events. Every release of the
 * function button runs ExecuteTrigger, which advances to the next state, and other code can jump
 * straight to a state by index or by statusID. A switch exits the current state, when curStatusNum
 * indexes a valid entry, before entering the new one; a non-looping list at its end only exits.
 */
using UnityEngine;
using UnityEngine.Events;


namespace SpacePlayer
{
    [System.Serializable]
    public class EventStatus
    {
        public string statusID;
        public string statusName;
        public UnityEvent enterStatusEvent;
        public UnityEvent exitStatusEvent;

        public void Enter()
        {
            if (enterStatusEvent != null)
            {
                enterStatusEvent.Invoke();
            }
        }

        public void Exit()
        {
            if (exitStatusEvent != null)
            {
                exitStatusEvent.Invoke();
            }
        }
    }

    public class CommonSwitchStatusTrigger : SpaceSrcBaseTrigger
    {
        [Header("事件状态列表")]
        public EventStatus[] eventStatuses;
        [Header("标记状态列表是否支持循环触发，即最后一个状态结束以后是否回到第一个状态")]
        public bool loop = true;
        [Header("当前所处的状态编号，默认为-1（即不指定，切换时进入第一个），可以直接指定eventStatuses的编号进行设置")]
        public int curStatusNum = -1;

        protected override void Start()
        {
            // 确保值在有效范围内
            base.Start();
            // Values below -1 become -1, meaning no state is active. Values at or past the last
            // index become the last index, which is -1 for an empty list.
            if (curStatusNum < -1)
            {
                curStatusNum = -1;
                return;
            }
            if (curStatusNum >= eventStatuses.Length - 1)
            {
                curStatusNum = eventStatuses.Length - 1;
            }
        }

        public void SetConditionStatusNumCanOperate(int statusNum)
        {

        }

        public override void DoWnFuncBtnUp(Hand hand)
        {
            base.DoWnFuncBtnUp(hand);
            ExecuteTrigger(hand);
        }

        protected override void OnExecuteTrigger()
        {
            base.OnExecuteTrigger();
            SwitchStatus();
        }


        /// <summary>
        /// 尾部循环切换下一个状态(loop为true的情况下),常用于设置多个状态统一编组以后使用按钮循环切换
        /// </summary>
        public void SwitchStatus()
        {
            if (eventStatuses == null)
            {
                return;
            }
            Debug.Log("切换状态");

            switch (eventStatuses.Length)
            {
                case 0:
                    Debug.Log("没有可以切换的状态");
                    break;
                case 1:
                    // With one state and no loop, a switch from state 0 exits it and leaves
                    // curStatusNum at 0. Otherwise the single state is exited, if active, and
                    // entered again.
                    if (!loop)
                    {
                        if (curStatusNum == 0)
                        {
                            eventStatuses[0].Exit();
                            break;
                        }
                    }
                    if (curStatusNum > -1 && curStatusNum < eventStatuses.Length)
                    {
                        eventStatuses[curStatusNum].Exit();
                    }
                    eventStatuses[0].Enter();
                    curStatusNum = 0;
                    break;
                case 2:
                    // Two states toggle: 0 goes to 1, and any other value, including -1, goes to
                    // 0. Without loop, being at 1 exits it and stops there.
                    if (!loop)
                    {
                        if (curStatusNum == 1)
                        {
                            eventStatuses[1].Exit();
                            break;
                        }
                    }
                    if (curStatusNum == 0 || curStatusNum == 1)
                    {
                        eventStatuses[curStatusNum].Exit();
                    }
                    if (curStatusNum == 0)
                    {
                        eventStatuses[1].Enter();
                        curStatusNum = 1;
                    }
                    else
                    {
                        eventStatuses[0].Enter();
                        curStatusNum = 0;
                    }
                    break;
                default:
                    if (!loop)
                    {
                        // At or past the last state without loop, the last state is exited and
                        // curStatusNum is set to Length, one past the end. SwitchToStatus's index
                        // checks then treat no state as active.
                        if (curStatusNum >= eventStatuses.Length - 1)
                        {
                            eventStatuses[eventStatuses.Length - 1].Exit();
                            curStatusNum = eventStatuses.Length;
                            break;
                        }
                    }

                    if (curStatusNum > -1 && curStatusNum < eventStatuses.Length)
                    {
                        eventStatuses[curStatusNum].Exit();
                    }

                    // Wraps to 0 after the last index. Example: with three states and loop, the
                    // next state after 2 is 0, and the next after -1 is also 0.
                    int willGetStatusNum = curStatusNum + 1 >= eventStatuses.Length ? 0 : curStatusNum + 1;
                    eventStatuses[willGetStatusNum].Enter();
                    curStatusNum = willGetStatusNum;
                    break;
            }

        }

        /// <summary>
        /// 精确切换状态到指定编号的状态
        /// </summary>
        public void SwitchToStatus(int _willGetStatusNum)
        {
            // Out-of-range requests are clamped and an error is logged. With three states, -3
            // becomes 0 and 7 becomes 2.
            if (_willGetStatusNum < 0 || _willGetStatusNum >= eventStatuses.Length)
            {
                _willGetStatusNum = Mathf.Clamp(_willGetStatusNum, 0, eventStatuses.Length - 1);
                Debug.LogError("要切换的状态不合法,已自动取最近的合法值");
            }
            // The current state is exited even when it equals the target, so re-selecting a state
            // runs its exit and enter events again.
            if (curStatusNum > -1 && curStatusNum < eventStatuses.Length)
            {
                eventStatuses[curStatusNum].Exit();
            }
            eventStatuses[_willGetStatusNum].Enter();
            curStatusNum = _willGetStatusNum;
        }

        /// <summary>
        /// 精确切换状态到指定statusID的状态
        /// </summary>
        public void SwitchToStatus(string _willGetStatusID)
        {
            // The first entry with a matching statusID wins; with no match nothing changes and no
            // event runs.
            for (int i = 0; i < eventStatuses.Length; i++)
            {
                if (eventStatuses[i].statusID == _willGetStatusID)
                {
                    if (curStatusNum > -1 && curStatusNum < eventStatuses.Length)
                    {
                        eventStatuses[curStatusNum].Exit();
                    }
                    eventStatuses[i].Enter();
                    curStatusNum = i;
                    break;
                }
            }
        }
    }
}
