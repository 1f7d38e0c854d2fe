using UnityEngine;

/// <summary>The default learning-mode tip: the learning-mode panel's own tip for the mode that is on.</summary>
public class TTLearningModeEntry : MonoBehaviour
{
    /// <summary>Shows this tip in the learning-mode panel.</summary>
    public void ApplyValues()
    {
        KGFAccessor.GetObject<TTGuiLearningModePanel>().ResetToDefaultValues();
    }
}
