using System;
using UnityEngine;
using Random = UnityEngine.Random;

using static System.String;
using static UnityEngine.Object;
using static UnityEngine.Mathf;
using static UnityEngine.RectTransform.Axis;
using static TMPro.TMP_Sprite;
using static TMPro.TMP_Character;
using static TMPro.TMP_LinkInfo;
using static TMPro.TMP_PageInfo;
using static TMPro.TMP_Glyph;
using static TMPro.TMP_FontAsset;
using static TMPro.TMP_Text;

using TMPro;


#if !KODE_STRIP

//
// Class used to define interesting parameters about the universe
// in which the characters of the game are moving around.
//
// Currently it's just defining the size of the "play area".
//

public class TTUniverse : KGFObject
{
    // 
    // size of the world, given as two numbers. the height (y) of the world
    // and the aspect ratio.
    //
    
    public float itsWorldHeight    = 100;
    public float itsWorldAspect    = 16.0f / 9.0f; 

    private Vector2 itsVectorCache;


    void Start()
	{
        Reset();
    }


    public void Reset()
	{
		SetSize(itsWorldHeight, itsWorldAspect);
    }

    void SetSize(float theWorldHeight, float theAspect)
    {
    }

    // read-only access to the world size.
    public Vector2 WorldSize
    {
        get
        {
            itsVectorCache.x = itsWorldAspect * itsWorldHeight; 
            itsVectorCache.y = itsWorldHeight;
            return itsVectorCache;
        }
    }

    // read-only access to the position of the center of the world.
    public Vector3 WorldCenter
    {
        get
        {
            return transform.position;
        }
    }

    //
    // Helper methods:
    //

    //
    // Return true if the point given as an argument is within the world's
    // play area.
    //
    
    public bool ContainsWorldPoint(Vector2 thePoint)
    {
        if (thePoint.y < transform.position.y - itsWorldHeight / 2)
            return false; 
        if (thePoint.y > transform.position.y + itsWorldHeight / 2)
            return false;
        if (thePoint.x < transform.position.x - itsWorldHeight * itsWorldAspect / 2)
            return false;
        if (thePoint.x > transform.position.x + itsWorldHeight * itsWorldAspect / 2)
            return false;
        return true;
    }


    //
    // Return the closest point within the world's play area when given a point
    // outside of the play area.
    //

    public Vector3 CorrectWorldPoint(Vector3 thePoint)
    {
        if (thePoint.y < transform.position.y - itsWorldHeight / 2)
            thePoint.y = transform.position.y - itsWorldHeight / 2;
        if (thePoint.y > transform.position.y + itsWorldHeight / 2)
            thePoint.y = transform.position.y + itsWorldHeight / 2;
        if (thePoint.x < transform.position.x - itsWorldHeight * itsWorldAspect / 2)
            thePoint.x = transform.position.x - itsWorldHeight * itsWorldAspect / 2;
        if (thePoint.x > transform.position.x + itsWorldHeight * itsWorldAspect / 2)
            thePoint.x = transform.position.x + itsWorldHeight * itsWorldAspect / 2;
        return thePoint;
    }
        
}

#endif // !KODE_STRIP
