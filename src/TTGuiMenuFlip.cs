using UnityEngine;

/// <summary>
/// Counts the open menu panels. In left-handed mode the whole canvas is mirrored; an open menu
/// keeps its reading direction through TTGuiMenuFlipFreeze.
/// </summary>
public static class TTGuiMenuFlip
{
    public static int OpenMenus { get; private set; }

    public static void NoteMenuOpened()
    {
        OpenMenus++;
    }

    // Panels that start active are closed at the start without having been opened.
    public static void NoteMenuClosed()
    {
        OpenMenus = Mathf.Max(0, OpenMenus - 1);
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
