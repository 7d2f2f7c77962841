/*
 * Once, in Start, divides each direct child's x and y local scale by this object's own, cancelling
 * the parent's x and y scale so the children keep their intended size.
 */
using UnityEngine;

namespace GeneralBehaviour
{
    public class UpdateLayout : MonoBehaviour
    {
        // Start is called before the first frame update
        void Start()
        {
            UpdateChildenScale();
        }

        private void UpdateChildenScale()
        {
            float parentScaleX = transform.localScale.x;
            float parentScaleY = transform.localScale.y;
            for (int i = 0, n = transform.childCount; i < n; i++)
            {
                Transform child = transform.GetChild(i);
                if (child != null)
                {
                    // For example, a parent x scale of 2 and a child x scale of 1 give the child
                    // 0.5. The parent's x and y scale must be nonzero.
                    child.localScale = new Vector3(child.localScale.x * 1 / parentScaleX,
                        child.localScale.y * 1 / parentScaleY, child.localScale.z);

                }
            }
        }

    }
}
