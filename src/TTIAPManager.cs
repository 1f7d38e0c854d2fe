using UnityEngine;

public interface IIAPManager
{
    bool IsPurchasedPro { get; }
}

/// <summary>
/// The in-app purchase manager: answers whether Pro was bought, as the store reports it.
/// </summary>
public class TTIAPManager : KGFObject, IIAPManager
{
    public bool IsPurchasedPro => TTProductIdentity.HasPurchase;

    protected override void KGFAwake()
    {
        base.KGFAwake();
        Locator.Register<IIAPManager>(this);
    }

    // The forced unlock belongs to the debug console, which this product does not have.
    public void SetForcedProUnlock(bool theUnlock)
    {
        Debug.LogWarning("[TTIAPManager] Forced Pro unlock (" + theUnlock + ") ignored: there is no debug console.");
    }
}
