/*
 * Provides the toolbar panel's button actions and its layout. OnGuiStarted looks up the GUI root,
 * TTData and the menu manager, then hooks each button's tap to a handler that forwards to those
 * objects. TTData events (GUI mode change, selection end, recording start and stop), pro-related
 * setting changes and screen resizes all lead to RefreshVisibility. That method shows or hides the
 * panel, swaps the start and stop recording buttons and resizes the panel. Until OnGuiStarted has
 * set itsData, the setting and refresh paths return at once.
 */
namespace Tortavel
{
    using UnityEngine;
    using UnityEngine.EventSystems;

    /// <summary>
    /// This is the panel that contains the "START RECORDING" and "STOP RECORDING" button.
    /// </summary>
    public class TTGuiPanelMeta : TTGuiControl
    {
        /// <summary>
        /// The meta panel gameobject, used to activate in deactivaate when in paint mode.
        /// </summary>
        public GameObject itsPanelMeta;

        /// <summary>
        /// Small line on the left.
        /// </summary>
        public GameObject itsPanelMetaLine;

        private IGuiRoot itsGui;
        private TTData itsData;
        private TTGuiMenuManager itsMenuManager;
        /// <summary>
        /// Game time when recording last started. The stop handler reads it to ignore stop taps
        /// that come too soon after a start.
        /// </summary>
        private float itsVideoRecordingStartTime;

        public TTGuiButton itsButtonStartRecording;
        public TTGuiButton itsButtonStopRecording;
        public TTGuiButton itsButtonMainMenu;
        public TTGuiButton itsButtonNetwork;
        public TTGuiButton itsButtonFullscreen;
        public TTGuiButton itsButtonCaptureScreenshot;
        public TTGuiButton itsButtonBackground;
        public TTGuiButton itsButtonImportImage;
        public TTGuiButton itsButtonImportPhoto;

        public override void OnGuiStarted()
        {
            base.OnGuiStarted();
            // These lookups must come before the event hookups below, because every handler uses
            // itsData, itsMenuManager or itsGui.
            itsGui = Locator.Resolve<IGuiRoot>();
            itsData = KGFAccessor.GetObject<TTData>();
            itsData.EventGuiModeChanged += HandleEventGuiModeChanged;
            itsData.EventSelectEnd += HandleEventSelectEnd;
            itsData.EventRecordingStart += HandleEventRecordingStart;
            itsData.EventRecordingStop += HandleEventRecordingStop;
            itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();

            itsButtonMainMenu.EventTap += HandleButtonMainMenuTap;
            itsButtonNetwork.EventTap += HandleButtonNetworkTap;
            itsButtonFullscreen.EventTap += HandleEventButtonFullscreenTap;
            itsButtonCaptureScreenshot.EventTap += HandleEventButtonCaptureScreenshotTap;
            itsButtonBackground.EventTap += HandleButtonBackgroundTap;
            itsButtonStartRecording.EventTap += HandleEventButtonStartRecording;
            itsButtonStopRecording.EventTap += HandleEventButtonStopRecording;
            // The two import buttons may be left unassigned; a null one is skipped rather than
            // subscribed.
            if(itsButtonImportImage != null)
            {
                itsButtonImportImage.EventTap += HandleEventButtonImportImageTap;
            }
            if(itsButtonImportPhoto != null)
            {
                itsButtonImportPhoto.EventTap += HandleEventButtonImportPhotoTap;
            }
        }

        private void HandleEventButtonImportImageTap(object theObject, PointerEventData theData)
        {
            itsMenuManager.CloseAll();
            itsData.OpenPictureLibrary();
            itsData.SetGuiMode(TTData.eGuiMode.eAnimation);
        }

        private void HandleEventButtonImportPhotoTap(object theObject, PointerEventData theData)
        {
            itsMenuManager.CloseAll();
            itsData.ActivateCamera();
            itsData.SetGuiMode(TTData.eGuiMode.eAnimation);
        }

        private void HandleButtonBackgroundTap(object theObject, PointerEventData theData)
        {
            itsMenuManager.CloseAll();
            itsMenuManager.OpenMenuBackground(true);
        }

        private void HandleEventButtonStartRecording(object theObject, PointerEventData theData)
        {
            itsData.SetRecordingStart();
        }

        public void HandleEventButtonStopRecording(object theObject, PointerEventData theData)
        {
            // A stop is only accepted more than one second after the start. With a start at time
            // 10.0, a tap at 10.6 is ignored and a tap at 11.2 stops the recording. Before any
            // start the stored time is 0, so after the first second of play this check always
            // passes.
            if ((Time.time - itsVideoRecordingStartTime) > 1f)
            {
                itsData.SetRecordingStop();
            }
        }

        private void HandleEventRecordingStart()
        {
            itsButtonStopRecording.gameObject.SetActive(true);
            itsButtonStartRecording.gameObject.SetActive(false);
            // During recording the network button is disabled unless realtime video recording is
            // on; HandleEventRecordingStop re-enables it in either case.
            if (!TTGlobals.GetSetting(TTSetting.VideoRealtimeRecording))
            {
                itsButtonNetwork.SetInteractable(false);
            }
            itsVideoRecordingStartTime = Time.time;
        }

        private void HandleEventRecordingStop()
        {
            itsButtonStopRecording.gameObject.SetActive(false);
            itsButtonStartRecording.gameObject.SetActive(true);
            itsButtonNetwork.SetInteractable(true);
        }

        private void HandleEventButtonCaptureScreenshotTap(object theObject, PointerEventData theData)
        {
            itsData.CaptureScreenshot();
            itsMenuManager.CloseAll();
        }

        private void HandleEventButtonAnimatedGifTap(object theObject, PointerEventData theData)
        {
            itsMenuManager.CloseAll();
        }

        private void HandleEventButtonFullscreenTap(object theObject, PointerEventData theData)
        {
            itsGui.SetFullscreen(true);
        }

        protected override void HandleSettingChanged(TTSetting theSetting)
        {
            base.HandleSettingChanged(theSetting);
            // Setting changes that come before OnGuiStarted has run find itsData null and are
            // dropped.
            if (itsData == null)
            {
                return;
            }
            // Only the two pro-related settings lead to a layout refresh.
            if (theSetting == TTSetting.IsPro || theSetting == TTSetting.PurchasedPro)
            {
                this.RefreshVisibility();
            }
        }

        private void HandleEventGuiModeChanged(bool theVacuumLayers)
        {
            this.RefreshVisibility();
        }

        private void HandleEventSelectEnd()
        {
            this.RefreshVisibility();
        }
        
        private void RefreshVisibility()
        {
            if(itsData == null)
            {
                return;
            }

            // Hide meta panel when in paint mode:
            if (itsData.GetGuiMode() == TTData.eGuiMode.ePaint)
            {
                itsPanelMeta.SetActive(false);
                itsPanelMetaLine.SetActive(false);
            }
            else
            {
                itsPanelMeta.SetActive(true);
                itsPanelMetaLine.SetActive(true);
            }

            // theShow is fixed at true, so which recording button shows depends only on
            // itsData.GetRecording().
            bool theShow = true;
            itsButtonStartRecording.gameObject.SetActive(theShow && !itsData.GetRecording());
            itsButtonStopRecording.gameObject.SetActive(theShow && itsData.GetRecording());

            // Adapt to aspect ratios:
            float aspect = (float)Screen.width / (float)Screen.height;
            // With the deck panel closed this is -1, which adds one unit to the computed size;
            // with the deck open, 169 units are taken off.
            float touchStripHeight = -1f;

            if(KGFAccessor.GetObject<TTGuiPanelDecks>().GetIsPanelDeckOpened())
            {
                touchStripHeight = 169;
            }

            // Get canvas width from the aspect:
            float theCanvasHeight = (itsCanvasScaler.referenceResolution.y * aspect);
            float theTouchHeight = 510;
            float newHeight = theCanvasHeight - theTouchHeight - touchStripHeight;
            // The size is set from the parent's left edge with zero inset, so it runs along the
            // horizontal axis.
            itsPanelMeta.GetComponent<RectTransform>().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, newHeight);
        }

        private void HandleButtonMainMenuTap(object theObject, PointerEventData theData)
        {
            itsMenuManager.OpenMenuMain();
        }

        private void HandleScreenResized()
        {
            this.RefreshVisibility();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // The resize event is static, so the handler is added here and removed in OnDisable. A
            // disabled panel then gets no refreshes, and the static event holds no reference to
            // it.
            TTScreenResizeNotifier.EventScreenResized += HandleScreenResized;
        }

        protected override void OnDisable()
        {
            TTScreenResizeNotifier.EventScreenResized -= HandleScreenResized;
            base.OnDisable();
        }

        private void HandleButtonNetworkTap(object theObject, PointerEventData theData)
        {
            // Opens the generated menu under the key "network".
            itsMenuManager.OpenMenuGenerated("network");
        }
    }
}
