/*
 * Base class for space objects: InitializeSpace stores the BaseSpace, moves and rotates this
 * object to its pose, and creates a child "WallRoot" with that pose and unit scale. SetMaterial
 * later gives one material to every transform held in wallTransList. The shown subclasses run this
 * base initialization before their own.
 */
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;

namespace SpacePlayer
{
    public abstract class SPSpaceObj : MonoBehaviour
    {
        Transform wallTranRoot;
        List<Transform> wallTransList = new List<Transform>();

        internal BaseSpace space;
        private void Start()
        {

        }

        internal virtual void InitializeSpace(BaseSpace _space, Material _sideMat, Material _wallMat)
        {
            space = _space;
            transform.position = space.position;
            transform.localEulerAngles = space.localEulur;

            wallTranRoot = new GameObject().transform;
            wallTranRoot.name = "WallRoot";
            wallTranRoot.SetParent(transform);
            wallTranRoot.position = space.position;
            wallTranRoot.localEulerAngles = space.localEulur;
            wallTranRoot.localScale = Vector3.one;
        }

        internal void SetMaterial(Material _mat)
        {
            for (int i = 0; i < wallTransList.Count; i++)
            {
                // Each listed transform needs a Renderer; without one, GetComponent returns null
                // and the assignment throws.
                wallTransList[i].GetComponent<Renderer>().material = _mat;
            }
        }

        private void Update()
        {
        }
    }
}
