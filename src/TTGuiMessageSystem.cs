/*
 * Shows a queue of banner messages (text, picture, optional yes/no buttons, optional progress bar)
 * that slide down from the top edge and back. Messages enter through the Add methods or their
 * static wrappers, which resolve the instance through KGFAccessor. They are localized, optionally
 * colored and appended to itsMessageQueue. Calls made before OnGuiStarted are stored and replayed
 * once it runs. Repeated calls to UpdateMethod show the queue head when nothing is current, move
 * the banner between two host panels depending on the lock-controls panel, refresh layout and
 * drive the progress bar. Coroutines animate the vertical inset, and CompleteMessage ends a banner
 * by removing the queue head so that the next update shows the following one. Transfer events from
 * the LAN client, the Photon manager and the cloud transfer feed one shared batch-progress banner
 * keyed by message Guid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

public class TTGuiMessageSystem : TTGuiControl, IInitializable, IMessageSystem, ITickable
{
	/// <summary>
	/// Cached in OnGuiStarted; this is the object that UpdateMethod re-parents between itsPanel and
	/// itsPanel2.
	/// </summary>
	private GameObject itsGameObject;

	public RectTransform itsPanel;

	/// <summary>
	/// Host panel used while the lock-controls panel is active; OnGuiStarted parks it above the top
	/// edge by its own 85 height.
	/// </summary>
	public RectTransform itsPanel2;

	/// <summary>
	/// Seconds taken by each slide-in and each slide-out.
	/// </summary>
	public float itsDurationMessage = 1f;

	private TTGuiMenuManager itsMenuManager;

	private TTGuiPanelInputResolution itsPanelCustomInputResolution;

	private ISpriteManager itsSpriteManager;

	public TTGuiButton itsButtonYes;

	public TTGuiButton itsButtonNo;

	public TTGuiControl itsLine1;

	public TTGuiControl itsLine2;

	public RectTransform itsProgressBar;

	public GameObject itsProgressBarContainer;

	/// <summary>
	/// Index 0 is the banner on screen or next to be shown; entries leave only through
	/// CompleteMessage and PruneProgressBarMessages.
	/// </summary>
	private List<TTGuiMessage> itsMessageQueue = new List<TTGuiMessage>();

	/// <summary>
	/// Banner width computed by RefreshVisibility; the progress bar reaches this width at progress
	/// 1.
	/// </summary>
	private float itsProgressControlWidth;

	/// <summary>
	/// Stays null until OnGuiStarted, and DeferUntilGuiStarted uses that null as its "GUI not
	/// started yet" test.
	/// </summary>
	private TTData itsData;

	private ZALTATRAClient itsTCPClient;

	public PhotonManager itsPhotonManager;

	private IGuiRoot itsTTGui;

	private GameObject itsPanelLockControls;

	public RawImage itsPicture;

	private List<Action> itsPendingBeforeGuiStart;

	/// <summary>
	/// Slide target as a top inset; the banner animates between itsAnimationStartPosition (0 unless
	/// changed) and this value.
	/// </summary>
	private float itsAnimationDistance = 85f;

	private float itsAnimationStartPosition;

	/// <summary>
	/// Progress of each large transfer sharing the batch banner, keyed by message Guid; the banner
	/// shows the mean of the values.
	/// </summary>
	private Dictionary<Guid, float> itsBatchTransferProgress = new Dictionary<Guid, float>();

	/// <summary>
	/// Set by ShowMessage and cleared by CompleteMessage; non-null means the queue head is on
	/// screen.
	/// </summary>
	private TTGuiMessage itsMessageCurrent;

	/// <summary>
	/// Set when AddMessage starts dismissing a button banner so that later adds do not start a
	/// second dismissal; cleared in CompleteMessage.
	/// </summary>
	private bool itsCompleting;

	/// <summary>
	/// Lock state seen on the previous update, used to detect the moment the lock panel turns on.
	/// </summary>
	private bool itsWasPanelLocked;

	/// <summary>
	/// True from the start of a dismissal until CompleteMessage; blocks re-parenting and repeated
	/// delayed dismissals.
	/// </summary>
	private bool itsDismissing;

	private TTGuiMessage itsBatchTransferMessage;

	/// <summary>
	/// The one show or slide-out coroutine that may be running; it is stopped before another is
	/// started so two animations never drive the position at once.
	/// </summary>
	private Coroutine _messageCoroutine;

	public event Action EventMessageStatusChanged;

	public event Action EventMessageComplete;

	public void Initialize()
	{
		// Makes this instance resolvable as IMessageSystem through Locator.
		Locator.Register<IMessageSystem>(this);
	}

	public override void OnGuiStarted()
	{
		// Resolves dependencies and subscribes to data, transfer and button events; assigning
		// itsData here is what ends deferral of Add calls.
		base.OnGuiStarted();
		itsGameObject = base.gameObject;
		itsButtonYes.EventTap += HandleEventButtonYesTap;
		itsButtonNo.EventTap += HandleEventButtonNoTap;
		itsSpriteManager = Locator.Resolve<ISpriteManager>();
		itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();
		itsPanelCustomInputResolution = KGFAccessor.GetObject<TTGuiPanelInputResolution>();
		itsData = KGFAccessor.GetObject<TTData>();
		itsData.EventFullScreenStart += HandleEventFullscreenStart;
		itsData.EventFullScreenEnd += HandleEventFullscreenEnd;
		itsData.EventGuiModeChanged += HandleEventGuiModeChanged;
		itsData.EventSelectEnd += HandleEventSelectEnd;
		itsTCPClient = KGFAccessor.GetObject<ZALTATRAClient>();
		itsTCPClient.EventStartReceivingData += HandleEventStartReceivingDataUsingLAN;
		itsTCPClient.EventReceivingDataProgress += HandleEventDataProgress;
		itsTCPClient.EventSendingDataProgress += HandleEventDataProgress;
		itsPhotonManager.EventStartReceivingData += HandleEventStartReceivingDataUsingPhoton;
		itsPhotonManager.EventReceivingDataProgress += HandleEventDataProgress;
		itsPhotonManager.EventSendingDataProgress += HandleEventDataProgress;
		itsPhotonManager.EventTransferFailed += HandleEventTransferFailed;
		TTCloudTransfer aCloudTransfer = KGFAccessor.GetObject<TTCloudTransfer>();
		// The cloud transfer object may be absent, so its events are wired only when it is found.
		if (aCloudTransfer != null)
		{
			aCloudTransfer.EventStartReceivingData += HandleEventStartReceivingDataUsingPhoton;
			aCloudTransfer.EventReceivingDataProgress += HandleEventDataProgress;
			aCloudTransfer.EventSendingDataProgress += HandleEventDataProgress;
			aCloudTransfer.EventTransferFailed += HandleEventTransferFailed;
		}
		itsTTGui = Locator.Resolve<IGuiRoot>();
		itsPanelLockControls = itsTTGui.GetPanelLockControls();
		// Parks the lock-mode host panel above the top edge (inset -85, height 85).
		itsPanel2.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, -85f, 85f);
		// This must run before the deferred calls are replayed. CompleteMessage removes the head of
		// the queue, so running it afterwards would drop the first deferred message.
		CompleteMessage();
		if (itsPendingBeforeGuiStart != null)
		{
			// The list is detached before the replay, so the field is already null while the
			// deferred Add calls run; itsData is set by now, so none of them defers again.
			List<Action> aPending = itsPendingBeforeGuiStart;
			itsPendingBeforeGuiStart = null;
			foreach (Action item in aPending)
			{
				item();
			}
		}
	}

	/// <summary>
	/// Returns false when the GUI has started, so the caller proceeds; otherwise it stores the call
	/// for OnGuiStarted and returns true so the caller returns early.
	/// </summary>
	private bool DeferUntilGuiStarted(Action theCall)
	{
		if (itsData != null)
		{
			return false;
		}
		(itsPendingBeforeGuiStart ?? (itsPendingBeforeGuiStart = new List<Action>())).Add(theCall);
		return true;
	}

	private void HandleEventStartReceivingDataUsingPhoton(int theDataSize, Guid theMessageGuid)
	{
		HandleEventStartReceivingData(theDataSize, theMessageGuid, theUsingPhoton: true);
	}

	private void HandleEventStartReceivingDataUsingLAN(int theDataSize, Guid theMessageGuid)
	{
		HandleEventStartReceivingData(theDataSize, theMessageGuid, theUsingPhoton: false);
	}

	/// <summary>
	/// Transfers at or below the size threshold for their channel get no banner. A larger one is
	/// tracked at progress 0 and joins the batch banner if that banner is still queued, which
	/// lowers the shown mean (one transfer at 0.5 plus a new one at 0 shows 0.25). Otherwise a new
	/// Wi-Fi banner is created with its progress bar on and queued.
	/// </summary>
	private void HandleEventStartReceivingData(int theDataSize, Guid theMessageGuid, bool theUsingPhoton)
	{
		if (theDataSize <= TTGlobals.GetByteCountToShowTransferMessage(theUsingPhoton))
		{
			return;
		}
		itsBatchTransferProgress[theMessageGuid] = 0f;
		if (itsBatchTransferMessage != null && itsMessageQueue.Contains(itsBatchTransferMessage))
		{
			itsBatchTransferMessage.SetProgress(GetBatchProgress());
			itsBatchTransferMessage.SetShowProgressBar(theShow: true);
			return;
		}
		TTGuiMessage aMessage = new TTGuiMessage();
		aMessage.itsTexture = itsSpriteManager.GetSpriteWlan().texture;
		aMessage.itsMessageGuid = theMessageGuid;
		aMessage.itsMessage = "MSG_ReceivingContent";
		aMessage.SetShowProgressBar(theShow: true);
		itsBatchTransferMessage = aMessage;
		AddMessageStatic(aMessage);
	}

	/// <summary>
	/// An empty Guid is ignored. A batch-tracked Guid updates its entry and the banner mean; an
	/// entry at 1 or more is then removed, and when none remain the batch reference is dropped so
	/// the next large transfer creates a new banner. Any other Guid updates every queued message
	/// carrying that Guid.
	/// </summary>
	private void HandleEventDataProgress(string theIP, float theProgress, Guid theMessageGuid)
	{
		if (theMessageGuid == Guid.Empty)
		{
			return;
		}
		if (itsBatchTransferProgress.ContainsKey(theMessageGuid))
		{
			itsBatchTransferProgress[theMessageGuid] = theProgress;
			if (itsBatchTransferMessage != null)
			{
				itsBatchTransferMessage.SetProgress(GetBatchProgress());
				if (theProgress >= 1f)
				{
					itsBatchTransferProgress.Remove(theMessageGuid);
				}
				if (itsBatchTransferProgress.Count == 0)
				{
					itsBatchTransferMessage = null;
				}
			}
			return;
		}
		foreach (TTGuiMessage item in itsMessageQueue)
		{
			if (item.itsMessageGuid == theMessageGuid)
			{
				item.SetProgress(theProgress);
			}
		}
	}

	/// <summary>
	/// With no tracked transfers this returns 1, a full bar; otherwise the plain mean, e.g. 1.0 and
	/// 0.4 give 0.7.
	/// </summary>
	private float GetBatchProgress()
	{
		if (itsBatchTransferProgress.Count == 0)
		{
			return 1f;
		}
		float aSum = 0f;
		foreach (KeyValuePair<Guid, float> item in itsBatchTransferProgress)
		{
			aSum += item.Value;
		}
		return aSum / itsBatchTransferProgress.Count;
	}

	/// <summary>
	/// An unknown Guid is ignored; otherwise the failed transfer is dropped from the mean, and the
	/// batch reference is cleared when it was the last one.
	/// </summary>
	private void HandleEventTransferFailed(Guid theMessageGuid)
	{
		if (!itsBatchTransferProgress.Remove(theMessageGuid))
		{
			return;
		}
		if (itsBatchTransferProgress.Count == 0)
		{
			itsBatchTransferMessage = null;
		}
		else if (itsBatchTransferMessage != null)
		{
			itsBatchTransferMessage.SetProgress(GetBatchProgress());
		}
	}

	public bool GetIsShowingMessage()
	{
		return itsMessageCurrent != null;
	}

	public bool ContainsMessage(TTGuiMessage theMessage)
	{
		return itsMessageQueue.Contains(theMessage);
	}

	private void HandleEventFullscreenStart(bool theShowCloseButton)
	{
		// Fullscreen hides the normal host panel above the top edge.
		itsPanel.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, -85f, 85f);
	}

	private void HandleEventFullscreenEnd()
	{
		RefreshVisibility();
	}

	private void HandleEventGuiModeChanged(bool theVacuumLayers)
	{
		RefreshVisibility();
	}

	private void HandleEventSelectEnd()
	{
		RefreshVisibility();
	}

	/// <summary>
	/// Vertical placement: in animation mode with no selection active, the panel sits at top inset
	/// 0; otherwise it is parked at -85. Horizontally, the canvas width is the reference height
	/// times the screen aspect. For example, with reference height 1080 on a 1920x1080 screen the
	/// width is 1920; with the GUI active, no lock and animation mode, the left inset is 510 and
	/// the margin 170, which gives a 1240 banner.
	/// </summary>
	private void RefreshVisibility()
	{
		if (TTProductIdentity.HasProEntitlement)
		{
			if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation && !itsData.GetSelectActive())
			{
				itsPanel.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 0f, 85f);
			}
			else
			{
				itsPanel.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, -85f, 85f);
			}
		}
		else if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation && !itsData.GetSelectActive())
		{
			itsPanel.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 0f, 85f);
		}
		else
		{
			itsPanel.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, -85f, 85f);
		}
		float aScreenAspect = (float)Screen.width / (float)Screen.height;
		float aCanvasWidth = itsCanvasScaler.referenceResolution.y * aScreenAspect;
		float aLeftInset = 510f;
		float aAnimationMargin = 0f;
		if (itsData.GetGuiMode() == TTData.eGuiMode.eAnimation && !itsPanelLockControls.activeInHierarchy)
		{
			aAnimationMargin = 170f;
		}
		// With the GUI hidden or the controls locked, the banner spans from the left edge.
		if (!itsTTGui.GetIsGuiActive() || itsPanelLockControls.activeInHierarchy)
		{
			aLeftInset = 0f;
		}
		float aBannerWidth = aCanvasWidth - aLeftInset - aAnimationMargin;
		// Stored so UpdateMethod can scale the progress bar to the same width.
		itsProgressControlWidth = aBannerWidth;
		itsPanel.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, aLeftInset, aBannerWidth);
	}

	protected override void HandleSettingChanged(TTSetting theSetting)
	{
		base.HandleSettingChanged(theSetting);
	}

	private void HandleScreenResized()
	{
		// The resize event can arrive before itsData or the canvas scaler is available, and
		// RefreshVisibility needs both.
		if (!(itsData == null) && !(itsCanvasScaler == null))
		{
			RefreshVisibility();
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		// Subscribed here and removed in OnDisable, so a disabled control gets no resize
		// callbacks.
		TTScreenResizeNotifier.EventScreenResized += HandleScreenResized;
	}

	protected override void OnDisable()
	{
		TTScreenResizeNotifier.EventScreenResized -= HandleScreenResized;
		base.OnDisable();
	}

	/// <summary>
	/// The yes and no buttons are shown only for the current banner, which is the queue head, so
	/// index 0 is the banner whose button was tapped.
	/// </summary>
	private void HandleEventButtonYesTap(object theObject, PointerEventData theData)
	{
		itsMessageQueue[0].itsEventYes();
		DismissMessage();
	}

	private void HandleEventButtonNoTap(object theObject, PointerEventData theData)
	{
		itsMessageQueue[0].itsEventNo();
		DismissMessage();
	}

	/// <summary>
	/// Clamped cubic ease-out: t = 0.5 gives 1 - 0.5^3 = 0.875, so most of the movement happens
	/// early.
	/// </summary>
	private static float EaseOutCubic(float t)
	{
		if (t <= 0f)
		{
			return 0f;
		}
		if (t >= 1f)
		{
			return 1f;
		}
		float aRemaining = 1f - t;
		return 1f - aRemaining * aRemaining * aRemaining;
	}

	/// <summary>
	/// Reports an eased value each frame until duration has elapsed, then reports to once more so
	/// the final position is exact. A duration of 0 or less skips the loop and jumps straight to
	/// the end.
	/// </summary>
	private IEnumerator AnimateValue(float from, float to, float duration, Action<float> onUpdate)
	{
		float elapsed = 0f;
		while (elapsed < duration)
		{
			elapsed += Time.deltaTime;
			float t = EaseOutCubic(Mathf.Clamp01(elapsed / duration));
			onUpdate(Mathf.Lerp(from, to, t));
			yield return null;
		}
		onUpdate(to);
	}

	/// <summary>
	/// Slides the banner in. An auto-hide banner then stays for its own itsDurationStay seconds,
	/// slides back out and completes; any other banner stays until something dismisses it.
	/// </summary>
	private IEnumerator AnimateMessage(bool autoHide)
	{
		yield return AnimateValue(itsAnimationStartPosition, itsAnimationDistance, itsDurationMessage, SetPositionY);
		if (autoHide)
		{
			yield return new WaitForSeconds(itsMessageCurrent.itsDurationStay);
			yield return AnimateValue(itsAnimationDistance, itsAnimationStartPosition, itsDurationMessage, SetPositionY);
			CompleteMessage();
		}
	}

	private bool IsCurrentMessageAutoHide()
	{
		// Same auto-hide rule that ShowMessage applies: no buttons, no progress bar and not
		// pinned.
		return itsMessageCurrent != null && itsMessageCurrent.itsEventYes == null && itsMessageCurrent.itsEventNo == null && !itsMessageCurrent.GetShowProgressBar() && !itsMessageCurrent.itsPinMessage;
	}

	/// <summary>
	/// The flag makes UpdateMethod stop re-parenting until CompleteMessage resets it. The running show
	/// coroutine is replaced by the slide-out.
	/// </summary>
	private void DismissMessage()
	{
		itsDismissing = true;
		if (_messageCoroutine != null)
		{
			StopCoroutine(_messageCoroutine);
		}
		_messageCoroutine = StartCoroutine(SlideOutAndCleanup());
	}

	private IEnumerator SlideOutAndCleanup()
	{
		// Completes only after the slide-out finishes, so the queue head stays in place during the
		// animation.
		yield return AnimateValue(itsAnimationDistance, itsAnimationStartPosition, itsDurationMessage, SetPositionY);
		CompleteMessage();
	}

	private IEnumerator DismissMessageWithDelay()
	{
		// A dismissal already under way wins; this prevents two slide-outs and two removals from
		// the queue.
		if (itsDismissing)
		{
			yield break;
		}
		itsDismissing = true;
		if (_messageCoroutine != null)
		{
			// Stopping the show coroutine keeps an auto-hide banner from also completing on its
			// own timer.
			StopCoroutine(_messageCoroutine);
		}
		// Half-second pause before the slide-out; this waiting coroutine is not stored in
		// _messageCoroutine, and itsDismissing is what guards it.
		yield return new WaitForSeconds(0.5f);
		_messageCoroutine = StartCoroutine(SlideOutAndCleanup());
	}

	/// <summary>
	/// The default duration of -1 keeps the message's own itsDurationStay; any larger value,
	/// including 0, replaces it.
	/// </summary>
	public static void AddMessageStatic(string theMessage, bool theForceShowMessage = false, string color = "", float duration = -1f)
	{
		TTGuiMessage aMessage = new TTGuiMessage();
		aMessage.itsMessage = theMessage;
		if (duration > -1f)
		{
			aMessage.itsDurationStay = duration;
		}
		KGFAccessor.GetObject<TTGuiMessageSystem>().AddMessage(aMessage, theForceShowMessage);
	}

	public void AddMessageDelayed(string theMessage, float theDelay, bool theForceShowMessage = false, string color = "", float duration = -1f)
	{
		// The message is built and queued only after the delay, so it passes through deferral and
		// the fullscreen check at that time.
		StartCoroutine(DelayedMessageSequence(theMessage, theDelay, theForceShowMessage, color, duration));
	}

	private IEnumerator DelayedMessageSequence(string text, float delay, bool theForceShowMessage = false, string color = "", float duration = -1f)
	{
		yield return new WaitForSeconds(delay);
		AddMessageStatic(text, theForceShowMessage, color, duration);
	}

	/// <summary>
	/// The static wrappers look up the instance through KGFAccessor on every call.
	/// </summary>
	public static void AddMessageStatic(TTGuiMessage theMessage, bool theForceShowMessage = false, string color = "")
	{
		KGFAccessor.GetObject<TTGuiMessageSystem>().AddMessage(theMessage, theForceShowMessage, color);
	}

	public static void AddDynamicMessageStatic(TTGuiMessage theMessage, string dynamic, bool theForceShowMessage = false, string color = "")
	{
		KGFAccessor.GetObject<TTGuiMessageSystem>().AddMessageDynamic(theMessage, dynamic, theForceShowMessage, color);
	}

	public static void AddMessageStaticCombined(TTGuiMessage theMessage, string partToCombine, bool theForceShowMessage = false, bool addToEnd = false, string color = "", float duration = -1f)
	{
		KGFAccessor.GetObject<TTGuiMessageSystem>().AddMessageCombined(theMessage, partToCombine, theForceShowMessage, addToEnd, color, duration);
	}

	public static void HideProgressBarMessageStatic()
	{
		KGFAccessor.GetObject<TTGuiMessageSystem>().HideProgressBarMessage();
	}

	/// <summary>
	/// Localization looks up itsMessage as a key in "General Localization Table"; if the lookup is
	/// not finished, the text is replaced when it completes. In fullscreen without
	/// theForceShowMessage the message is dropped, not queued. The color is a hex value without
	/// '#', wrapped in a rich-text color tag.
	/// </summary>
	public void AddMessage(TTGuiMessage theMessage, bool theForceShowMessage = false, string color = "")
	{
		if (DeferUntilGuiStarted(delegate
		{
			AddMessage(theMessage, theForceShowMessage, color);
		}))
		{
			return;
		}
		if (!theMessage.itsSkipLocalization)
		{
			AsyncOperationHandle<string> localizedStringAsync = LocalizationSettings.StringDatabase.GetLocalizedStringAsync("General Localization Table", theMessage.itsMessage);
			if (localizedStringAsync.IsDone)
			{
				theMessage.itsMessage = localizedStringAsync.Result;
			}
			else
			{
				localizedStringAsync.Completed += delegate(AsyncOperationHandle<string> op)
				{
					theMessage.itsMessage = op.Result;
				};
			}
		}
		if (itsData.GetFullScreen() && !theForceShowMessage)
		{
			return;
		}
		if (color != "")
		{
			theMessage.itsMessage = "<color=#" + color + ">" + theMessage.itsMessage + "</color>";
		}
		if (theMessage.itsTexture == null)
		{
			theMessage.itsTexture = itsSpriteManager.GetSpriteMessage().texture;
		}
		itsMessageQueue.Add(theMessage);
		// A banner with yes/no buttons does not hide itself. When the next queued banner has no
		// buttons, the current one is slid out so that banner can be shown. itsCompleting stops
		// further adds from starting another dismissal until CompleteMessage clears it.
		if (itsMessageCurrent != null && (itsMessageCurrent.itsEventNo != null || itsMessageCurrent.itsEventYes != null) && itsMessageQueue.Count > 1 && !itsCompleting)
		{
			Debug.Log("close old message");
			TTGuiMessage aNextMessage = itsMessageQueue[1];
			if (aNextMessage.itsEventNo == null && aNextMessage.itsEventYes == null)
			{
				itsCompleting = true;
				DismissMessage();
			}
		}
	}

	/// <summary>
	/// Unlike AddMessage, this always localizes and has no fullscreen check. addToEnd true puts
	/// partToCombine in front of the text and false appends it, e.g. "Saved" with " (3)" and false
	/// gives "Saved (3)". A duration greater than -1 overrides itsDurationStay.
	/// </summary>
	public void AddMessageCombined(TTGuiMessage theMessage, string partToCombine, bool theForceShowMessage = false, bool addToEnd = false, string color = "", float duration = -1f)
	{
		if (DeferUntilGuiStarted(delegate
		{
			AddMessageCombined(theMessage, partToCombine, theForceShowMessage, addToEnd, color, duration);
		}))
		{
			return;
		}
		AsyncOperationHandle<string> localizedStringAsync = LocalizationSettings.StringDatabase.GetLocalizedStringAsync("General Localization Table", theMessage.itsMessage);
		if (localizedStringAsync.IsDone)
		{
			theMessage.itsMessage = localizedStringAsync.Result;
		}
		else
		{
			localizedStringAsync.Completed += delegate(AsyncOperationHandle<string> op)
			{
				theMessage.itsMessage = op.Result;
			};
		}
		if (addToEnd)
		{
			theMessage.itsMessage = partToCombine + theMessage.itsMessage;
		}
		else
		{
			theMessage.itsMessage += partToCombine;
		}
		if (color != "")
		{
			theMessage.itsMessage = "<color=#" + color + ">" + theMessage.itsMessage + "</color>";
		}
		if (theMessage.itsTexture == null)
		{
			theMessage.itsTexture = itsSpriteManager.GetSpriteMessage().texture;
		}
		if (duration > -1f)
		{
			theMessage.itsDurationStay = duration;
		}
		itsMessageQueue.Add(theMessage);
		if (itsMessageCurrent != null && (itsMessageCurrent.itsEventNo != null || itsMessageCurrent.itsEventYes != null) && itsMessageQueue.Count > 1 && !itsCompleting)
		{
			Debug.Log("close old message");
			TTGuiMessage aNextMessage = itsMessageQueue[1];
			if (aNextMessage.itsEventNo == null && aNextMessage.itsEventYes == null)
			{
				itsCompleting = true;
				DismissMessage();
			}
		}
	}

	/// <summary>
	/// The localized text is used as a format string with dynamic as argument {0}, e.g. "Loaded {0}
	/// files" with "5" gives "Loaded 5 files". Formatting runs after the color wrap and before the
	/// fullscreen check.
	/// </summary>
	public void AddMessageDynamic(TTGuiMessage theMessage, string dynamic, bool theForceShowMessage = false, string color = "")
	{
		if (DeferUntilGuiStarted(delegate
		{
			AddMessageDynamic(theMessage, dynamic, theForceShowMessage, color);
		}))
		{
			return;
		}
		AsyncOperationHandle<string> localizedStringAsync = LocalizationSettings.StringDatabase.GetLocalizedStringAsync("General Localization Table", theMessage.itsMessage);
		if (localizedStringAsync.IsDone)
		{
			theMessage.itsMessage = localizedStringAsync.Result;
		}
		else
		{
			localizedStringAsync.Completed += delegate(AsyncOperationHandle<string> op)
			{
				theMessage.itsMessage = op.Result;
			};
		}
		if (color != "")
		{
			theMessage.itsMessage = "<color=#" + color + ">" + theMessage.itsMessage + "</color>";
		}
		theMessage.itsMessage = string.Format(theMessage.itsMessage, dynamic);
		if (itsData.GetFullScreen() && !theForceShowMessage)
		{
			return;
		}
		if (theMessage.itsTexture == null)
		{
			theMessage.itsTexture = itsSpriteManager.GetSpriteMessage().texture;
		}
		itsMessageQueue.Add(theMessage);
		if (itsMessageCurrent != null && (itsMessageCurrent.itsEventNo != null || itsMessageCurrent.itsEventYes != null) && itsMessageQueue.Count > 1 && !itsCompleting)
		{
			Debug.Log("close old message");
			TTGuiMessage aNextMessage = itsMessageQueue[1];
			if (aNextMessage.itsEventNo == null && aNextMessage.itsEventYes == null)
			{
				itsCompleting = true;
				DismissMessage();
			}
		}
	}

	private void HandleEventProgressFinished(TTGuiMessage theMessage)
	{
		// Only the banner at the head is dismissed; a queued one keeps its place.
		if (itsMessageQueue[0] == theMessage)
		{
			StartCoroutine(DismissMessageWithDelay());
		}
	}

	/// <summary>
	/// Minimum and preferred sizes are set equal so a layout group keeps the picture at exactly
	/// this size.
	/// </summary>
	private void SetPictureLayoutSize(float theWidth, float theHeight)
	{
		LayoutElement aLayoutElement = itsPicture.GetComponent<LayoutElement>();
		aLayoutElement.preferredWidth = theWidth;
		aLayoutElement.preferredHeight = theHeight;
		aLayoutElement.minWidth = theWidth;
		aLayoutElement.minHeight = theHeight;
	}

	/// <summary>
	/// Toggles the progress bar, the buttons and their separator lines to match the message, then
	/// lays out the picture. A big texture is fitted into an 80x80 box keeping its aspect: a 160x90
	/// texture becomes 80x45 with a top inset of 17.5. Other textures are shown as a gray 40x40
	/// icon inset 22.5.
	/// </summary>
	private void ShowMessage(TTGuiMessage theMessage)
	{
		itsPanel.gameObject.SetActive(value: true);
		itsMessageCurrent = theMessage;
		if (theMessage.GetShowProgressBar())
		{
			itsProgressBarContainer.SetActive(value: true);
		}
		else
		{
			itsProgressBarContainer.SetActive(value: false);
		}
		itsButtonYes.gameObject.SetActive(value: false);
		itsLine2.gameObject.SetActive(value: false);
		if (theMessage.itsEventYes != null)
		{
			itsButtonYes.gameObject.SetActive(value: true);
			itsLine2.gameObject.SetActive(value: true);
		}
		itsButtonNo.gameObject.SetActive(value: false);
		itsLine1.gameObject.SetActive(value: false);
		if (theMessage.itsEventNo != null)
		{
			itsButtonNo.gameObject.SetActive(value: true);
			itsLine1.gameObject.SetActive(value: true);
		}
		if (this.EventMessageStatusChanged != null)
		{
			this.EventMessageStatusChanged();
		}
		itsPicture.enabled = true;
		_tmpTexts[0].enabled = true;
		itsPicture.texture = theMessage.itsTexture;
		if (theMessage.itsShowBigTexture)
		{
			itsPicture.color = Color.white;
			if (itsPicture.texture.width > itsPicture.texture.height)
			{
				itsPicture.GetComponent<RectTransform>().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0f, 80f);
				float aHeight = 80f * itsPicture.texture.height / itsPicture.texture.width;
				float aTopInset = (80f - aHeight) / 2f;
				itsPicture.GetComponent<RectTransform>().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, aTopInset, aHeight);
				SetPictureLayoutSize(80f, aHeight);
			}
			else
			{
				itsPicture.GetComponent<RectTransform>().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 0f, 80f);
				float aWidth = 80f * itsPicture.texture.width / itsPicture.texture.height;
				float aLeftInset = (80f - aWidth) / 2f;
				itsPicture.GetComponent<RectTransform>().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, aLeftInset, aWidth);
				SetPictureLayoutSize(aWidth, 80f);
			}
		}
		else
		{
			itsPicture.color = Color.gray;
			itsPicture.GetComponent<RectTransform>().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 22.5f, 40f);
			itsPicture.GetComponent<RectTransform>().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 22.5f, 40f);
			SetPictureLayoutSize(40f, 40f);
		}
		_tmpTexts[0].text = theMessage.itsMessage;
		// Duplicates IsCurrentMessageAutoHide for the message being shown.
		bool aAutoHide = theMessage.itsEventYes == null && theMessage.itsEventNo == null && !theMessage.GetShowProgressBar() && !theMessage.itsPinMessage;
		if (_messageCoroutine != null)
		{
			StopCoroutine(_messageCoroutine);
		}
		// Coroutines cannot start on an inactive object, so the current message is cleared and the
		// next UpdateMethod tries to show the head again.
		if (base.gameObject.activeInHierarchy)
		{
			_messageCoroutine = StartCoroutine(AnimateMessage(aAutoHide));
		}
		else
		{
			itsMessageCurrent = null;
		}
	}

	private void SetPositionY(float theY)
	{
		// Only the top inset changes; the rect keeps its current height.
		GetRectTransform().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, theY, GetRectTransform().rect.size.y);
	}

	private void CompleteMessage()
	{
		// Resets the dismissal flag and hides picture and text whether or not a banner was
		// showing.
		itsDismissing = false;
		itsPicture.enabled = false;
		_tmpTexts[0].enabled = false;
		if (this.EventMessageStatusChanged != null)
		{
			this.EventMessageStatusChanged();
		}
		// The head is removed even when no banner is current, and its hide callback runs before
		// the removal.
		if (itsMessageQueue.Count != 0)
		{
			TTGuiMessage aHead = itsMessageQueue[0];
			if (aHead.itsEventHideMessage != null)
			{
				aHead.itsEventHideMessage(aHead);
			}
			itsMessageQueue.RemoveAt(0);
		}
		// Panels are hidden and EventMessageComplete is raised only when a banner was actually on
		// screen.
		if (itsMessageCurrent != null)
		{
			itsCompleting = false;
			itsMessageCurrent = null;
			itsPanel.gameObject.SetActive(value: false);
			itsPanel2.gameObject.SetActive(value: false);
			if (this.EventMessageComplete != null)
			{
				this.EventMessageComplete();
			}
		}
	}

	public void HideMessage()
	{
		// Only a pinned head is dismissed here; other banners are left alone.
		if (itsMessageQueue.Count != 0)
		{
			TTGuiMessage aHead = itsMessageQueue[0];
			if (aHead != null && aHead.itsPinMessage)
			{
				StartCoroutine(DismissMessageWithDelay());
			}
		}
	}

	/// <summary>
	/// Clearing the head's progress flag stops UpdateMethod from driving its bar; the delayed
	/// dismissal runs only while the object is active.
	/// </summary>
	public void HideProgressBarMessage()
	{
		if (itsMessageQueue.Count != 0)
		{
			TTGuiMessage aHead = itsMessageQueue[0];
			if (aHead != null && aHead.GetShowProgressBar())
			{
				aHead.SetShowProgressBar(theShow: false);
				if (base.gameObject.activeInHierarchy)
				{
					StartCoroutine(DismissMessageWithDelay());
				}
			}
		}
	}

	public void HideAllProgressBarMessages()
	{
		// When the displayed head carried a bar, it is slid out, or completed at once if the
		// object is inactive. Batch tracking is reset in any case, so the next large transfer
		// starts a new banner.
		if (PruneProgressBarMessages(itsMessageQueue, itsMessageCurrent))
		{
			if (base.gameObject.activeInHierarchy)
			{
				StartCoroutine(DismissMessageWithDelay());
			}
			else
			{
				CompleteMessage();
			}
		}
		itsBatchTransferMessage = null;
		itsBatchTransferProgress.Clear();
	}

	/// <summary>
	/// Walks backwards so RemoveAt never shifts an entry not yet visited. The displayed head keeps
	/// its place but loses its bar; every other progress message gets its hide callback and is
	/// removed. Returns true only for the displayed head, e.g. [A shown with bar, B text, C bar]
	/// removes C, clears A's flag and returns true.
	/// </summary>
	public static bool PruneProgressBarMessages(List<TTGuiMessage> theQueue, TTGuiMessage theCurrent)
	{
		bool result = false;
		for (int i = theQueue.Count - 1; i >= 0; i--)
		{
			TTGuiMessage aMessage = theQueue[i];
			if (aMessage != null && aMessage.GetShowProgressBar())
			{
				if (i == 0 && theCurrent == aMessage)
				{
					aMessage.SetShowProgressBar(theShow: false);
					result = true;
				}
				else
				{
					aMessage.itsEventHideMessage?.Invoke(aMessage);
					theQueue.RemoveAt(i);
				}
			}
		}
		return result;
	}

	public void HideParticularMessage(TTGuiMessage theMessage)
	{
		// Only the head can be dismissed this way; a queued message is not removed.
		if (itsMessageQueue.Count > 0 && itsMessageQueue[0] == theMessage)
		{
			StartCoroutine(DismissMessageWithDelay());
		}
	}

	public void UpdateMethod()
	{
		// Every queued message advances its displayed progress, including those not yet shown.
		foreach (TTGuiMessage item in itsMessageQueue)
		{
			item.LerpProgress();
		}
		if (itsMessageQueue.Count != 0)
		{
			bool aIsLocked = itsPanelLockControls.activeInHierarchy;
			bool aLockChanged = aIsLocked != itsWasPanelLocked;
			itsWasPanelLocked = aIsLocked;
			// When the lock panel turns on while an auto-hide banner is animating, that banner
			// slides out rather than moving hosts mid-animation.
			if (aLockChanged && aIsLocked && IsCurrentMessageAutoHide() && _messageCoroutine != null)
			{
				DismissMessage();
			}
			// During a dismissal the banner stays on its current host until CompleteMessage.
			if (!itsDismissing)
			{
				if (aIsLocked)
				{
					itsPanel2.gameObject.SetActive(value: true);
					if (itsGameObject.transform.parent != itsPanel2.transform)
					{
						itsGameObject.transform.SetParent(itsPanel2.transform, worldPositionStays: false);
					}
				}
				else
				{
					itsPanel.gameObject.SetActive(value: true);
					if (itsGameObject.transform.parent != itsPanel.transform)
					{
						itsGameObject.transform.SetParent(itsPanel.transform, worldPositionStays: false);
					}
				}
			}
			// Layout is recomputed each update, so itsProgressControlWidth is current before the
			// bar is sized below.
			RefreshVisibility();
			TTGuiMessage aHead = itsMessageQueue[0];
			if (itsMessageCurrent == null)
			{
				ShowMessage(aHead);
			}
			if (aHead.GetShowProgressBar())
			{
				// Bar width is banner width times progress, e.g. 1240 at 0.5 gives 620.
				float aProgressWidth = itsProgressControlWidth * aHead.GetProgress();
				itsProgressBar.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0f, aProgressWidth);
				// Past 0.95 the bar is treated as finished; clearing the flag first makes this
				// branch fire only once.
				if (aHead.GetProgress() > 0.95f)
				{
					aHead.SetShowProgressBar(theShow: false);
					if (base.gameObject.activeInHierarchy)
					{
						StartCoroutine(DismissMessageWithDelay());
					}
				}
			}
		}
		else if (itsPanelLockControls != null)
		{
			// Keeps the lock state current while the queue is empty, so the first later message
			// does not see an old lock change.
			itsWasPanelLocked = itsPanelLockControls.activeInHierarchy;
		}
	}

	/// <summary>
	/// Queues a yes/no banner; yes opens the purchase menu, and the button handler dismisses the
	/// banner for either choice.
	/// </summary>
	public void ShowVelrenoProMessage(string theMessage = "MSG_VelrenoProFeature")
	{
		TTGuiMessage aMessage = new TTGuiMessage();
		aMessage.itsMessage = theMessage;
		aMessage.itsEventYes += HandleEventYes;
		aMessage.itsEventNo += HandleEventNo;
		aMessage.itsTexture = itsSpriteManager.GetSpriteMessage().texture;
		AddMessageStatic(aMessage);
	}

	private void HandleEventYes()
	{
		itsMenuManager.OpenMenuBuy(theOpenControlEditor: true);
	}

	/// <summary>
	/// Empty on purpose in effect: a non-null itsEventNo is what makes ShowMessage show the No
	/// button, and the tap handler calls it.
	/// </summary>
	private void HandleEventNo()
	{
	}

	public void Update()
	{
	}
}
