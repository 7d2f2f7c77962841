/*
 * Abstract base for a pointer hand that turns a per-frame raycast and button input into calls on
 * the Actor found under the ray. A caller runs Initialize once to create the HandRay, then each
 * frame calls ParseHandInfo (raycast, input parsing, UI check) before ExecuteAction, which fires
 * hover enter/exit and dispatches the function-button, menu-button and double-click edges.
 * Function-button presses go to one of three modes, checked in this order: grabbing
 * (AllowGrabActor), disassembly (AllowDisasmActor), then plain clicking. Grab and disassembly move
 * Actors, and the reset methods return them with BackToOri. Subclasses supply the ray, the hit
 * object in gameObjectByHitting, and Grabing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using DG.Tweening;

namespace SpacePlayer
{
    public abstract class Hand : MonoBehaviour
    {
        internal Transform myTransform;
        public Transform myRayRootTran;
        public Head head;

        /// <summary>
        /// MouseHand writes the screen-space mouse position here each frame; the base class never
        /// reads it.
        /// </summary>
        public Vector3 actPoint;

        protected GeneralInput handInput;
        /// <summary>
        /// The base ParseHandInfo sets this to the ray root's world position, but a subclass may
        /// overwrite it afterwards (MouseHand stores the screen-space mouse position), so its units
        /// depend on the subclass.
        /// </summary>
        public Vector3 handPos { get; protected set; }//playerHandRoot
        //当前action点，取得更精确的handDelta值
        public Vector3 preActPoint { get; protected set; }//用于求手的偏移
        /// <summary>
        /// In MouseHand this is actPoint minus preActPoint, left unchanged on the frame the
        /// function button goes down.
        /// </summary>
        public Vector3 handDelta { get; protected set; }//用于求手的偏移

        public GeneralInput HandInput { get => handInput; set => handInput = value; }

        public HandRay handRay { get; protected set; }

        //操作射线的初始化放在各个Hand继承类中
        public HandRayLaserType myHandRayLaserType;
        /// <summary>
        /// Read only once, when Initialize builds the HandRay, so changing it later does not change
        /// the laser's thickness.
        /// </summary>
        public float laserWidth = 0.002f;
        internal float laserLength;
        public bool handRayLaserVisible = true;
        public bool hittingObj;

        //碰撞信息
        public RaycastHit HitInfo { get; set; }
        //碰撞物体Transform
        public Transform hitTran { get; protected set; }
        //前一个碰撞物体Transform
        public Transform preHitTran { get; protected set; }

        //拆分部件在按下那一帧与手的距离
        protected float curDisasmPartActorDistance;
        /// <summary>
        /// The offset from the hit point to the part's position, captured on press; adding it back
        /// each hold frame keeps the part at the same place relative to the point on the ray.
        /// </summary>
        private Vector3 curDisasmPartOffsetOriPos;

        //当前选中部件的Actor
        protected Actor curSelectedActor;

        //当前手正在持有的Actor
        public Actor curHoldActor { get; protected set; }

        //当前碰撞的物体
        public GameObject gameObjectByHitting;

        /// <summary>
        /// 清空当前手正在持有的Actor
        /// </summary>
        public void ClearCurHoldActor()
        {
            curHoldActor = null;
        }

        //当前物体移动到手前方的Actor
        public Actor curGrabPartActorTemp { get; protected set; }

        //当前分解的部件
        public Actor curDisasmPartActorTemp { get; protected set; }
        /// <summary>
        /// Collects every part disassembled since the mode was turned on, with duplicates skipped
        /// on press; ResetCurDisasmPartActorsList walks it to send each part back.
        /// </summary>
        public List<Actor> CurDisasmPartActorsList { get; protected set; } = new List<Actor>();

        //当前手抓住的静态物体
        public Actor curGrabActor { get; protected set; }

        //点击开始时处于碰撞状态的Transform缓存
        protected Transform tranByFuncBtnDown;
        /// <summary>
        /// Compared with hitTran on release, so a menu-button release counts only when it happens
        /// over the same transform that was under the ray at press time.
        /// </summary>
        protected Transform tranByMenuBtnDown;

        public Transform hitInfoTextTran;
        public bool overUI;


        //允许抓取零件
        private bool allowGrabActor = false;
        //允许分解零件
        private bool allowDisasmActor;

        /// <summary>
        /// 允许抓取带有Actor脚本的配件
        /// </summary>
        public bool AllowGrabActor
        {
            get
            {
                return allowGrabActor;
            }

            set
            {
                allowGrabActor = value;
                // Turning grabbing off immediately returns any part currently pulled in front of
                // the hand.
                if (allowGrabActor == false)
                {
                    ResetCurGrabPartActor();
                }
            }
        }

        /// <summary>
        /// 允许分解零件
        /// </summary>
        public bool AllowDisasmActor
        {
            get
            {
                return allowDisasmActor;
            }

            set
            {
                allowDisasmActor = value;
                // Turning disassembly off sends back the part being dragged and every part in
                // CurDisasmPartActorsList.
                if (allowDisasmActor == false)
                {
                    ResetCurDisasmPartActorsList();
                }
            }
        }

        public virtual void Initialize()
        {
            // Must run before the first ParseHandInfo, because handRay is created here and
            // ParseHandInfo logs an error when it is missing.
            if (myRayRootTran == null)
            {
                //默认取自身挂接的transform
                myRayRootTran = transform;
            }
            //创建射线实例
            handRay = new HandRay(this, laserWidth);

            // Looked up once here; a Head created later is not picked up.
            head = FindObjectOfType<Head>();
        }

        public virtual Ray CreateRay()
        {
            // Straight out of the ray root along its forward axis; HandRay calls this at the start
            // of every JudgeRayCast, so overrides change what the hand hits.
            return new Ray(myRayRootTran.position, myRayRootTran.forward);
        }
        public virtual void ParseHandInfo()
        {
            // The raycast runs first so HitInfo is current before a subclass reads it in its own
            // ParseHandInfo.
            if (handRay != null)
            {
                hittingObj = handRay.JudgeRayCast();
            }
            else
            {
                Debug.LogError("handRay不存在，请检查");
            }
            // handInput is not assigned by the base class; a subclass must set it (MouseHand adds
            // a MouseInput) or this line throws.
            handInput.ParseInputStatus();
            handPos = myRayRootTran.position;//handPos直接取右手或左手对象的位置
            overUI = EventSystem.current.IsPointerOverGameObject();
        }

        /// <summary>
        /// 获取射线投射的点
        /// </summary>
        /// <param name="distance"></param>
        /// <returns></returns>
        public virtual Vector3 GetPoint(float distance)
        {
            // Uses the ray from the last JudgeRayCast; the fallback measures distance along the
            // root's local z axis, so it is scaled by the root's scale.
            if (handRay != null) return handRay.MyRay.GetPoint(distance);
            return myRayRootTran.TransformPoint(new Vector3(0, 0, distance));
        }

        public virtual void ExecuteAction()
        {

            // gameObjectByHitting is filled by the subclass in ParseHandInfo, so ExecuteAction
            // must run after it in the same frame.
            if (gameObjectByHitting == null)
            {
                hitTran = null;
            }
            else hitTran = gameObjectByHitting.transform; 

            // Hover transitions: ray leaves A for nothing gives exit A; A to B gives exit A then
            // enter B; nothing to A gives enter A; A to A fires nothing.
            if (hitTran == null)
            {
                if (preHitTran != null)
                {
                    OnExitControl(preHitTran.gameObject);
                }
            }
            else
            {
                if (preHitTran != null)
                {
                    if (hitTran != preHitTran)
                    {
                        OnExitControl(preHitTran.gameObject);
                        OnEnterControl(hitTran.gameObject);
                    }
                }
                else OnEnterControl(hitTran.gameObject);
            }
            // Only the down edge is filtered by overUI; hold and up are always dispatched and rely
            // on state the down handler did or did not set.
            if (handInput.funcBtnDown && !overUI)
            {
                OnDoWnFuncBtnDown();
            }
            if (handInput.funcBtn)
            {
                OnDoWnFuncBtn();
            }
            if (handInput.funcBtnUp)
            {
                OnDoWnFuncBtnUp();
            }

            if (handInput.menuBtnDown && !overUI)
            {
                OnDoWnMenuBtnDown();
            }
            if (handInput.menuBtn && !overUI)
            {
                OnDoWnMenuBtn();
            }
            // Releases over UI are ignored, and a release over a different transform than the
            // press does not reach OnDoWnMenuBtnUp.
            if (handInput.menuBtnUp && !overUI)
            {
                if (tranByMenuBtnDown == hitTran)
                {
                    OnDoWnMenuBtnUp();
                }
            }

            if (handInput.doubleClick)
            {
                OnDoWnDoubleClick();
            }


            // Stored last so the next frame's enter/exit comparison uses this frame's target.
            preHitTran = hitTran;

        }

        /// <summary>
        /// 设置当前手可以抓取的物体，准备开始抓取
        /// </summary>
        /// <param name="willGrabActor"></param>
        public void SetCurGrabActor(Actor willGrabActor)
        {
            // In every branch curGrabActor ends up equal to willGrabActor.
            if (curGrabActor == null)//手上没有抓取的东西，可以抓
            {
                curGrabActor = willGrabActor;
            }
            else//手上有抓取的东西
            {
                if (curGrabActor != willGrabActor)//手上有抓的东西，不是将要抓取的这个东西
                {
                    curGrabActor = willGrabActor;
                }
            }
        }

        /// <summary>
        /// 设置当前手不抓取任何物体
        /// </summary>
        /// <param name="willUngrabActor"></param>
        public void UnsetCurGrabActor(Actor willUngrabActor)
        {
            // Cleared only when the named actor is the current one, so releasing a stale actor
            // does not drop a newer grab.
            if (willUngrabActor == curGrabActor)
            {
                curGrabActor = null;//将要释放的东西就是刚才手上抓的东西
            }

        }
        #region //碰撞情况下三个按键的反应
        protected virtual void OnDoWnFuncBtnDown()
        {
            // GetComponentInParent finds an Actor on the hit object or any ancestor, so hitting a
            // child collider selects its parent part; tranByFuncBtnDown is saved for the click
            // check on release.
            Actor _actor = hitTran?.GetComponentInParent<Actor>();
            tranByFuncBtnDown = hitTran;
            if (allowGrabActor)
            {
                if (_actor != null)
                {
                    // Grab mode pulls the part in front of the hand on press; it spins while held
                    // and is returned on release.
                    curGrabPartActorTemp = _actor;//指定要抓的物体
                    AlignGameObjectAheadOfHand(curGrabPartActorTemp.gameObject);
                }
                return;
            }
            else if (allowDisasmActor)
            {
                if (_actor != null)//碰撞的物体带有Actor脚本
                {

                    curDisasmPartActorTemp = _actor;//指定要分解的物体
                    if (!CurDisasmPartActorsList.Contains(curDisasmPartActorTemp))
                    {
                        CurDisasmPartActorsList.Add(curDisasmPartActorTemp);
                    }

                    // Depth of the hit along the root's local z, in the root's local units; e.g. a
                    // hit 2 units ahead stores 2, and each hold frame places the part at the ray
                    // point 2 units out plus the saved offset.
                    curDisasmPartActorDistance = myRayRootTran.InverseTransformPoint(HitInfo.point).z;//拆分物体定格在按下扳机的一帧时与手的距离
                    curDisasmPartOffsetOriPos = curDisasmPartActorTemp.transform.position - HitInfo.point;//拆分物体定格在按下扳机的一帧时发射点与物体中心的偏差
                }
                return;
            }
            else
            {
                if (_actor != null && _actor.enabled)//碰撞的物体-1-带有Actor组件-2-Actor组件开启
                {
                    // Click mode remembers the pressed actor so hold and release go to it even if
                    // the ray has moved away.
                    curHoldActor = _actor;//指定要点击的物体
                    _actor.DoWnFuncBtnDn(this);//点击的手
                }
                return;
            }
        }

        protected virtual void OnDoWnFuncBtn()
        {
            if (allowGrabActor)
            {
                if (curGrabPartActorTemp != null)
                {
                    //让抓取的物体自转起来
                    curGrabPartActorTemp.transform.Rotate(Vector3.up, 30 * Time.deltaTime);
                }
                return;
            }
            else if (allowDisasmActor)
            {
                if (curDisasmPartActorTemp != null)
                {
                    if (handRay != null)
                    {
                        // Keeps the part at the same ray depth as at press time, so swinging the
                        // hand sweeps the part along an arc.
                        curDisasmPartActorTemp.transform.position = (handRay.MyRay.GetPoint(curDisasmPartActorDistance) + curDisasmPartOffsetOriPos);//让抓取的部件随着手的摆动而运动
                    }
                    else
                    {
                        curDisasmPartActorTemp.transform.position = (myRayRootTran.TransformPoint(new Vector3(0, 0, curDisasmPartActorDistance)) + curDisasmPartOffsetOriPos);//让抓取的部件随着手的摆动而运动
                    }
                }
                return;
            }
            else
            {
                // Hold goes to the actor pressed at the down edge, not to whatever is under the
                // ray now.
                if (curHoldActor != null && curHoldActor.enabled)
                {
                    curHoldActor.DoWnFuncBtnHold(this);
                }
            }

        }

        protected virtual void OnDoWnFuncBtnUp()
        {
            if (allowGrabActor)
            {
                if (curGrabPartActorTemp != null)
                {
                    // Grab mode always returns the part on release.
                    curGrabPartActorTemp.BackToOri(true);
                    curGrabPartActorTemp = null;
                }
                return;
            }
            else if (allowDisasmActor)
            {
                if (curDisasmPartActorTemp != null)
                {
                    // Disassembly mode only drops the reference; the part stays where it was
                    // dragged until ResetCurDisasmPartActorsList.
                    curDisasmPartActorTemp = null;
                }
                return;
            }
            Actor _actor = hitTran?.GetComponentInParent<Actor>();


            // A held actor always receives the release and is then forgotten, wherever the ray
            // points now.
            if (curHoldActor != null && curHoldActor.enabled)
            {
                //松开扳机，无论射线是否还在原来的物体上，都进行执行curHoldActor里的方法。并释放curHoldActor
                curHoldActor.DoWnFuncBtnUp(this);
                curHoldActor = null;
            }
            else if (_actor != null && _actor.enabled)
            {
                Debug.Log("_actor：" + _actor.transform.name);
                if ((!overUI) && hitTran == tranByFuncBtnDown)//松开扳机且不是同一个物体UI则获取上一个射线碰撞的物体，不触发UI
                {//如果是同一个物体，就执行下面的代码，_actor处于激活状态下发射射线执行DoWnFuncBtnUp
                    Debug.Log("_actor.DoWnFuncBtnUp(this)");
                    _actor.DoWnFuncBtnUp(this);
                }
                else
                {

                    Debug.Log("未在同一个物体上完成按下抬起的连续事件，不算点击");
                }
            }
        }

        protected virtual void OnDoWnMenuBtnDown()
        {
            // Saves the pressed transform for the same-target check in ExecuteAction and
            // OnDoWnMenuBtnUp.
            Actor _actor = hitTran?.GetComponentInParent<Actor>();
            tranByMenuBtnDown = hitTran;
            if (_actor != null && _actor.enabled)
            {
                _actor.DoWnMenuBtnDn(this);
            }
        }

        protected virtual void OnDoWnMenuBtn()
        {
            Actor _actor = hitTran?.GetComponentInParent<Actor>();
            if (_actor != null && _actor.enabled)
            {
                _actor.DoWnMenuBtnHold(this);
            }
        }

        protected virtual void OnDoWnMenuBtnUp()
        {
            Actor _actor = hitTran?.GetComponentInParent<Actor>();
            if (_actor != null && _actor.enabled)
            {
                // Second same-target check, so a direct call from a subclass still requires press
                // and release on one transform.
                if (hitTran == tranByMenuBtnDown)
                {
                    _actor.DoWnMenuBtnUp(this);
                }
                else
                {

                    Debug.Log("未在同一个物体上完成按下抬起的连续事件，不算点击");
                }
            }
        }

        protected virtual void OnDoWnDoubleClick()
        {
            Actor _actor = hitTran?.GetComponentInParent<Actor>();
            if (_actor != null && _actor.enabled)
            {
                _actor.DoWnFuncBtnDoubleClick(this);
            }
        }
        #endregion

        #region //部件选中和弹起
        /// <summary>
        /// Unselects the previous actor only when it differs; selecting the current actor again
        /// just calls Select on it again, and passing null clears the selection.
        /// </summary>
        protected virtual void OnSelect(Actor _actor)
        {
            if (curSelectedActor != null && curSelectedActor != _actor)
            {
                curSelectedActor.Unselect(this);//取消当前选择的部件
                curSelectedActor = null;
            }
            if (_actor != null)
            {
                curSelectedActor = _actor;
                curSelectedActor.Select(this);
            }

        }

        public void Select(Actor _actor)
        {
            OnSelect(_actor);
        }
        #endregion


        //在手射线碰撞的一瞬间，判断碰撞的物体带有Actor组件且是可用状态，触发物体的手碰反应；
        public void OnEnterControl(GameObject control)
        {
            // Layer 5 is Unity's built-in UI layer; UI objects get no hover calls, and neither do
            // objects without an enabled Actor in their parent chain.
            if (control.layer == 5) return;//UI层不响应
            Actor _actor = control.GetComponentInParent<Actor>();
            if (_actor != null && _actor.enabled)
            {
                _actor.DoWnHandEnter(this);
            }
        }

        //在手射线脱离碰撞物体的一瞬间，判断碰撞物体带有Actor组件且是可用状态，触发物体的手碰反应；
        public void OnExitControl(GameObject control)
        {
            if (control.layer == 5) return;//UI层不响应
            Actor _actor = control.GetComponentInParent<Actor>();
            if (_actor != null && _actor.enabled)
            {
                _actor.DoWnHandExit(this);
            }

        }


        #region //根据手持控制器按钮状态返回不同的Bool值
        /// <summary>
        /// 功能键按下当前帧状态：一帧内返回true，下一帧为false
        /// </summary>
        /// <returns></returns>
        public bool IsFuncButtonDown()
        {
            // Reads flags that GeneralInput refreshed during the last ParseHandInfo.
            return handInput.funcBtnDown;
        }
        /// <summary>
        /// 功能键抬起当前帧状态：一帧内返回true，下一帧为false
        /// </summary>
        /// <returns></returns>
        public bool IsFuncButtonUp()
        {
            return handInput.funcBtnUp;
        }
        public bool IsFuncButtonHold()
        {
            return handInput.funcBtn;
        }
        public bool IsMenuButtonDown()
        {
            return handInput.menuBtnDown;
        }
        public bool IsMenuButtonUp()
        {
            return handInput.menuBtnUp;
        }
        public bool IsMenuButtonHold()
        {
            return handInput.menuBtn;
        }
        #endregion 

        /// <summary>
        /// 光标是否处于UI上
        /// </summary>
        /// <param name="inputID"></param>
        /// <returns></returns>
        public static bool IsCursorOnUI(int inputID = -1)
        {
            // Default -1 asks Unity's EventSystem about the mouse pointer.
            return EventSystem.current.IsPointerOverGameObject(inputID);
        }

        /// <summary>
        /// 位置同手，远离 + 放缩
        /// </summary>
        /// <param name="gObj"></param>
        /// <param name="distance"></param>
        /// <param name="yBias"></param>
        /// <param name="loadedAction"></param>
        public virtual void AlignGameObjectAheadOfHand(GameObject gObj, float distance = 0.25f, float yBias = 0.25f, System.Action loadedAction = null)
        {
            // Scales gObj so its largest bounds side fits a view-sized box and moves its bounds
            // center to a point distance ahead of the ray root. E.g. a 60 degree field of view
            // gives tan 30 ≈ 0.577; with root z scale 1 and distance 0.25 the ratio is 0.25 ×
            // 0.577 / maxSide, so a 0.5 side gives about 0.289.
            Debug.Log("将物体移动到手前方：" + gameObject.name);
            Bounds bounds = CtrllerUtility.GetBounds(gObj);//求gObj包含的渲染部件的最大边界体积
            //以bounds范围的最大尺寸为单位1，摄像机想要看到并且大小为单位1的尺寸的距离则为preDistance，
            //当preDistance与distance不同时，说明离物体超出了最佳观察点
            //物体需要放大或者缩小，放大和缩小的比值为distance/preDistance
            float preDistance = 1;
            preDistance = Mathf.Tan((SpacePlayerManager.Instance.InteractiveCam.fieldOfView) * Mathf.Deg2Rad / 2) * myRayRootTran.lossyScale.z;

            float _ratio = distance * preDistance / Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);//物体摆放范围大小与布局时和布局时期望距离摄像机的距离的比值
            Vector3 _resultScale = new Vector3(gObj.transform.lossyScale.x * _ratio, gObj.transform.lossyScale.y * _ratio, gObj.transform.lossyScale.z * _ratio);
            // Offset from the bounds center to the pivot, shrunk by the same ratio, so after
            // moving the pivot to target plus this offset the bounds center lands on the target.
            Vector3 _resultPosition = (gObj.transform.position - bounds.center) * _ratio;
            // SetParent keeps the world position by default, so the object starts where it was and
            // then tweens in while following the hand.
            gObj.transform.SetParent(myRayRootTran);
            // Move and scale both take 0.3 s; loadedAction runs when the move tween completes.
            gObj.transform.DOMove(myRayRootTran.TransformPoint(new Vector3(0, 0, distance)) + _resultPosition, 0.3f).onComplete = () => { loadedAction?.Invoke(); };

            gObj.transform.DOScale(_resultScale, 0.3f);
        }

        /// <summary>
        /// 将抓取的物体归位,并清空引用
        /// </summary>
        public void ResetCurGrabPartActor()
        {
            // Used on release in grab mode and when grabbing is turned off.
            if (curGrabPartActorTemp != null)
            {
                curGrabPartActorTemp.BackToOri(true);
                curGrabPartActorTemp = null;
            }
        }

        public void ResetCurDisasmPartActorsList()
        {
            if (curDisasmPartActorTemp != null)
            {
                curDisasmPartActorTemp.BackToOri(true);
                curDisasmPartActorTemp = null;
            }
            // Nothing further to return when the list is empty.
            if (CurDisasmPartActorsList == null || CurDisasmPartActorsList.Count == 0) return;
            foreach (Actor _actor in CurDisasmPartActorsList)
            {
                _actor.BackToOri(true);
            }
        }

        /// <summary>
        /// Lets each hand type place a transform at its own grab point; MouseHand uses bias as a
        /// screen depth.
        /// </summary>
        public abstract void Grabing(Transform _transform, float bias = 0.2f, float biasY = 0.02f, float biasZ = 0.02f);
    }
}
