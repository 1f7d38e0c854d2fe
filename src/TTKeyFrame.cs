/*
 * Compares this keyframe with another and records in a caller-supplied list which kinds of
 * animation differ between them. Alpha is checked first, then depth, then position, rotation and
 * scale, and the method returns at the first difference found, so each call adds at most one type
 * and never adds a duplicate.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// TTシステムのキーフレーム。
/// 後方補間の場合はこのクラスを利用する。
/// </summary>
[System.Serializable]
public class TTKeyFrame : TTAnimationKeyFrame {
    /// <summary>
    /// コンストラクタ
    /// </summary>
    public TTKeyFrame( float theTime, Vector2 thePosition, Quaternion theRotation, float theScale, float theDepth, float theAlpha ) : base( theTime, thePosition, theRotation, theScale, theDepth, theAlpha ) {
    }

    /// <summary>
    /// 同一かのチェック
    /// </summary>
    public bool IsSameAs( object obj, List<TTAnimation.eAnimationType> theAnimationTypes ) {	// obj is TTKeyFrame
        // obj must be a non-null TTKeyFrame; otherwise theKey is null and the field reads below
        // throw.
        TTKeyFrame theKey = obj as TTKeyFrame;

        if( itsAlpha != theKey.itsAlpha ) {
            if( !theAnimationTypes.Contains( TTAnimation.eAnimationType.eAlpha ) ) {
                theAnimationTypes.Add( TTAnimation.eAnimationType.eAlpha );
            }

            // Returning here means a key differing in both alpha and position records only eAlpha.
            return false;
        }

        if( itsDepth != theKey.itsDepth ) {
            if( !theAnimationTypes.Contains( TTAnimation.eAnimationType.eDepth ) ) {
                theAnimationTypes.Add( TTAnimation.eAnimationType.eDepth );
            }

            return false;
        }

        // Depth and alpha are already known equal, so only position, rotation and scale decide the
        // result here.
        if( ( itsPosition.x == theKey.itsPosition.x ) && ( itsPosition.y == theKey.itsPosition.y ) && ( itsRotation == theKey.itsRotation ) && ( itsScale == theKey.itsScale ) && ( itsDepth == theKey.itsDepth ) && ( itsAlpha == theKey.itsAlpha ) ) {
            return true;
        } else {
            if( !theAnimationTypes.Contains( TTAnimation.eAnimationType.eTransform ) ) {
                theAnimationTypes.Add( TTAnimation.eAnimationType.eTransform );
            }

            return false;
        }
    }

    /// <summary>
    /// ハッシュコードを取得
    /// </summary>
	public override int GetHashCode() {
        return base.GetHashCode();
    }
}
