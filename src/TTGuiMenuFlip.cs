using UnityEngine;

/// <summary>
/// Told by TTGuiMenuManager when a menu panel opens or closes; nothing in this version reads a count
/// of them. In left-handed mode the whole canvas is mirrored; an open menu keeps its reading
/// direction through TTGuiMenuFlipFreeze.
/// </summary>
public static class TTGuiMenuFlip
{
    public static void NoteMenuOpened()
    {
    }

    public static void NoteMenuClosed()
    {
    }
}

/// <summary>Undoes the canvas mirror on its menu panel, so that the menu reads as usual.</summary>
public class TTGuiMenuFlipFreeze : MonoBehaviour
{
    void LateUpdate()
    {
        float aSign = transform.parent != null && transform.parent.lossyScale.x < 0 ? -1f : 1f;
        Vector3 aScale = transform.localScale;
        if (Mathf.Sign(aScale.x) != aSign)
            transform.localScale = new Vector3(aSign * Mathf.Abs(aScale.x), aScale.y, aScale.z);
    }
}
