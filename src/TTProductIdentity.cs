/// <summary>
/// What this build of the product offers. Pro is a purchase: the store's answer plus the IsPro
/// switch that only a buyer can turn on (TTGlobals.GetIsPro).
/// </summary>
public static class TTProductIdentity
{
    internal static bool HasPurchase => StoreStandIn.IsProPurchased;

    public static bool HasProEntitlement => TTGlobals.GetIsPro();

    public static bool ShowProUI => HasProEntitlement;

    // This product ships without the debug console, so its forced Pro unlock stays closed.
    public static bool HasDebugConsole => false;
}
