using UnityEngine;

public static partial class TTMainScene
{
    // The deck list, its v1.0 converter and the deck and file store. They come before the model,
    // the output and the GUI, whose objects look the file store up when they are made.
    static partial void LoadDecks()
    {
        new GameObject("TTDeckList").AddComponent<TTDeckList>();
        new GameObject("TTDeckConverter").AddComponent<TTDeckConverter>();
        new GameObject("TTFileIO").AddComponent<TTFileIO>();
    }

    // The meta panel's screenshot request reaches the snapshot manager, which writes the PNG to
    // the media folder; call after LoadModel.
    static void JoinScreenshot()
    {
        KGFAccessor.GetObject<TTData>().EventCaptureScreenshot += KGFAccessor.GetObject<TTSnapshotManager>().CreateScreenshot;
    }
}
