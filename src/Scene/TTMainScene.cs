/// <summary>
/// The main scene, built in code: each area adds its objects in its own partial file, in this
/// order; then every object gets Initialize before the first frame's Start batch.
/// </summary>
public static partial class TTMainScene
{
    public static void Load()
    {
        Locator.Clear();
        TTLifecycle.Install();
        LoadManagers();
        LoadDecks();
        LoadModel();
        JoinScreenshot();
        LoadNetwork();
        LoadOutput();
        LoadGui();
        LoadMenus();
        LoadInspectors();
        TTLifecycle.InitializeAll();
    }

    static partial void LoadManagers();
    static partial void LoadDecks();
    static partial void LoadModel();
    static partial void LoadNetwork();
    static partial void LoadOutput();
    static partial void LoadGui();
    static partial void LoadMenus();
    static partial void LoadInspectors();
}
