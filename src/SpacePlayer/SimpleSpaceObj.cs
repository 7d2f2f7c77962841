/*
 * A box-space object whose initialization only runs the base positioning and wall-root setup; its
 * Start and Update hooks are empty.
 */
using DG.Tweening;
using UnityEngine;

namespace SpacePlayer
{
	/// <summary>
	/// 盒子空间
	/// </summary>
	public class SimpleSpaceObj : SPSpaceObj
	{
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
