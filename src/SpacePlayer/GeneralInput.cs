/*
 * Holds one frame of pointer input for Hand: a subclass fills these fields in ParseInputStatus,
 * with the Down and Up flags and doubleClick true for one frame and the plain flags true while
 * held.
 */
using UnityEngine;

namespace SpacePlayer
{
    /// <summary>
    /// 手的输入状态：由具体输入设备（鼠标、触屏等）每帧解析后填写，Hand据此分发按键事件
    /// </summary>
    public abstract class GeneralInput : MonoBehaviour
    {
        //功能键（鼠标左键、单指）：按下当帧、按住、抬起当帧
        public bool funcBtnDown;
        public bool funcBtn;
        public bool funcBtnUp;
        //菜单键（鼠标右键、双指）
        public bool menuBtnDown;
        public bool menuBtn;
        public bool menuBtnUp;
        //中键
        public bool middleBtnDown;
        public bool middleBtn;
        public bool middleBtnUp;
        //功能键双击（只在判定的那一帧为true）
        public bool doubleClick;

        //滚轮值
        public float scrollValue;
        //上一次功能键抬起的时间
        public float preClickTime;
        [Header("两次点击间隔小于该值（秒）时判定为双击")]
        public float doubleClickInterval = 0.3f;

        //按住功能键时本帧相对上一帧的屏幕位移
        public Vector2 deltaXY;
        //上一帧的屏幕位置
        public Vector3 prePositon;

        /// <summary>
        /// 解析当前帧的输入状态
        /// </summary>
        public abstract void ParseInputStatus();
    }
}
