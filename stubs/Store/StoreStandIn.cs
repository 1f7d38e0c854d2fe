// Stands in for the app store behind Unity IAP: it answers "not purchased". Only a test's own call
// records a purchase.
public static partial class StoreStandIn
{
    static bool itsProPurchased;

    public static bool IsProPurchased => itsProPurchased;

    public static void SetPurchasedForTest(bool thePurchased)
    {
        itsProPurchased = thePurchased;
    }
}
