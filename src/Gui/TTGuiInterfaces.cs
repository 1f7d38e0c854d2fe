using System;
using UnityEngine;

/// <summary>The GUI root (TTGUI): the lock panels over the GUI, the canvas and full screen.</summary>
public interface IGuiRoot
{
    void ActivatePanelLockInspectorAndDropdowns(bool theActive);
    void ActivateButtonClickAnywhere(bool theActive);
    void ActivatePanelLockControls(bool theActive);
    GameObject GetPanelLockControls();
    bool GetIsGuiActive();
    Canvas GetCanvas();
    void SetFullscreen(bool theFullscreen);
}

/// <summary>The sprites that non-GUI code shows in messages and dialogs (TTGuiSpriteManager).</summary>
public interface ISpriteManager
{
    Sprite GetSpriteDeck();
    Sprite GetSpriteWlan();
    Sprite GetSpriteMessage();
}

/// <summary>Banner messages and progress bars (TTGuiMessageSystem).</summary>
public interface IMessageSystem
{
    event Action EventMessageStatusChanged;
    event Action EventMessageComplete;
    bool GetIsShowingMessage();
    bool ContainsMessage(TTGuiMessage theMessage);
    void AddMessage(TTGuiMessage theMessage, bool theForceShowMessage = false, string color = "");
    void AddMessageDelayed(string theMessage, float theDelay, bool theForceShowMessage = false, string color = "", float duration = -1f);
    void ShowVelrenoProMessage(string theMessage = "MSG_VelrenoProFeature");
    void HideAllProgressBarMessages();
}

/// <summary>The text input dialog (TTGuiPanelInput).</summary>
public interface IInputPanel
{
    event Action<string> EventFinishedInput;
    event Action EventCanceledInput;
    string GetPlaceholderText();
    void Open(Sprite theSprite, string theText = "", string theTitle = "", string thePlaceHolderText = "", bool theAllowDots = false);
}
