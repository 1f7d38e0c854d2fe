using UnityEngine;

/// <summary>A learning-mode tip: localisation keys of its title and text, and its picture.</summary>
public class TTLearningModeEntry : MonoBehaviour
{
    public string itsTitleKey;
    public string itsDescriptionKey;
    public Sprite itsImage;

    /// <summary>Shows this tip in the learning-mode panel.</summary>
    public void ApplyValues()
    {
        KGFAccessor.GetObject<TTGuiLearningModePanel>().Init(itsImage,
            LocalizationManager.GetLocalizedString(itsTitleKey), LocalizationManager.GetLocalizedString(itsDescriptionKey));
    }
}
