using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// InputField that raises an event when its content is submitted.
/// </summary>
public class TTGuiInputField : InputField {
	public Action EventSubmit;

	/// <summary>
	/// EventSubmit fires after the base InputField has handled the submit.
	/// </summary>
	public override void OnSubmit(BaseEventData eventData) {
		base.OnSubmit(eventData);
		if (EventSubmit != null) {
			EventSubmit();
		}
	}
}
