// Stand-in for Unity's RectTransform and RectTransformUtility (no engine here): anchors, pivot, size and rect math.
using System.Collections.Generic;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _pivot = new Vector2(0.5f, 0.5f);
        private Vector2 _sizeDelta = new Vector2(100f, 100f);

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        private Vector2 AnchorReference(Rect parentRect) => new Vector2(
            parentRect.xMin + parentRect.width * Mathf.Lerp(_anchorMin.x, _anchorMax.x, _pivot.x),
            parentRect.yMin + parentRect.height * Mathf.Lerp(_anchorMin.y, _anchorMax.y, _pivot.y));

        public Rect rect
        {
            get
            {
                var parentRect = ParentRect;
                float width = (_anchorMax.x - _anchorMin.x) * parentRect.width + _sizeDelta.x;
                float height = (_anchorMax.y - _anchorMin.y) * parentRect.height + _sizeDelta.y;
                return new Rect(-_pivot.x * width, -_pivot.y * height, width, height);
            }
        }

        public Vector2 anchoredPosition
        {
            get
            {
                var local = localPosition;
                var reference = AnchorReference(ParentRect);
                return new Vector2(local.x - reference.x, local.y - reference.y);
            }
            set
            {
                var reference = AnchorReference(ParentRect);
                localPosition = new Vector3(reference.x + value.x, reference.y + value.y, localPosition.z);
            }
        }

        public Vector2 anchorMin { get => _anchorMin; set { var saved = Save(); _anchorMin = value; Restore(saved); } }
        public Vector2 anchorMax { get => _anchorMax; set { var saved = Save(); _anchorMax = value; Restore(saved); } }
        public Vector2 pivot { get => _pivot; set { var saved = Save(); _pivot = value; Restore(saved); } }
        public Vector2 sizeDelta { get => _sizeDelta; set { var saved = Save(); _sizeDelta = value; Restore(saved); } }

        public Vector2 offsetMin
        {
            get => anchoredPosition - new Vector2(_sizeDelta.x * _pivot.x, _sizeDelta.y * _pivot.y);
            set
            {
                var delta = value - offsetMin;
                var position = anchoredPosition + new Vector2(delta.x * (1f - _pivot.x), delta.y * (1f - _pivot.y));
                sizeDelta = _sizeDelta - delta;
                anchoredPosition = position;
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + new Vector2(_sizeDelta.x * (1f - _pivot.x), _sizeDelta.y * (1f - _pivot.y));
            set
            {
                var delta = value - offsetMax;
                var position = anchoredPosition + new Vector2(delta.x * _pivot.x, delta.y * _pivot.y);
                sizeDelta = _sizeDelta + delta;
                anchoredPosition = position;
            }
        }

        /// <summary>
        /// A null array or one shorter than four makes this stub throw, whereas Unity logs an error
        /// and returns without writing any corners.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        // Without keeping world values, a rect keeps its anchored layout under the new parent.
        public override void SetParent(Transform parent, bool worldPositionStays)
        {
            if (worldPositionStays) { base.SetParent(parent, true); return; }
            var saved = Save();
            base.SetParent(parent, false);
            Restore(saved);
        }

        // A layout change keeps the anchored positions of this rect and of every rect below it.
        private List<(RectTransform Rect, Vector2 Position)> Save()
        {
            var saved = new List<(RectTransform, Vector2)>();
            Collect(this, saved);
            return saved;
        }

        private static void Collect(RectTransform rect, List<(RectTransform, Vector2)> saved)
        {
            saved.Add((rect, rect.anchoredPosition));
            foreach (Transform child in rect)
                if (child is RectTransform childRect) Collect(childRect, saved);
        }

        // Instantiate under a new parent without world values: the copy keeps the source's anchored layout.
        internal static void MatchLayout(Transform source, Transform clone)
        {
            if (source is RectTransform sourceRect && clone is RectTransform cloneRect)
                cloneRect.anchoredPosition = sourceRect.anchoredPosition;
            for (int i = 0; i < source.childCount && i < clone.childCount; i++)
                MatchLayout(source.GetChild(i), clone.GetChild(i));
        }

        private static void Restore(List<(RectTransform Rect, Vector2 Position)> saved)
        {
            foreach (var (rect, position) in saved) rect.anchoredPosition = position;
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            var ray = cam == null
                ? new Ray(new Vector3(screenPoint.x, screenPoint.y, 0f), Vector3.forward)
                : cam.ScreenPointToRay(screenPoint);
            var normal = rect.rotation * Vector3.forward;
            float facing = Vector3.Dot(ray.direction, normal);
            if (Mathf.Approximately(facing, 0f)) return false;
            float distance = Vector3.Dot(rect.position - ray.origin, normal) / facing;
            localPoint = rect.InverseTransformPoint(ray.origin + ray.direction * distance);
            return true;
        }
    }
}
