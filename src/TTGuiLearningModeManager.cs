/// <summary>
/// Keeps a default learning mode entry; ApplyDefaultMessage applies its values and needs the entry
/// to be assigned.
/// </summary>
public class TTGuiLearningModeManager : KGFObject
{
    public TTLearningModeEntry itsLearningModeEntryDefault = null;

    private void Start()
    {
    }

    public void ApplyDefaultMessage()
    {
        itsLearningModeEntryDefault.ApplyValues();
    }
}
