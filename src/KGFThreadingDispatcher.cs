using System;
using System.Collections.Generic;

namespace KGF.Threading
{
    /// <summary>
    /// Queue of deferred actions keyed by Guid; the owner runs one per call of ProcessOneCommand,
    /// oldest first. Dispatching an id that is already queued keeps its place and takes the new action.
    /// </summary>
    public class Dispatcher
    {
        LinkedList<Guid> itsOrder = new LinkedList<Guid>();
        Dictionary<Guid, Action> itsActions = new Dictionary<Guid, Action>();

        public void Dispatch(Guid theID, Action theAction)
        {
            if (!itsActions.ContainsKey(theID))
            {
                itsOrder.AddLast(theID);
            }
            itsActions[theID] = theAction;
        }

        public void ClearDispatch(Guid theID)
        {
            if (itsActions.Remove(theID))
            {
                itsOrder.Remove(theID);
            }
        }

        public void ProcessOneCommand()
        {
            if (itsOrder.Count == 0)
            {
                return;
            }
            Guid aID = itsOrder.First.Value;
            itsOrder.RemoveFirst();
            Action aAction = itsActions[aID];
            itsActions.Remove(aID);
            aAction?.Invoke();
        }
    }
}
