using UnityEngine;
using System;

[Serializable]
public class TTAnimationKeyFrame : TTAnimationKeyFrameBase
{
	
	/// <summary>
	/// Kept private and reached only through SetTime and GetTime; the copy constructor copies it
	/// directly.
	/// </summary>
	private float itsTime; 
	/// <summary>
	/// The position is stored as these two floats, which the itsPosition property reads and writes.
	/// </summary>
	public float itsX;
	public float itsY;

	public float itsScale;
	public Quaternion itsRotation;

	public float itsDepth;
	public float itsAlpha;
	
	/// <summary>
	/// Stays 1 when the first constructor is used, because that constructor takes no speed; the
	/// copy constructor carries it over.
	/// </summary>
	private float itsSpeed = 1;
	
	public TTAnimationKeyFrame (float theTime, Vector2 thePosition, Quaternion theRotation, float theScale, float theDepth, float theAlpha  )
	{	
		itsPosition = thePosition;
		itsTime  = theTime;
		itsScale = theScale;
		itsRotation = theRotation;
		
		itsDepth = theDepth;
		itsAlpha = theAlpha;
	
	}
	
	public TTAnimationKeyFrame (TTAnimationKeyFrame theOther)
	{	
		itsPosition = theOther.itsPosition;
		itsTime  = theOther.itsTime;
		itsScale = theOther.itsScale;
		itsRotation = theOther.itsRotation;
		
		itsDepth = theOther.itsDepth;
		itsAlpha = theOther.itsAlpha;
		itsSpeed = theOther.itsSpeed;
	
	}
	
	/// <summary>
	/// Time and speed are not compared, so two frames with the same pose at different times count
	/// as the same.
	/// </summary>
	public bool IsTheSameAs(TTAnimationKeyFrame theOther)
	{
		if (theOther.itsPosition==this.itsPosition
			&& theOther.itsScale==this.itsScale
			&& theOther.itsRotation==this.itsRotation
			&& theOther.itsDepth==this.itsDepth
			&& theOther.itsAlpha==this.itsAlpha)
		{
			return true;
		}
		else
		{
			return false;
		}
	}
	public Vector2 itsPosition { get
		{
			return new Vector2(itsX,itsY);
		}
		set 
		{
			itsX = value.x;
			itsY = value.y;
		}
	}
	
	
	public void SetTime(float theTime)
	{
		itsTime = theTime;
	}
	public float GetTime()
	{
		return itsTime;
	}
	
	public void SetSpeed(float theSpeed)
	{
		// Stores the magnitude only, so -2 and 2 both give a speed of 2.
		itsSpeed = Mathf.Abs(theSpeed);
	}
	public float GetSpeed()
	{
		return itsSpeed;
	}


}
