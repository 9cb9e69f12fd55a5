// Stand-in for Unity's UnityEngine assembly: Canvas, Camera, RectTransformUtility, Sprite and UnityEvent.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }

        // The topmost Canvas among this one and its parents.
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (var t = transform.parentTransform; !(t is null); t = t.parentTransform)
                {
                    var c = t.go.GetComponent<Canvas>();
                    if (!(c is null)) top = c;
                }
                return top;
            }
        }
    }

    // World and screen space are the same here.
    public sealed class Camera : Behaviour
    {
        public Vector3 WorldToScreenPoint(Vector3 position) { return position; }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            return cam == null ? worldPoint : cam.WorldToScreenPoint(worldPoint);
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            var c = new Vector3[4];
            rect.GetWorldCorners(c);
            // This stub tests the point against the box between corners 0 and 2 only, so rotated
            // or flipped rects give other results than Unity, which maps the point into the rect's
            // local space first.
            Vector2 a = WorldToScreenPoint(cam, c[0]), b = WorldToScreenPoint(cam, c[2]);
            return screenPoint.x >= a.x && screenPoint.x <= b.x && screenPoint.y >= a.y && screenPoint.y <= b.y;
        }
    }

    public sealed class Sprite : Object { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();

        public void AddListener(UnityAction call) { calls.Add(call); }
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }
}
