using UnityEngine;

public static partial class TTMainScene
{
    // The settings side of the scene: the purchase manager (found by KGFAccessor and, as
    // IIAPManager, by Locator) and the locale of the stored language.
    static partial void LoadManagers()
    {
        new GameObject("TTIAPManager").AddComponent<TTIAPManager>();
        TTGlobals.SelectLocale(TTGlobals.GetSettingLanguage());
    }
}
