// Stand-in for Unity's RectTransform, Canvas and CanvasGroup: UI rectangles laid out in their parents and on the screen.
namespace UnityEngine
{
    /// <summary>A Transform with a rectangle: anchors in the parent's rect, pivot and size; localPosition holds the pivot's place.</summary>
    public class RectTransform : Transform
    {
        [SerializeField] Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f), m_Pivot = new Vector2(0.5f, 0.5f), m_SizeDelta = new Vector2(100f, 100f);
        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }

        public Rect rect
        {
            get
            {
                var canvas = gameObject.GetComponent<Canvas>();
                if (canvas != null) canvas.FitToScreen();
                var p = parent is RectTransform pr ? pr.rect : default;
                float w = p.width * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x, h = p.height * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y;
                return new Rect(-m_Pivot.x * w, -m_Pivot.y * h, w, h);
            }
        }
        /// <summary>The point of the parent's rect the anchors and pivot give; anchoredPosition is measured from it.</summary>
        Vector2 AnchorReference()
        {
            var p = parent is RectTransform pr ? pr.rect : default;
            float ax = m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x, ay = m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y;
            return new Vector2(p.x + p.width * ax, p.y + p.height * ay);
        }
        public Vector2 anchoredPosition
        {
            get { var a = anchoredPosition3D; return new Vector2(a.x, a.y); }
            set => anchoredPosition3D = new Vector3(value.x, value.y, localPosition.z);
        }
        public Vector3 anchoredPosition3D
        {
            get { var r = AnchorReference(); var l = localPosition; return new Vector3(l.x - r.x, l.y - r.y, l.z); }
            set { var r = AnchorReference(); localPosition = new Vector3(r.x + value.x, r.y + value.y, value.z); }
        }
        /// <summary>Corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements."); return; }
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    /// <summary>A screen-space overlay canvas: as root it covers its target display, so its world units are that display's pixels.</summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        [SerializeField] int m_TargetDisplay;
        public int targetDisplay { get => m_TargetDisplay; set => m_TargetDisplay = value; }
        internal bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;

        internal void FitToScreen()
        {
            if (!isRootCanvas || !(transform is RectTransform rt)) return;
            var size = Display.SizeOf(m_TargetDisplay);
            rt.anchorMin = rt.anchorMax = default;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.localRotation = Quaternion.identity;
            rt.localScale = Vector3.one;
            rt.position = new Vector3(size.x / 2f, size.y / 2f, 0f);
        }
        void OnEnable() => FitToScreen();
    }

    /// <summary>Alpha, interactability and raycast blocking for a UI subtree.</summary>
    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] float m_Alpha = 1f;
        [SerializeField] bool m_Interactable = true, m_BlocksRaycasts = true;
        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public bool blocksRaycasts { get => m_BlocksRaycasts; set => m_BlocksRaycasts = value; }
    }
}
