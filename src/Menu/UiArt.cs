/*
 * Small helpers for the mod's own UI pieces: plain rects and images placed by size and position
 * in their parent's centre, sizes that fit a sprite into a box without stretching it, and the
 * game's sprites looked up by name (cached, misses included).
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace BossRush.Menu
{
    internal static class UiArt
    {
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

        /// <summary>The largest size with the sprite's proportions that fits the box; a missing sprite fills it.</summary>
        public static Vector2 Fit(Sprite sprite, Vector2 box)
        {
            if (!sprite || sprite.rect.width <= 0f || sprite.rect.height <= 0f) return box;
            float scale = Mathf.Min(box.x / sprite.rect.width, box.y / sprite.rect.height);
            return new Vector2(sprite.rect.width * scale, sprite.rect.height * scale);
        }

        /// <summary>An empty rect centred on its parent's centre.</summary>
        public static RectTransform AddRect(Transform parent, string name, Vector2 size, Vector2 pos)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(.5f, .5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            return rt;
        }

        /// <summary>An image of the sprite; a null colour leaves it white.</summary>
        public static Image AddImage(Transform parent, string name, Sprite sprite, Vector2 size, Vector2 pos, Color? color = null)
        {
            var rt = AddRect(parent, name, size, pos);
            rt.gameObject.AddComponent<CanvasRenderer>();
            var image = rt.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            image.color = color ?? Color.white;
            return image;
        }

        /// <summary>A loaded sprite by its asset name, or null.</summary>
        public static Sprite Find(string name)
        {
            if (Sprites.TryGetValue(name, out var sprite)) return sprite;
            sprite = Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(s => s && s.name == name);
            Sprites[name] = sprite;
            return sprite;
        }

        /// <summary>Scales a cloned piece down (never up) until it fits the box, centred in it.</summary>
        public static void FitInto(RectTransform box, RectTransform piece)
        {
            var size = piece.rect.size;
            float scale = size.x > 0f && size.y > 0f ? Mathf.Min(1f, box.rect.width / size.x, box.rect.height / size.y) : 1f;
            piece.anchorMin = piece.anchorMax = piece.pivot = new Vector2(.5f, .5f);
            piece.anchoredPosition = Vector2.zero;
            piece.localScale = new Vector3(scale, scale, 1f);
        }
    }
}
