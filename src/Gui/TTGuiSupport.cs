using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Imported with `using static` by a few controls; they use none of its members.</summary>
public static class GlobalData
{
}

/// <summary>Named menu icons. The art is missing, so each name gets a blank placeholder sprite.</summary>
public class TTMenuIconSet
{
    public static readonly TTMenuIconSet Instance = new TTMenuIconSet();

    readonly Dictionary<string, Sprite> itsSprites = new Dictionary<string, Sprite>();

    public Sprite Get(string theName)
    {
        Sprite aSprite;
        if (!itsSprites.TryGetValue(theName, out aSprite) || aSprite == null)
        {
            aSprite = TTGuiSprites.CreateBlank(theName);
            itsSprites[theName] = aSprite;
        }
        return aSprite;
    }
}

/// <summary>Blank placeholder sprites for art that the project does not ship.</summary>
public static class TTGuiSprites
{
    public static Sprite CreateBlank(string theName)
    {
        Texture2D aTexture = new Texture2D(4, 4);
        Sprite aSprite = Sprite.Create(aTexture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
        aSprite.name = theName;
        return aSprite;
    }
}

/// <summary>Font sizes of the menu text styles, in canvas units.</summary>
public static class TTMenuScale
{
    public static float Body = 24f;
    public static float Display = 36f;
}

/// <summary>Raises EventScreenResized when the screen size changes between two frames.</summary>
public class TTScreenResizeNotifier : MonoBehaviour
{
    public static event Action EventScreenResized;

    int itsWidth;
    int itsHeight;

    void Start()
    {
        itsWidth = Screen.width;
        itsHeight = Screen.height;
    }

    void Update()
    {
        if (Screen.width == itsWidth && Screen.height == itsHeight)
            return;
        itsWidth = Screen.width;
        itsHeight = Screen.height;
        EventScreenResized?.Invoke();
    }
}

/// <summary>Counts how the workspace selection answered its hit tests: from the cache or by a render.</summary>
public static class SelectionHitTestDiagnostics
{
    public static int itsCacheHits;
    public static int itsCacheHitsHidden;
    public static int itsRenders;
    public static int itsRendersHidden;
    public static int itsCacheVerifies;
    public static int itsCacheMismatches;
    public static int itsStayTests;

    public static void CountCacheHit(bool theIsHidden)
    {
        itsCacheHits++;
        if (theIsHidden) itsCacheHitsHidden++;
    }

    public static void CountRender(bool theIsHidden)
    {
        itsRenders++;
        if (theIsHidden) itsRendersHidden++;
    }

    public static void CountCacheVerify(bool theAgrees)
    {
        itsCacheVerifies++;
        if (!theAgrees) itsCacheMismatches++;
    }

    public static void CountStayTest()
    {
        itsStayTests++;
    }
}
