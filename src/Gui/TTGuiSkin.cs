using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A named GUI skin: the colours of each control type. The art's colours are missing, so a skin
/// starts with plain greys and an orange toggle for every type.
/// </summary>
public class TTGuiSkin
{
    public enum eControlType
    {
        eButton,
        eToggleMenu
    }

    /// <summary>The colours of one control type, by state, for the control and for its icon.</summary>
    public class TTGuiControlStyle
    {
        public Color itsColorButtonNormal;
        public Color itsColorButtonDisabled;
        public Color itsColorButtonPressed;
        public Color itsColorButtonToggled;
        public Color itsColorButtonHover;
        public Color itsColorIconNormal;
        public Color itsColorIconDisabled;
        public Color itsColorIconPressed;
        public Color itsColorIconToggled;
        public Color itsColorIconHover;
    }

    private string itsName = "Default";
    private readonly Dictionary<eControlType, TTGuiControlStyle> itsStyles = new Dictionary<eControlType, TTGuiControlStyle>();

    public string GetName()
    {
        return itsName;
    }

    public void SetName(string theName)
    {
        itsName = theName;
    }

    /// <summary>Makes this the skin of every styled control.</summary>
    public void SetSelected()
    {
        KGFAccessor.GetObject<TTGuiSkinManager>().SelectSkin(this);
    }

    public TTGuiControlStyle GetControlStyle(eControlType theType)
    {
        TTGuiControlStyle aStyle;
        if (!itsStyles.TryGetValue(theType, out aStyle))
        {
            // The button colours must differ from each other: TTGuiControl.SetColor tells the
            // states apart by comparing them.
            aStyle = new TTGuiControlStyle
            {
                itsColorButtonNormal = new Color(0.2f, 0.2f, 0.2f, 0.8f),
                itsColorButtonDisabled = new Color(0.2f, 0.2f, 0.2f, 0.4f),
                itsColorButtonPressed = new Color(0.35f, 0.35f, 0.35f, 1f),
                itsColorButtonToggled = new Color(0.9f, 0.5f, 0.1f, 1f),
                itsColorButtonHover = new Color(0.27f, 0.27f, 0.27f, 0.9f),
                itsColorIconNormal = Color.white,
                itsColorIconDisabled = new Color(1f, 1f, 1f, 0.4f),
                itsColorIconPressed = Color.white,
                itsColorIconToggled = Color.white,
                itsColorIconHover = Color.white
            };
            itsStyles[theType] = aStyle;
        }
        return aStyle;
    }
}

/// <summary>Hands each control the style of its control type from the selected skin, and restyles them when another skin is selected.</summary>
public class TTGuiSkinManager : KGFObject
{
    private readonly List<TTGuiControl> itsControls = new List<TTGuiControl>();
    private TTGuiSkin itsSkin = new TTGuiSkin();

    public void RegisterControl(TTGuiControl theControl)
    {
        if (!itsControls.Contains(theControl))
            itsControls.Add(theControl);
    }

    public TTGuiSkin.TTGuiControlStyle GetControlStyle(TTGuiSkin.eControlType theType)
    {
        return itsSkin.GetControlStyle(theType);
    }

    public void SelectSkin(TTGuiSkin theSkin)
    {
        itsSkin = theSkin;
        itsControls.RemoveAll(c => c == null);
        foreach (TTGuiControl aControl in itsControls)
        {
            aControl.UpdateStyle(theSkin.GetControlStyle(aControl.itsControlType));
        }
    }
}
