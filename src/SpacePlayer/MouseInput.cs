/*
 * Fills the shared input state from mouse or touch each time ParseInputStatus is called. Any touch
 * takes precedence; otherwise mouse buttons 0, 1 and 2 drive the function, menu and middle button
 * flags. Both paths track a drag delta from the pointer position. Both also flag a double click
 * when two releases come within doubleClickInterval.
 */
using UnityEngine;

namespace SpacePlayer
{
    public class MouseInput : GeneralInput
    {
        float fingersStartOffset = 0;
        /// <summary>
        /// -2 marks that no finger is being tracked.
        /// </summary>
        int curFingerID = -2;
        public override void ParseInputStatus()
        {
            if (Input.touchCount > 0)
            {
                ParseTouchStatus();
                return;
            }
            funcBtnDown = Input.GetMouseButtonDown(0);
            funcBtn = Input.GetMouseButton(0);
            funcBtnUp = Input.GetMouseButtonUp(0);
            menuBtnDown = Input.GetMouseButtonDown(1);
            menuBtn = Input.GetMouseButton(1);
            menuBtnUp = Input.GetMouseButtonUp(1);

            middleBtnDown = Input.GetMouseButtonDown(2);
            middleBtn = Input.GetMouseButton(2);
            middleBtnUp = Input.GetMouseButtonUp(2);
            scrollValue = Input.GetAxis("Mouse ScrollWheel");

            if (funcBtnDown)
            {
                // Resetting the reference position on the press frame keeps the first delta from
                // spanning the gap since the last drag.
                prePositon = Input.mousePosition;
            }
            else if (funcBtn)
            {
                deltaXY = new Vector2(Input.mousePosition.x - prePositon.x, Input.mousePosition.y - prePositon.y);
                prePositon = Input.mousePosition;
            }

            // A double click lasts for one call. The next call clears it and returns before the
            // release check, so a release in that call does not update preClickTime.
            if (doubleClick)
            {
                doubleClick = false;
                return;
            }
            if (funcBtnUp)
            {
                // Release times are compared, so two releases 0.2 s apart with a 0.3 s interval
                // give a double click.
                if (Time.time - preClickTime < doubleClickInterval)
                {
                    doubleClick = true;
                }
                else
                {
                    doubleClick = false;
                }

                preClickTime = Time.time;
            }
            else
            {
                doubleClick = false;
            }
        }

        void ParseTouchStatus()
        {
            // The function and menu flags start false on each touch call, so they are true only on
            // frames where the touches set them.
            funcBtnDown = false;
            funcBtn = false;
            funcBtnUp = false;
            menuBtn = false;
            menuBtnDown = false;
            menuBtnUp = false;

            if (Input.touchCount == 1)
            {
                // A lone finger that begins while none is tracked becomes the function button
                // press. Its Moved or Stationary phases count as held.
                if (curFingerID == -2 && Input.touches[0].phase == TouchPhase.Began)
                {
                    curFingerID = Input.touches[0].fingerId;
                    funcBtnDown = true;
                }

                if (curFingerID != -2 && Input.touches[0].fingerId == curFingerID)
                {
                    if (Input.touches[0].phase == TouchPhase.Moved || Input.touches[0].phase == TouchPhase.Stationary)
                    {
                        funcBtn = true;
                    }
                }
                // Any ending single touch releases the function button and clears the tracked
                // finger.
                if (Input.touches[0].phase == TouchPhase.Ended)
                {

                    curFingerID = -2;
                    funcBtnUp = true;
                }
            }
            else if (Input.touchCount == 2)
            {
                Debug.Log("Input.touchCount ==2");
                // Two fingers act as the menu button. It is held while both are down, pressed when
                // the second finger begins and released when it ends, and the function button
                // flags stay false.
                if (Input.touches[1].phase == TouchPhase.Began)
                {
                    fingersStartOffset = Vector2.Distance(Input.touches[0].position, Input.touches[1].position);
                    menuBtnDown = true;
                }
                menuBtn = true;


                if (Input.touches[0].phase == TouchPhase.Moved || Input.touches[1].phase == TouchPhase.Moved)
                {
                    fingersStartOffset = Vector2.Distance(Input.touches[0].position, Input.touches[1].position);
                }


                if (Input.touches[1].phase == TouchPhase.Ended)
                {
                    menuBtnUp = true;
                }
            }



            if (funcBtnDown)
            {
                // The touch path also reads Input.mousePosition for its drag delta.
                prePositon = Input.mousePosition;
            }
            else if (funcBtn)
            {
                deltaXY = new Vector2(Input.mousePosition.x - prePositon.x, Input.mousePosition.y - prePositon.y);
                prePositon = Input.mousePosition;
            }
            scrollValue = Input.GetAxis("Mouse ScrollWheel");


            if (doubleClick)
            {
                doubleClick = false;
                return;
            }
            if (funcBtnUp)
            {
                if (Time.time - preClickTime < doubleClickInterval)
                {
                    doubleClick = true;
                }
                else
                {
                    doubleClick = false;
                }
                preClickTime = Time.time;
            }
            else
            {
                doubleClick = false;
            }

        }
    }

}
