/*
 * A node that keeps a fixed array of child IDs; building it makes each child it can resolve name
 * the group as its parent.
 */
using System;
using UnityEngine;

internal class Group : Node
{
	private readonly Guid[] itsChildNodes;

	public Group(Guid theID, Guid[] theChildNodes) : base(theID)
	{
		itsChildNodes = theChildNodes;
		for (var i = 0; i < itsChildNodes.Length; i++)
		{
			var aChild = itsDataStore.GetNode(itsChildNodes[i]);

			if (aChild == null)
			{
				Debug.LogWarning($"[Group] Child node {itsChildNodes[i]} not found during group creation {itsID}");
				// Missing children stay in the array but get no parent.
				continue;
			}

			aChild.SetParent(itsID);
		}
	}

	public Guid[] GetChildNodes()
	{
		return itsChildNodes;
	}
}
