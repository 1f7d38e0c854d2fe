// Stand-in for UnityEngine.Transform and RectTransform: the hierarchy and local/world placement.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal Transform itsParent;
        internal readonly List<Transform> itsChildren = new List<Transform>();
        internal Vector3 itsLocalPosition;
        Quaternion itsLocalRotation = Quaternion.identity;
        Vector3 itsLocalScale = Vector3.one;

        protected internal Transform() { }

        public bool hasChanged { get; set; }
        public Transform parent { get { return itsParent; } set { SetParent(value); } }
        public int childCount { get { return itsChildren.Count; } }
        public Transform GetChild(int theIndex) { return itsChildren[theIndex]; }
        public IEnumerator GetEnumerator() { return itsChildren.ToArray().GetEnumerator(); }

        public virtual Vector3 localPosition { get { return itsLocalPosition; } set { itsLocalPosition = value; hasChanged = true; } }
        public Quaternion localRotation { get { return itsLocalRotation; } set { itsLocalRotation = value; hasChanged = true; } }
        public Vector3 localScale { get { return itsLocalScale; } set { itsLocalScale = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get { return itsLocalRotation.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 aLocal = Matrix4x4.TRS(localPosition, itsLocalRotation, itsLocalScale);
                return itsParent == null ? aLocal : itsParent.localToWorldMatrix * aLocal;
            }
        }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public Vector3 position
        {
            get { return itsParent == null ? localPosition : itsParent.localToWorldMatrix.MultiplyPoint3x4(localPosition); }
            set { localPosition = itsParent == null ? value : itsParent.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }
        public Quaternion rotation
        {
            get { return itsParent == null ? itsLocalRotation : itsParent.rotation * itsLocalRotation; }
            set { localRotation = itsParent == null ? value : Quaternion.Inverse(itsParent.rotation) * value; }
        }
        /// <summary>
        /// Scales are multiplied axis by axis, so under a rotated parent with uneven scale the
        /// result differs from Unity, which takes lossyScale from the world matrix.
        /// </summary>
        public Vector3 lossyScale { get { return itsParent == null ? itsLocalScale : Vector3.Scale(itsParent.lossyScale, itsLocalScale); } }

        public void SetLocalPositionAndRotation(Vector3 thePosition, Quaternion theRotation) { localPosition = thePosition; localRotation = theRotation; }
        // Turns about an axis in local space, as Unity's default Space.Self does.
        public void Rotate(Vector3 theAxis, float theAngle) { localRotation = itsLocalRotation * Quaternion.AngleAxis(theAngle, theAxis); }

        public Vector3 TransformPoint(Vector3 thePoint) { return localToWorldMatrix.MultiplyPoint3x4(thePoint); }
        public Vector3 InverseTransformPoint(Vector3 thePoint) { return worldToLocalMatrix.MultiplyPoint3x4(thePoint); }
        public Vector3 TransformVector(Vector3 theVector) { return localToWorldMatrix.MultiplyVector(theVector); }
        public Vector3 TransformVector(float x, float y, float z) { return TransformVector(new Vector3(x, y, z)); }

        public void SetParent(Transform theParent) { SetParent(theParent, true); }
        public void SetParent(Transform theParent, bool worldPositionStays)
        {
            if (theParent == itsParent) return;
            Vector3 aPos = position, aScale = lossyScale;
            Quaternion aRot = rotation;
            bool aWasActive = itsGameObject.activeInHierarchy;
            if (itsParent != null) itsParent.itsChildren.Remove(this);
            else Engine.sRootOrder.Remove(itsGameObject);
            itsParent = theParent;
            if (theParent != null) theParent.itsChildren.Add(this);
            else Engine.sRootOrder.Add(itsGameObject);
            if (worldPositionStays)
            {
                position = aPos;
                rotation = aRot;
                Vector3 aParentScale = theParent != null ? theParent.lossyScale : Vector3.one;
                localScale = new Vector3(Div(aScale.x, aParentScale.x), Div(aScale.y, aParentScale.y), Div(aScale.z, aParentScale.z));
            }
            hasChanged = true;
            if (aWasActive != itsGameObject.activeInHierarchy) Engine.Propagate(itsGameObject, !aWasActive);
        }
        static float Div(float a, float b) { return b == 0f ? a : a / b; }

        List<Transform> Siblings { get { return itsParent != null ? itsParent.itsChildren : null; } }
        public int GetSiblingIndex() { return Siblings != null ? Siblings.IndexOf(this) : Engine.sRootOrder.IndexOf(itsGameObject); }
        /// <summary>
        /// This is private in this stub, though Unity's SetSiblingIndex is public.
        /// </summary>
        void SetSiblingIndex(int theIndex)
        {
            // A root object keeps its place here, so SetAsFirstSibling and SetAsLastSibling do
            // nothing for it. Unity reorders root objects in the scene.
            if (Siblings == null) return;
            Siblings.Remove(this);
            Siblings.Insert(System.Math.Max(0, System.Math.Min(theIndex, Siblings.Count)), this);
        }
        public void SetAsFirstSibling() { SetSiblingIndex(0); }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }
        public bool IsChildOf(Transform theParent)
        {
            for (Transform t = this; t != null; t = t.itsParent) { if (t == theParent) return true; }
            return false;
        }

        public Transform Find(string thePath)
        {
            Transform t = this;
            foreach (string aName in thePath.Split('/'))
            {
                Transform aNext = null;
                foreach (Transform c in t.itsChildren) { if (c.name == aName) { aNext = c; break; } }
                if (aNext == null) return null;
                t = aNext;
            }
            return t;
        }

        // Takes the place of another transform on the same GameObject (Transform swapped for RectTransform).
        internal virtual void TakeOver(Transform theOld)
        {
            itsParent = theOld.itsParent;
            if (itsParent != null) itsParent.itsChildren[itsParent.itsChildren.IndexOf(theOld)] = this;
            foreach (Transform c in theOld.itsChildren) { c.itsParent = this; itsChildren.Add(c); }
            itsLocalPosition = theOld.itsLocalPosition;
            itsLocalRotation = theOld.itsLocalRotation;
            itsLocalScale = theOld.itsLocalScale;
        }

        // Instantiate: copies the local placement, not the hierarchy.
        internal virtual void CopyLocal(Transform theSource)
        {
            itsLocalPosition = theSource.itsLocalPosition;
            itsLocalRotation = theSource.itsLocalRotation;
            itsLocalScale = theSource.itsLocalScale;
        }
    }

    public partial class RectTransform : Transform
    {
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }

        Vector2 itsAnchorMin = new Vector2(0.5f, 0.5f);
        Vector2 itsAnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 itsPivot = new Vector2(0.5f, 0.5f);
        Vector2 itsSizeDelta = new Vector2(100f, 100f);
        Vector2 itsAnchoredPosition;

        public Vector2 anchorMin { get { return itsAnchorMin; } set { itsAnchorMin = value; hasChanged = true; } }
        public Vector2 anchorMax { get { return itsAnchorMax; } set { itsAnchorMax = value; hasChanged = true; } }
        public Vector2 pivot { get { return itsPivot; } set { itsPivot = value; hasChanged = true; } }
        public Vector2 sizeDelta { get { return itsSizeDelta; } set { itsSizeDelta = value; hasChanged = true; } }
        public Vector2 anchoredPosition { get { return itsAnchoredPosition; } set { itsAnchoredPosition = value; hasChanged = true; } }

        Vector2 ParentSize
        {
            get
            {
                RectTransform aParent = itsParent as RectTransform;
                return aParent != null ? aParent.rect.size : Vector2.zero;
            }
        }
        // Where anchoredPosition counts from, in the parent's local space.
        Vector2 AnchorReference
        {
            get
            {
                RectTransform aParent = itsParent as RectTransform;
                if (aParent == null) return Vector2.zero;
                Rect aRect = aParent.rect;
                return new Vector2(
                    aRect.xMin + aRect.width * (itsAnchorMin.x + (itsAnchorMax.x - itsAnchorMin.x) * itsPivot.x),
                    aRect.yMin + aRect.height * (itsAnchorMin.y + (itsAnchorMax.y - itsAnchorMin.y) * itsPivot.y));
            }
        }

        public override Vector3 localPosition
        {
            get { Vector2 r = AnchorReference; return new Vector3(r.x + itsAnchoredPosition.x, r.y + itsAnchoredPosition.y, itsLocalPosition.z); }
            set { Vector2 r = AnchorReference; itsAnchoredPosition = new Vector2(value.x - r.x, value.y - r.y); itsLocalPosition.z = value.z; hasChanged = true; }
        }

        public Rect rect
        {
            get
            {
                Vector2 aParent = ParentSize;
                float w = aParent.x * (itsAnchorMax.x - itsAnchorMin.x) + itsSizeDelta.x;
                float h = aParent.y * (itsAnchorMax.y - itsAnchorMin.y) + itsSizeDelta.y;
                return new Rect(-itsPivot.x * w, -itsPivot.y * h, w, h);
            }
        }

        public Vector2 offsetMin
        {
            get { return new Vector2(itsAnchoredPosition.x - itsSizeDelta.x * itsPivot.x, itsAnchoredPosition.y - itsSizeDelta.y * itsPivot.y); }
            set
            {
                Vector2 o = offsetMin;
                float dx = value.x - o.x, dy = value.y - o.y;
                sizeDelta = new Vector2(itsSizeDelta.x - dx, itsSizeDelta.y - dy);
                anchoredPosition = new Vector2(itsAnchoredPosition.x + dx * (1f - itsPivot.x), itsAnchoredPosition.y + dy * (1f - itsPivot.y));
            }
        }
        public Vector2 offsetMax
        {
            get { return new Vector2(itsAnchoredPosition.x + itsSizeDelta.x * (1f - itsPivot.x), itsAnchoredPosition.y + itsSizeDelta.y * (1f - itsPivot.y)); }
            set
            {
                Vector2 o = offsetMax;
                float dx = value.x - o.x, dy = value.y - o.y;
                sizeDelta = new Vector2(itsSizeDelta.x + dx, itsSizeDelta.y + dy);
                anchoredPosition = new Vector2(itsAnchoredPosition.x + dx * itsPivot.x, itsAnchoredPosition.y + dy * itsPivot.y);
            }
        }

        public void SetInsetAndSizeFromParentEdge(Edge theEdge, float theInset, float theSize)
        {
            bool aVertical = theEdge == Edge.Top || theEdge == Edge.Bottom;
            bool anEnd = theEdge == Edge.Top || theEdge == Edge.Right;
            float anAnchor = anEnd ? 1f : 0f;
            float aPivot = aVertical ? itsPivot.y : itsPivot.x;
            float aPos = anEnd ? -theInset - theSize * (1f - aPivot) : theInset + theSize * aPivot;
            if (aVertical)
            {
                itsAnchorMin.y = anAnchor; itsAnchorMax.y = anAnchor; itsSizeDelta.y = theSize; itsAnchoredPosition.y = aPos;
            }
            else
            {
                itsAnchorMin.x = anAnchor; itsAnchorMax.x = anAnchor; itsSizeDelta.x = theSize; itsAnchoredPosition.x = aPos;
            }
            hasChanged = true;
        }

        public void SetSizeWithCurrentAnchors(Axis theAxis, float theSize)
        {
            Vector2 aParent = ParentSize;
            if (theAxis == Axis.Horizontal) itsSizeDelta.x = theSize - aParent.x * (itsAnchorMax.x - itsAnchorMin.x);
            else itsSizeDelta.y = theSize - aParent.y * (itsAnchorMax.y - itsAnchorMin.y);
            hasChanged = true;
        }

        /// <summary>
        /// This is private here, though Unity's GetLocalCorners is public.
        /// </summary>
        void GetLocalCorners(Vector3[] theCorners)
        {
            Rect r = rect;
            theCorners[0] = new Vector3(r.xMin, r.yMin, 0f);
            theCorners[1] = new Vector3(r.xMin, r.yMax, 0f);
            theCorners[2] = new Vector3(r.xMax, r.yMax, 0f);
            theCorners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public void GetWorldCorners(Vector3[] theCorners)
        {
            GetLocalCorners(theCorners);
            Matrix4x4 m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) theCorners[i] = m.MultiplyPoint3x4(theCorners[i]);
        }

        internal override void TakeOver(Transform theOld)
        {
            base.TakeOver(theOld);
            localPosition = theOld.itsLocalPosition;
        }
        internal override void CopyLocal(Transform theSource)
        {
            base.CopyLocal(theSource);
            if (theSource is RectTransform r)
            {
                itsAnchorMin = r.itsAnchorMin; itsAnchorMax = r.itsAnchorMax; itsPivot = r.itsPivot;
                itsSizeDelta = r.itsSizeDelta; itsAnchoredPosition = r.itsAnchoredPosition;
            }
        }
    }
}
