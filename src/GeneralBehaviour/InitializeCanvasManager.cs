/*
 * Deactivates each listed object once, in Start, so the objects stay active while the scene loads
 * and are hidden afterwards.
 */
using UnityEngine;

public class InitializeCanvasManager : MonoBehaviour
{
    public GameObject[] hidenGameObjectsAfterInitialized;
    void Start()
    {
         for (int i = 0, n = hidenGameObjectsAfterInitialized.Length; i < n; i++)
         {
             hidenGameObjectsAfterInitialized[i].SetActive(false);
         }
    }
}
