/*
 * Declares the keys of the settings, the categories that tag them, and a two-way result for
 * transform smoothing. Each TTSetting member is tied to one TTSettingCategory through an attribute
 * placed on it. The code here holds no logic, so other code reads or casts these values. What a
 * category does with its members depends on how that attribute is read elsewhere.
 */
using System.Diagnostics;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using static SettingsManager;


/// <summary>
/// Numbers are explicit and leave gaps, such as 1 and 6 to 13, so a member's int is not its
/// position in the list. Renumbering a member, or giving a new member a number already used, makes
/// any value already converted to int resolve to a different member.
/// </summary>
public enum TTSetting
{
	/// <summary>
	/// Members of one category are spread through the list, so UI appears at 0, 21, 25 and later.
	/// Grouping must go by the attribute and not by number range.
	/// </summary>
	[SettingCategory(TTSettingCategory.UI)]LeftHanded = 0,
	[SettingCategory(TTSettingCategory.Graphics)]TransparentBackground = 2,
	[SettingCategory(TTSettingCategory.Display)]DemoMode = 3,
	[SettingCategory(TTSettingCategory.Network)]IsServer = 4,
	[SettingCategory(TTSettingCategory.Debug)]ShowDebugInfo = 5,
	[SettingCategory(TTSettingCategory.Graphics)]CanvasResolution = 14,
	[SettingCategory(TTSettingCategory.Graphics)]UseRasterGraphics = 15,
	[SettingCategory(TTSettingCategory.Debug)]ShowDebugger = 18,
	[SettingCategory(TTSettingCategory.UI)]EnableViewports = 21,
	[SettingCategory(TTSettingCategory.UI)]ShowButtonLabels = 25,
	[SettingCategory(TTSettingCategory.Network)]EnableConnectByIP = 26,
	[SettingCategory(TTSettingCategory.Identity)]IsPro = 27,
	[SettingCategory(TTSettingCategory.UI)]ShowWelcomeScreen = 28,
	[SettingCategory(TTSettingCategory.UI)]LearningMode = 30,
	[SettingCategory(TTSettingCategory.Identity)]PurchasedPro = 31,
	[SettingCategory(TTSettingCategory.UI)]PencilMode = 36,
	[SettingCategory(TTSettingCategory.Animation)]EnableCatmullRom = 37,
	[SettingCategory(TTSettingCategory.UI)]Language = 39,
	[SettingCategory(TTSettingCategory.Graphics)]DisableClones = 43,
	[SettingCategory(TTSettingCategory.Network)]IgnoreNetworkVersionCheck = 44,
	[SettingCategory(TTSettingCategory.Graphics)]CanvasAspect = 45,
	[SettingCategory(TTSettingCategory.Graphics)]CanvasResolutionAuto = 46,
	[SettingCategory(TTSettingCategory.Animation)]IncludeAnimationPauses = 47,
	[SettingCategory(TTSettingCategory.Storage)]SaveMediaLocation = 48,
	[SettingCategory(TTSettingCategory.Recording)]VideoRecordingFramerate = 49,
	[SettingCategory(TTSettingCategory.Recording)]RecordMicWithVideo = 50,
	[SettingCategory(TTSettingCategory.Recording)]VideoRealtimeRecording = 51,
	[SettingCategory(TTSettingCategory.Network)]Region = 53,
	[SettingCategory(TTSettingCategory.UI)]InputOverrides = 54,
	[SettingCategory(TTSettingCategory.Graphics)]CanvasResolutionCustomWidth = 60,
	[SettingCategory(TTSettingCategory.Graphics)]CanvasResolutionCustomHeight = 61,
	[SettingCategory(TTSettingCategory.Network)]ServerNameInput = 62,
	[SettingCategory(TTSettingCategory.Graphics)]AAType = 64,
	[SettingCategory(TTSettingCategory.Graphics)]MSAAQuality = 65,
	[SettingCategory(TTSettingCategory.Debug)]ShowFPSCounter = 67,
	[SettingCategory(TTSettingCategory.Recording)]VideoCodec = 68,
	[SettingCategory(TTSettingCategory.UI)]UseLagacyUI = 69,
	[SettingCategory(TTSettingCategory.Recording)]UseFixedRecordingLength = 70, //If this is set use the length set in FixedRecordingLength. If this is not set dynamically decide length based on the memory budget
	[SettingCategory(TTSettingCategory.Recording)]FixedRecordingLength = 71,
	[SettingCategory(TTSettingCategory.Storage)]DeckSavePath = 72,
	[SettingCategory(TTSettingCategory.Storage)]ScreenshotSavePath = 73,
	[SettingCategory(TTSettingCategory.Storage)]VideoSavePath = 74,
	[SettingCategory(TTSettingCategory.Network)]NetworkCaching = 75,
	[SettingCategory(TTSettingCategory.Graphics)]BackgroundColor = 76,
	[SettingCategory(TTSettingCategory.Display)]ExternalDisplayMode = 77,
	[SettingCategory(TTSettingCategory.Network)]CloudTransferWorkerUrl = 78,
	[SettingCategory(TTSettingCategory.Debug)]SimulateFullSession = 79,
	[SettingCategory(TTSettingCategory.Display)]ExternalDisplayIdentity = 80,
	[SettingCategory(TTSettingCategory.Graphics)]MaxLayerScale = 81,
	[SettingCategory(TTSettingCategory.Graphics)]MinLayerScale = 82,
	[SettingCategory(TTSettingCategory.UI)]VisualizeTouches = 83,
	[SettingCategory(TTSettingCategory.Graphics)]DynamicWorkspaceResolution = 84,
	[SettingCategory(TTSettingCategory.Graphics)]DynamicResolutionTargetMs = 85,
	[SettingCategory(TTSettingCategory.Network)]NetworkSmoothingMinCutoff = 86,
	[SettingCategory(TTSettingCategory.Network)]NetworkSmoothingBeta = 87,
	[SettingCategory(TTSettingCategory.Network)]NetworkSmoothingLookahead = 88,
	[SettingCategory(TTSettingCategory.UI)]UseFavourites = 89,
	[SettingCategory(TTSettingCategory.Recording)]EnableVideoRecording = 90,
	[SettingCategory(TTSettingCategory.UI)]PlayerMode = 91,
}

/// <summary>
/// No values are written, so Graphics is 0 and each later member counts up by one, ending with
/// Debug at 8. Inserting or reordering a member shifts every later number.
/// </summary>
public enum TTSettingCategory
{
	Graphics,
	Display,
	UI,
	Network,
	Recording,
	Animation,
	Storage,
	Identity,
	Debug
}

/// <summary>
/// Values are implicit: Snap is 0 and Converge is 1, so default(TTTransformSmoothResult) is Snap.
/// </summary>
public enum TTTransformSmoothResult { Snap, Converge }
