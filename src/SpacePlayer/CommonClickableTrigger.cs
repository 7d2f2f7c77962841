/*
 * A click trigger: releasing the function button over it runs the base release handling and then
 * ExecuteTrigger with that hand.
 */
using UnityEngine;
using UnityEngine.Events;


namespace SpacePlayer
{
    public class CommonClickableTrigger : SpaceSrcBaseTrigger
    {
        public override void DoWnFuncBtnUp(Hand hand)
        {
            base.DoWnFuncBtnUp(hand);
            ExecuteTrigger(hand);
        }

        protected override void OnExecuteTrigger()
        {
            base.OnExecuteTrigger();
        }
    }
}
