/*
 * Declares only enumerations, with no methods: product kinds, draw command types, aspect and
 * quality presets, antialiasing sample counts, screenshot sizes, video frame rates and
 * command-line switches.
 */
using UnityEngine;

public enum eProduct
{
	Jam,
	Deck,
	Photo,
}

public enum eDrawCommandType
{
	eTTDrawCommandAnimationAdd,
	eTTDrawCommandAnimationDelete,
	eTTDrawCommandLineAddPoint,
	eTTDrawCommandLineFinish,
	eTTDrawCommandLineInit,
	eTTDrawCommandNodeCreateLayer,
	eTTDrawCommandNodeCreateGroup,
	eTTDrawCommandNodeCreateImage,
	eTTDrawCommandNodeCreateViewport,
	eTTDrawCommandNodeDelete,
	eTTDrawCommandIncludeFile,
	eTTDrawCommandNodeFlip,
}

public enum eAspect
{
	e16_9,
	e4_3,
}

public enum eQuality
{
	eLow,
	eMedium,
	eHigh,
	eCustom,
}

public enum eAntialiasing
{
	/// <summary>
	/// Each value equals its sample count, so an int cast gives the count directly; eNone is 1, not
	/// 0.
	/// </summary>
	eNone = 1,
	e2 = 2,
	e4 = 4,
	e8 = 8,
}

public enum eScreenshotResolution
{
    /// <summary>
    /// Each value equals the number in its name, so an int cast yields the size.
    /// </summary>
    e1024 = 1024,
    e2048 = 2048,
    e4096 = 4096,
    e8192 = 8192
}

public enum eVideoFramerate
{
	e24 = 24,
	e25 = 25,
	e30 = 30,
	e50 = 50,
	e60 = 60,
}

public enum eCommandLineArgs
{
	eStartFullscreen,
	eStartAsHost,
	eHostName,
	eIsPro,
	eStartSpout,
	eStartOnlineSession,
	eStartSessionPublic,
}
