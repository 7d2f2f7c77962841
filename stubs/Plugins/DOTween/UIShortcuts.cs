// Stand-in for DOTween's UI module shortcuts: fades of Image, Text and CanvasGroup, RectTransform anchored moves.
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class DOTweenModuleUI
    {
        public static Tweener DOFade(this Image target, float endValue, float duration) =>
            new Tweener(target, duration, () => { float from = target.color.a; return k => { var c = target.color; c.a = Tweener.Lerp(from, endValue, k); target.color = c; }; });
        public static Tweener DOFade(this Text target, float endValue, float duration) =>
            new Tweener(target, duration, () => { float from = target.color.a; return k => { var c = target.color; c.a = Tweener.Lerp(from, endValue, k); target.color = c; }; });
        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration) =>
            new Tweener(target, duration, () => { float from = target.alpha; return k => target.alpha = Tweener.Lerp(from, endValue, k); });
        public static Tweener DOAnchorPos3DX(this RectTransform target, float endValue, float duration) =>
            new Tweener(target, duration, () => { float from = target.anchoredPosition3D.x; return k => { var p = target.anchoredPosition3D; p.x = Tweener.Lerp(from, endValue, k); target.anchoredPosition3D = p; }; });
    }
}
