/*
 * A space object variant that adds nothing to the base initialization; its Start and Update hooks
 * are empty.
 */
using DG.Tweening;
using UnityEngine;

namespace SpacePlayer {
	//上下横向
	public class TBHBSpaceObj : SPSpaceObj {
        internal override void InitializeSpace(BaseSpace _space, Material _sideMat, Material _wallMat)
        {
            base.InitializeSpace(_space, _sideMat, _wallMat);

        }

        private void Start()
		{
		}
		private void Update()
		{
		}
	}
}
