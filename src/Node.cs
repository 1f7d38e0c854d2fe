/*
 * A tree node identified by a Guid, with an optional parent ID, a deleted flag and an ordered
 * child list; it resolves its parent through a data store fetched at construction, so deletion is
 * inherited from ancestors.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Node
{
	public readonly Guid itsID;
	private Guid? itsParentID;
	private bool itsDeleted;
	protected TTDataStore itsDataStore;

	private List<Guid> itsChildren = new();
	/// <summary>
	/// Mirrors itsChildren so AddChild can skip duplicates without scanning the list; the two must
	/// change together.
	/// </summary>
	private HashSet<Guid> itsChildrenSet = new();

	public Node(Guid theID)
	{
		itsID = theID;
		itsDataStore = KGFAccessor.GetObject<TTDataStore>();
	}

	public void SetParent(Guid theID)
	{
		itsParentID = theID;
	}

	public void ClearParent()
	{
		itsParentID = null;
	}

	public void AddChild(Guid theID)
	{
		if (itsChildrenSet.Add(theID))
		{
			itsChildren.Add(theID);
		}
	}

	public void RemoveChild(Guid theNodeID)
	{
		itsChildren.Remove(theNodeID);
		itsChildrenSet.Remove(theNodeID);
	}

	public List<Guid> GetChildren()
	{
		// Returns the live list, so edits made by callers skip the duplicate check.
		return itsChildren;
	}

	public Guid? GetParent()
	{
		return itsParentID;
	}

    public void SetDeleted(bool theDeleted)
    {
        itsDeleted = theDeleted;
    }

    /// <summary>
    /// Walks up the parent chain. The node counts as deleted when its own flag is set or an
    /// ancestor is deleted.
    /// </summary>
    public bool GetIsDeleted()
	{
		if (itsParentID != null)
		{
			var aParent = itsDataStore.GetNode((Guid)itsParentID);

			// If the parent can't be resolved, only the node's own flag decides the result.
			if (aParent == null)
			{
				Debug.LogError("this shouldn't happen. couldn't resolve levelobject id" +
							   itsParentID);
			}
			else
			{
				return itsDeleted || aParent.GetIsDeleted();
			}
		}

		return itsDeleted;
	}
}
