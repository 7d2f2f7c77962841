// Stand-in for Unity's Sprite (drop this file if the renderer part of the stand-in brings its own Sprite).
using System;

namespace UnityEngine
{
    /// <summary>A rectangle of a texture, as a UI Image shows it.</summary>
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError("Could not create sprite: the rect lies outside the texture.");
                return null;
            }
            return new Sprite { texture = texture, rect = rect, name = texture.name };
        }
    }
}
