/*
 * Keeps a looping clock that advances by frame time and wraps at 100. Every itsSyncInterval
 * seconds the host broadcasts it, and every receiver overwrites its own clock with the value it
 * gets. Initialize must run before UpdateMethod, because it resolves the network objects used
 * there.
 */
using UnityEngine;

public class TTTimeManager : KGFObject, IInitializable, ITickable
{
    public int itsSyncInterval = 10;

    private INetwork itsNetwork;
    private TTNetworkClient itsNetworkClient;
    private float itsLastSyncTime;

    private float itsTime;

    public void Initialize()
    {
        itsNetwork = Locator.Resolve<INetwork>();
        itsNetworkClient = KGFAccessor.GetObject<TTNetworkClient>();
        itsNetworkClient.EventReceivedMessageTimeSync += HandleEventReceivedTimeSync;
    }

    public void UpdateMethod()
    {
        itsTime += Time.deltaTime;
        //Prevent floating point arthmetic errors from happening over long durations of time.
        itsTime %= 100f;

        // Example: with an interval of 10, a last sync at 0 and Time.time at 10.5, a sync fires
        // now and the next one is due after 20.5.
        if (Time.time > itsLastSyncTime + itsSyncInterval)
        {
            itsLastSyncTime = Time.time;
            if (itsNetwork.GetNetworkType() == TTNetwork.eNetworkType.eHost)
            {
                itsNetworkClient.SendTimeSync(itsTime);
            }
        }
    }

    public void SetTime(float theTime)
    {
        itsTime = theTime;
    }

    public float GetTime()
    {
        return itsTime;
    }

    private void HandleEventReceivedTimeSync(TTNetworkMessageFloat theMessage)
    {
        SetTime(theMessage.itsFloat);
    }
}
