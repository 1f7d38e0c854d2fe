/// <summary>
/// Empty serializable class with no fields or methods, open for subclassing.
/// </summary>
[System.Serializable]
public class TTAnimationKeyFrameBase
{

}
