/*
 * Shows a localized string in the attached Text. The key in itsText is resolved on Start and again
 * on every OnEnable. Nothing happens when the object has no Text component.
 */
using UnityEngine;
using UnityEngine.UI;

public class TTGuiText : KGFObject
{
    public string itsText;
    
    private Text itsLabel;
    
    protected override void Awake()
    {
        base.Awake();
        itsLabel = GetComponent<Text>();
    }

    void Start()
    {
        UpdateButtonText();
    }
    
    private void UpdateButtonText()
    {
        if (itsLabel != null)
        {
            itsLabel.text = LocalizationManager.GetLocalizedString(itsText);
        }
        
    }
    
    void OnEnable()
    {
        UpdateButtonText();
    }
}
