/*
 * Defines the two ray modes and a Head component that builds a pointing ray, either from
 * rayRootTran's forward axis or from rayRootTran toward the cursor as seen by one of several
 * split-screen cameras. Awake makes the most recently awakened Head the static Instance.
 */
using UnityEngine;

namespace SpacePlayer
{
    public enum RayType
    {
        /// <summary>
        /// 默认类型，手柄交互
        /// </summary>
        WandRay,
        /// <summary>
        /// 鼠标交互
        /// </summary>
        CursorRay,

    }

    public class Head : MonoBehaviour
    {
        public static Head Instance;
        public Transform rayRootTran;

        //当前的射线类型
        public RayType rayType;

        #region-----------------------METHOD-----------------------
        private void Awake()
        {
            if (Instance != null)
            {
                Instance = null;
            }
            Instance = this;
        }

        public void Initialize()
        {

        }

        void Start()
        {

        }

        void Update()
        {

        }
        public Ray ParseRay(SplitJointScreenUnit[] _splitJointScreenUnits)
        {
            Ray _ray = new Ray();
            if (rayType == RayType.WandRay)//如果射线的类型是手柄交互
            {
                //transform-射线跟随头盔的transform属性而运动
                _ray = new Ray(rayRootTran.position, rayRootTran.forward);
            }
            else
            {//如果射线的类型是鼠标交互
                // Cursor normalized to 0–1 by the current resolution so it can be compared with
                // camera viewport rects, which use the same range.
                Vector2 _cursorPos = new Vector2(Input.mousePosition.x / Screen.currentResolution.width, Input.mousePosition.y / Screen.currentResolution.height);
                Vector3 _farPos = new Vector3();
                for (int i = 0, iMax = _splitJointScreenUnits.Length; i < iMax; i++)
                {
                    // The loop does not stop at a match, so if several rects contain the cursor
                    // the last one wins; if none does, _farPos stays at the world origin and the
                    // ray aims there.
                    if (_splitJointScreenUnits[i].screenCam.rect.Contains(_cursorPos))
                    {
                        Debug.LogFormat("鼠标当前处于第{0}个屏幕中。", (i + 1).ToString());
                        // The point under the cursor on that camera's far clip plane, which gives
                        // the ray its direction.
                        _farPos = _splitJointScreenUnits[i].screenCam.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y, _splitJointScreenUnits[i].screenCam.farClipPlane));
                    }
                }
                //射线本身的方法：以射线的起点为起点，方向为从射线起点终点指向的向量
                _ray = new Ray(rayRootTran.position, _farPos - rayRootTran.position);
            }
            return _ray;
        }
        #endregion
    }
}
