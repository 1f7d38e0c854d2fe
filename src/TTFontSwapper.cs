/*
 * Sets the TMP_Text on this object to a font asset chosen by the language setting. Arabic, all
 * three Chinese values, Japanese, Korean, and Russian or Ukrainian each get their own asset, and
 * every other language gets the Latin one. The check runs on every enable and can be called again
 * after the language changes.
 */
using TMPro;
using UnityEngine;

[RequireComponent(typeof(TMP_Text))]
public class TTFontSwapper : MonoBehaviour
{
    [SerializeField] private TMP_FontAsset _latinFontAsset;
    [SerializeField] private TMP_FontAsset _arabicFontAsset;
    [SerializeField] private TMP_FontAsset _chineseFontAsset;
    [SerializeField] private TMP_FontAsset _cyrillicFontAsset;
    [SerializeField] private TMP_FontAsset _japaneseFontAsset;
    [SerializeField] private TMP_FontAsset _koreanFontAsset;
    
    private TMP_Text _text;
    
    public void CheckFontStatus() {
        SystemLanguage currentLanguage = TTGlobals.GetSettingLanguage();
        
        switch (currentLanguage) {
            case SystemLanguage.Arabic:
                SetFont(_arabicFontAsset);
                break;
            // The or pattern matches any of the three Chinese language values.
            case SystemLanguage.ChineseTraditional or SystemLanguage.ChineseSimplified or SystemLanguage.Chinese:
                SetFont(_chineseFontAsset);
                break;
            case SystemLanguage.Japanese:
                SetFont(_japaneseFontAsset);
                break;
            case SystemLanguage.Korean:
                SetFont(_koreanFontAsset);
                break;
            case SystemLanguage.Russian or SystemLanguage.Ukrainian:
                SetFont(_cyrillicFontAsset);
                break;
            default:
                SetFont(_latinFontAsset);
                break;
        }
    }

    private void SetFont(TMP_FontAsset font) {
        if (!_text)
            _text = GetComponent<TMP_Text>();
        // If the chosen asset is unassigned, the Unity bool conversion is false and the Latin
        // asset is used instead.
        _text.font = font ? font : _latinFontAsset;
    }

    private void OnEnable() {
        _text = GetComponent<TMP_Text>();
        CheckFontStatus();
    }
}
