/*
 * Tracks a smoothed pointer position. SetPosition filters each sample and moves the previous
 * smoothed value into the old slot, so direction and speed compare the last two filtered
 * positions.
 */
using UnityEngine;

public class TTPointer
{
	public DoubleExponentialFilterVector2	itsFilter = new DoubleExponentialFilterVector2( 0.3f );
	public DoubleExponentialFilterVector2	itsFilterDirection = new DoubleExponentialFilterVector2( 0.3f );

	public Vector2	itsPositionOld;
	public Vector2	itsPositionCurrent;

	
	public void SetPosition( Vector2 thePosition )
	{
		itsFilter.observe(thePosition);
		thePosition = itsFilter.predict(0);
		itsPositionOld = itsPositionCurrent;
		itsPositionCurrent = thePosition;
	}
	
	
	public Vector2 GetDirection()
	{
		Vector2 aDirection = (itsPositionCurrent - itsPositionOld);
		// In Unity, a near-zero step normalizes to the zero vector.
		aDirection.Normalize();
		return aDirection;
	}

	
	public Vector2 GetSpeed()
	{
		return (itsPositionCurrent - itsPositionOld);
	}
	

}
