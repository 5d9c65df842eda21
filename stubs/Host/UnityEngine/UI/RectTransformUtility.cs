// Plain stand-in for the engine's RectTransformUtility, with only the members the mod calls. With no camera (a
// screen-space overlay canvas) world x/y are screen pixels; with a camera its projection is used. A screen point is
// put on a rect by meeting the rect's plane with the ray through that point.
using System;

namespace UnityEngine
{
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
            => cam ? (Vector2)cam.WorldToScreenPoint(worldPoint) : new Vector2(worldPoint.x, worldPoint.y);

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            var ray = cam ? cam.ScreenPointToRay(screenPoint) : new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward);
            var normal = rect.rotation * Vector3.back;
            float facing = Vector3.Dot(ray.direction, normal);
            if (Math.Abs(facing) < 1e-6f) return false;
            float along = Vector3.Dot(rect.position - ray.origin, normal) / facing;
            if (along < 0f) return false;
            worldPoint = ray.GetPoint(along);
            return true;
        }
    }
}
