// Stand-in for UnityEngine.UI graphics (Graphic, MaskableGraphic, Image, RawImage, Text) and Canvas, CanvasRenderer, CanvasGroup, Font.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public partial class Font : Object
    {
        public Font() { }
        public Font(string theName) { name = theName; }
    }

    public partial class CanvasRenderer : Component
    {
        public bool hasMoved { get; internal set; }
        public bool cull { get; set; }
    }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
        public int sortingOrder;
        public Canvas rootCanvas
        {
            get
            {
                Canvas aRoot = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas aCanvas = t.GetComponent<Canvas>();
                    if (aCanvas != null) aRoot = aCanvas;
                }
                return aRoot;
            }
        }
    }

    public partial class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
        public bool ignoreParentGroups;
    }
}

namespace UnityEngine.UI
{
    public abstract partial class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget = true;
        public virtual Material material { get; set; }
        /// <summary>
        /// This stub returns null; Unity's Graphic returns its default white texture.
        /// </summary>
        public virtual Texture mainTexture { get { return null; } }
        public RectTransform rectTransform { get { return transform as RectTransform ?? GetComponent<RectTransform>(); } }
        public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }
        public CanvasRenderer canvasRenderer
        {
            get
            {
                CanvasRenderer aRenderer = GetComponent<CanvasRenderer>();
                return aRenderer != null ? aRenderer : gameObject.AddComponent<CanvasRenderer>();
            }
        }
    }

    public abstract partial class MaskableGraphic : Graphic, IClippable
    {
        internal Rect itsClipRect;
        internal bool itsClipRectValid;
        public virtual void SetClipRect(Rect theClipRect, bool theValidRect) { itsClipRect = theClipRect; itsClipRectValid = theValidRect; }
        public virtual void Cull(Rect theClipRect, bool theValidRect)
        {
            // The graphic's local rect is tested against the clip rect as it stands here; Unity
            // first maps the graphic's corners into root canvas space.
            canvasRenderer.cull = !theValidRect || !rectTransform.rect.Overlaps(theClipRect, true);
        }
        GameObject IClippable.gameObject { get { return gameObject; } }
        protected override void OnEnable() { base.OnEnable(); MaskUtilities.GetRectMaskForClippable(this)?.AddClippable(this); }
        protected override void OnDisable() { base.OnDisable(); MaskUtilities.GetRectMaskForClippable(this)?.RemoveClippable(this); }
    }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type = Type.Simple;
        public override Texture mainTexture { get { return sprite != null ? sprite.texture : null; } }
    }

    public partial class RawImage : MaskableGraphic
    {
        public Texture texture;
        public override Texture mainTexture { get { return texture; } }
    }

    public partial class Text : MaskableGraphic
    {
        [SerializeField] string m_Text = "";
        public virtual string text { get { return m_Text; } set { m_Text = value ?? ""; } }
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
        public bool resizeTextForBestFit;
        // Estimates: half a font size per character, 1.2 font sizes per line.
        public virtual float preferredWidth
        {
            get
            {
                int aLongest = 0;
                foreach (string aLine in m_Text.Split('\n')) aLongest = Math.Max(aLongest, aLine.Length);
                return aLongest * fontSize * 0.5f;
            }
        }
        public virtual float preferredHeight { get { return m_Text.Split('\n').Length * fontSize * 1.2f; } }
    }
}
