// Stand-in for UnityEngine.UI graphics (Graphic, MaskableGraphic, Image, RawImage, Text) and Canvas, CanvasRenderer, CanvasGroup, Font.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public partial class Font : Object
    {
        public Font() { }
        public Font(string theName) { name = theName; }
    }

    public partial class CanvasRenderer : Component
    {
        public bool hasMoved { get; internal set; }
        public bool cull { get; set; }
        public void SetAlpha(float theAlpha) { itsAlpha = theAlpha; }
        public float GetAlpha() { return itsAlpha; }
        float itsAlpha = 1f;
    }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
        public int sortingOrder;
        public bool overrideSorting;
        public float scaleFactor = 1f;
        public bool isRootCanvas
        {
            get { Transform aParent = transform.parent; return aParent == null || aParent.GetComponentInParent<Canvas>() == null; }
        }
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
        public Rect pixelRect { get { return new Rect(0f, 0f, Screen.width, Screen.height); } }
        public static void ForceUpdateCanvases() { }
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
        [SerializeField] Color m_Color = Color.white;
        public virtual Color color { get { return m_Color; } set { m_Color = value; SetVerticesDirty(); } }
        public bool raycastTarget = true;
        public virtual Material material { get; set; }
        public virtual Material materialForRendering { get { return material; } }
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
        public virtual void SetAllDirty() { SetVerticesDirty(); SetMaterialDirty(); SetLayoutDirty(); }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public virtual void SetLayoutDirty() { }
        public void CrossFadeColor(Color theTarget, float theDuration, bool theIgnoreTimeScale, bool theUseAlpha) { color = theTarget; }
        public void CrossFadeAlpha(float theAlpha, float theDuration, bool theIgnoreTimeScale) { canvasRenderer.SetAlpha(theAlpha); }
    }

    public abstract partial class MaskableGraphic : Graphic, IClippable
    {
        public bool maskable = true;
        internal Rect itsClipRect;
        internal bool itsClipRectValid;
        public virtual void SetClipRect(Rect theClipRect, bool theValidRect) { itsClipRect = theClipRect; itsClipRectValid = theValidRect; }
        public virtual void Cull(Rect theClipRect, bool theValidRect)
        {
            canvasRenderer.cull = !theValidRect || !rectTransform.rect.Overlaps(theClipRect, true);
        }
        public virtual void RecalculateClipping() { }
        GameObject IClippable.gameObject { get { return gameObject; } }
        public virtual void SetClipSoftness(Vector2 theClipSoftness) { }
        protected override void OnEnable() { base.OnEnable(); MaskUtilities.GetRectMaskForClippable(this)?.AddClippable(this); }
        protected override void OnDisable() { base.OnDisable(); MaskUtilities.GetRectMaskForClippable(this)?.RemoveClippable(this); }
    }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Sprite sprite;
        public Sprite overrideSprite { get { return itsOverrideSprite != null ? itsOverrideSprite : sprite; } set { itsOverrideSprite = value; } }
        Sprite itsOverrideSprite;
        public Type type = Type.Simple;
        public FillMethod fillMethod = FillMethod.Radial360;
        public int fillOrigin;
        public bool fillClockwise = true;
        public bool fillCenter = true;
        public bool preserveAspect;
        float itsFillAmount = 1f;
        public float fillAmount { get { return itsFillAmount; } set { itsFillAmount = Mathf.Clamp01(value); } }
        public override Texture mainTexture { get { return sprite != null ? sprite.texture : null; } }
        public void SetNativeSize() { }
    }

    public partial class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
        public override Texture mainTexture { get { return texture; } }
    }

    public partial class Text : MaskableGraphic
    {
        [SerializeField] string m_Text = "";
        public virtual string text { get { return m_Text; } set { m_Text = value ?? ""; } }
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize = 10;
        public int resizeTextMaxSize = 40;
        public float lineSpacing = 1f;
        public bool supportRichText = true;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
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
        public virtual float preferredHeight { get { return m_Text.Split('\n').Length * fontSize * 1.2f * lineSpacing; } }
    }

    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}
