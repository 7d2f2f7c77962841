/*
 * A space object variant whose initialization only runs the shared base setup; its Start and
 * Update hooks are empty.
 */
using DG.Tweening;
using UnityEngine;

namespace SpacePlayer {
	//左右竖直
	public class LRVBSpaceObj : SPSpaceObj {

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
