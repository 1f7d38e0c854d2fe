/*
 * Holds the lines, images and meshes drawn on one scene-graph layer and keeps state derived from
 * them: whether an eraser is present, a stacking depth handed to each new stroke, bounds, color,
 * and how many recorded points are visible. Lines and meshes register a destroy handler when
 * added, so they drop out of the lists once they report destruction. The layer's depth combines
 * its own value with its recording node's depth, is clamped to 0..1, and is cached per scene-graph
 * depth generation until SetDepth invalidates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class TTSceneGraphLayer : TTSceneGraphNode {

  /// <summary>
  /// Set by CheckForEraser from the lines and by AddMesh for eraser meshes.
  /// </summary>
  bool               itsHasEraser;
  /// <summary>
  /// Starts at minus one line thickness and drops by one thickness for every line added or depth
  /// consumed. With thickness t, the first line gets -t and the second -2t, after which
  /// GetThickness reports 3t.
  /// </summary>
  float              itsLineDepth;
  /// <summary>
  /// Created lazily by CalculateBounds the first time it has a value, then moved to the world
  /// bounds center.
  /// </summary>
  Transform          itsBoundsCenter;
  TTBoundingBox      itsBoundingBox;
  /// <summary>
  /// Incremented by AddPoint and overwritten by SetNumberOfVisiblePoints.
  /// </summary>
  int                itsNumberOfVisiblePoints;
  bool               itsHasHiddenPoints;
  bool               itsIsBaked;
  public bool        IsRewinded;
  /// <summary>
  /// Order matters: eraser lines are inserted at the front and the others are appended.
  /// </summary>
  List<TTSceneGraphLine>  itsLines  = new List<TTSceneGraphLine>();
  List<TTSceneGraphImage> itsImages = new List<TTSceneGraphImage>();
  List<TTSceneGraphMesh>  itsMeshes = new List<TTSceneGraphMesh>();

  Color itsCurrentColor = Color.white;

  public TTSceneGraphLayer( Guid theNodeID, bool theIsFavourite, bool theIsOpened, Transform theParent, TTSceneGraph theSceneGraph, TTUniverse theUniverse ) : base( theNodeID, theIsFavourite, "layer", true, theSceneGraph, theUniverse ) {
    itsIsImportantForDepth = true;
    itsLineDepth = -1 * TTDataStoreNodeDepthManager.itsLineThickness; // we need to remove one layer so our own number isnt taken.
  }
  public override float GetThickness()  {
    return Mathf.Abs( itsLineDepth );
  }
  public void CleanupEmptyLines() {
    // Remove lines with fewer than two points and other strokes without any point
    List<TTSceneGraphLine> aLinesToRemove = new List<TTSceneGraphLine>();
    foreach ( TTSceneGraphLine aLine in itsLines ) {
      if ( aLine.GetIsLine() ) {
        // A true line is removed only at 0 or 1 points; a count of -1 is left alone.
        if ( aLine.GetPointCountToRender() < 2 && aLine.GetPointCountToRender() > -1 ) {
          aLinesToRemove.Add( aLine );
        }
      } else if ( aLine.GetPointCountToRender() == 0 ) {
        aLinesToRemove.Add( aLine );
      }
    }

    // Destruction runs in a second pass, so itsLines is not edited while it is being enumerated;
    // HandleEventLineDestroy removes lines from it.
    foreach ( TTSceneGraphLine aLine in aLinesToRemove ) {
      aLine.Destroy();
    }
  }
  void InitializeBoundsCenter() {
    itsBoundsCenter = new GameObject( "BoundsCenter" ).transform;
    itsBoundsCenter.SetParent( GetTransform() );
    itsBoundsCenter.localPosition = Vector3.zero;
    itsBoundsCenter.localRotation = Quaternion.identity;
    itsBoundsCenter.localScale    = Vector3.one;
    itsBoundingBox = new TTBoundingBox( GetTransform() );
  }
  /// <summary>
  /// The base computes the bounds. When they exist, the center transform and box are updated; the
  /// parent cache is invalidated even when the bounds are null.
  /// </summary>
  public override Bounds? CalculateBounds() {
    Bounds? aBounds = base.CalculateBounds();

    if ( aBounds.HasValue ) {
      if ( itsBoundsCenter == null ) {
        InitializeBoundsCenter();
      }

      itsBoundsCenter.position = aBounds.Value.center;
      itsBoundingBox.SetBounds( aBounds.Value );
    }

    InvalidateParentBoundsCache();
    return aBounds;
  }
  public override Bounds? GetBounds() {
    TTSceneGraphAnimations aNodeAnimations = GetNodeAnimations();
    // Animation bounds take precedence. Without animations, the result stays null until
    // CalculateBounds has created the box.
    if ( aNodeAnimations != null ) {
      return aNodeAnimations.GetBounds();
    } else {
      if ( itsBoundingBox == null ) {
        return null;
      } else {
        return itsBoundingBox.GetBounds();
      }
    }
  }
  public override float GetDepth() {
    return Mathf.Clamp( GetRecordingDepth(), 0f, 1f );
  }
  public override float GetDepthModyfiedByAnimations() {
    // The value is reused while the scene graph's depth generation is unchanged; SetDepth forces a
    // recompute by resetting the generation to -1.
    if ( _cachedDepthCalcGen == itsSceneGraph.DepthCalcGeneration ) {
      return _cachedDepthModByAnims;
    }
    float retval = 0.0F;
    TTSceneGraphAnimations aNodeAnimations = GetNodeAnimations();
    // Animated depth is recording depth plus animation depth, clamped. For example, 0.8 + 0.4 =
    // 1.2 gives 1.0.
    if ( aNodeAnimations.GetAnimations().Count != 0 ) {
      retval = GetRecordingDepth() + aNodeAnimations.GetDepth();
    } else {
      retval = GetRecordingDepth();
    }
    retval = Mathf.Clamp( retval, 0f, 1f );
    _cachedDepthModByAnims = retval;
    _cachedDepthCalcGen = itsSceneGraph.DepthCalcGeneration;
    return retval;
  }
  /// <summary>
  /// When theModifyRecordingNode is set, only the difference is pushed into the recording node and
  /// itsDepth is kept. With itsDepth 0.2 and theDepth 0.5, the recording node receives 0.3. The
  /// equality shortcut applies only to the direct path.
  /// </summary>
  public override void SetDepth( float theDepth, bool theModifyRecordingNode = false ) {
    if ( !theModifyRecordingNode && itsDepth == theDepth ) {
      return;
    }
    if ( theModifyRecordingNode ) {
      GetNodeRecording().SetDepth( theDepth - itsDepth, false );
    } else {
      itsDepth = theDepth;
    }
    _cachedDepthCalcGen = -1;
    itsSceneGraph.MarkDepthDirty();
  }
  float GetRecordingDepth() {
    TTSceneGraphNode aRecording = GetNodeRecording();
    if ( aRecording == null ) {
      return itsDepth;
    } else {
      // Own depth plus recording depth, clamped: 0.7 + 0.5 gives 1.0.
      return Mathf.Clamp( itsDepth + aRecording.GetDepth(), 0f, 1f );
    }
  }
  public override Vector3 GetBoundsCenter() {
    if ( itsBoundsCenter == null ) {
      // Stays zero until CalculateBounds has produced bounds at least once.
      return Vector3.zero;
    }
    return itsBoundsCenter.position;
  }
  public bool GetIsBaked() {
    return itsIsBaked;
  }
  public void SetIsBaked( bool isBaked ) {
    itsIsBaked = isBaked;
  }
  /// <summary>
  /// Returns the live list, so callers see later additions and removals.
  /// </summary>
  public List<TTSceneGraphLine> GetLines() {
    return itsLines;
  }
  public List<TTSceneGraphImage> GetImages() {
    return itsImages;
  }
  public List<TTSceneGraphMesh> GetMeshes() {
    return itsMeshes;
  }

  /// <summary>
  /// Returns true if this layer and theOther both contain mesh/image
  /// references with matching handles/file-keys, and the lists are
  /// the same length with at least one entry.  Lines are not compared.
  /// </summary>
  public bool SharesContentWith( TTSceneGraphLayer theOther ) {
    if ( theOther == null || theOther == this ) return false;
    List<TTSceneGraphMesh>  aOtherMeshes = theOther.itsMeshes;
    List<TTSceneGraphImage> aOtherImages = theOther.itsImages;
    if ( itsMeshes.Count != aOtherMeshes.Count ) return false;
    if ( itsImages.Count != aOtherImages.Count ) return false;
    if ( itsMeshes.Count == 0 && itsImages.Count == 0 ) return false;

    // The comparison is positional: the same meshes or images in a different order count as not
    // shared.
    for ( int i = 0; i < itsMeshes.Count; i++ ) {
      if ( !itsMeshes[i].GetHandle().Equals( aOtherMeshes[i].GetHandle() ) ) return false;
    }
    for ( int i = 0; i < itsImages.Count; i++ ) {
      if ( itsImages[i].GetFileKey() != aOtherImages[i].GetFileKey() ) return false;
    }
    return true;
  }
  public void SetColor( Color theColor ) {
    // The color is also stored, so GetColor returns it, and the shared static dirty flag is
    // raised.
    TTSceneGraphNode.PropertiesDirty = true;
    itsCurrentColor = theColor;
    foreach ( TTSceneGraphImage aImage in itsImages ) {
      aImage.SetMaterialColor( theColor );
    }
    foreach ( TTSceneGraphMesh aMesh in itsMeshes ) {
      aMesh.SetMaterialColor( theColor );
    }
    foreach ( TTSceneGraphLine aLine in itsLines ) {
      aLine.SetMaterialColor( theColor );
    }
  }
  public Color GetColor() {
    return itsCurrentColor;
  }
  public override void SetScaleLocal( float theScale ) {
    base.SetScaleLocal( theScale );
  }
  public bool GetHasEraser() {
    return itsHasEraser;
  }
  public bool GetHasContent() {
    return ( itsLines.Count > 0 || itsImages.Count > 0 || itsMeshes.Count > 0 );
  }
  public bool GetHasNonEraserContent() {
    // Any image counts as content; lines and meshes count only when they are not erasers.
    if ( itsImages.Count > 0 ) return true;
    foreach ( TTSceneGraphLine aLine in itsLines ) {
      if ( !aLine.GetIsEraser() ) return true;
    }
    foreach ( TTSceneGraphMesh aMesh in itsMeshes ) {
      if ( !aMesh.GetIsEraser() ) return true;
    }
    return false;
  }
  void CheckForEraser() {
    // Only lines are inspected here.
    foreach ( TTSceneGraphLine aLine in itsLines ) {
      if ( aLine.GetIsEraser() ) {
        itsHasEraser = true;
        return;
      }
    }

    itsHasEraser = false;
  }
  public override void SetRenderLayer( int theRenderLayerOriginal ) {
    base.SetRenderLayer( theRenderLayerOriginal);
  }
  public void AddPoint( TTDrawCommandLineAddPoint theCommandAddPoint )
  {
    itsNumberOfVisiblePoints++;
  }
  public int GetVertexCount()
  {
    int retval = 0;
    foreach ( TTSceneGraphLine aLine in itsLines ) {
      retval += aLine.GetVertexCount();
    }
    return retval;
  }
  public int GetNumberOfVisiblePoints()
  {
    return itsNumberOfVisiblePoints;
  }
  public bool GetHasHiddenPoints()
  {
    return itsHasHiddenPoints;
  }
  public void ClearHasHiddenPoints()
  {
    itsHasHiddenPoints = false;
  }
  /// <summary>
  /// Spreads a layer-wide point count across lines by walking the add-point commands in order. With
  /// commands for line A, A, B, C and thePointNumber 3, A gets 2, B gets 1, C gets 0, and hidden
  /// points is true.
  /// </summary>
  public void SetNumberOfVisiblePoints( int thePointNumber, List<TTDrawCommandLineAddPoint> thePointCommands) {
    itsNumberOfVisiblePoints = thePointNumber;
    itsHasHiddenPoints = thePointNumber < thePointCommands.Count;
    Dictionary<Guid, int> aLineIDToVisiblePointCount = new Dictionary<Guid, int>();
    foreach ( TTSceneGraphLine line in itsLines ) {
      aLineIDToVisiblePointCount[line.GetID()] = 0;
    }
    for ( int i = 0; i < itsNumberOfVisiblePoints; i++ ) {
      // A point number larger than the command list stops at the list's end.
      if ( i == thePointCommands.Count ) {
        break;
      }
      Guid aLineID = thePointCommands[i].GetNodeID();
      // An unknown line ID is logged and skipped but still uses up one of the visible slots.
      if ( !aLineIDToVisiblePointCount.ContainsKey( aLineID ) ) {
        Debug.LogError( "cannot set number of visible points for lineid: " + aLineID);
        continue;
      }
      aLineIDToVisiblePointCount[aLineID]++;
    }

    foreach ( TTSceneGraphLine line in itsLines ) {
      // Every line was seeded with 0 above, so this lookup cannot miss.
      int count = aLineIDToVisiblePointCount[line.GetID()];
      line.SetPointCountToRender( count );
    }
  }
  public override void Flip(  Vector3 theFlipPivot, Vector3 theFlipAxis, bool theModifyRecordingNode ) {
    base.Flip( theFlipPivot, theFlipAxis, theModifyRecordingNode );
  }
  public override Color GetGizmoColor() {
    return Color.green;
  }
  public override void DrawGizmos() {
    base.DrawGizmos();

    if ( itsBoundsCenter != null ) {
      Gizmos.DrawWireCube( itsBoundsCenter.position, Vector3.one * 1.5f );
    }

    Gizmos.DrawSphere( GetTransform().position, 1.0f );
  }
  public void AddLine( TTSceneGraphLine theLine, bool theIsLoading = false ) {
    theLine.EventDestroy += HandleEventLineDestroy;
    // The line takes the current depth slot, and the next line gets a slot one thickness deeper.
    theLine.SetPointDepth( itsLineDepth );

    itsLineDepth -= TTDataStoreNodeDepthManager.itsLineThickness;

    // Outside loading, the existing lines are refinished whenever a line is added.
    if ( !theIsLoading ) {
      if ( itsLines.Count != 0 ) {
        foreach ( TTSceneGraphLine line in itsLines ) {
          line.Refinish();
        }
      }
    }

    if ( theLine.GetIsEraser() ) {
      itsLines.Insert( 0, theLine );
    } else {
      itsLines.Add( theLine );
    }

    if ( !theIsLoading ) {
      CheckForEraser();
    }
    // Reapplies the layer's global alpha locally, so the newly added line follows it.
    SetAlphaLocal( GetAlphaGlobal() );
  }
  /// <summary>
  /// Hands out a depth slot without adding a line, advancing the same counter AddLine uses.
  /// </summary>
  public float ConsumeLineDepth() {
    float aDepth = itsLineDepth;
    itsLineDepth -= TTDataStoreNodeDepthManager.itsLineThickness;
    return aDepth;
  }
  void HandleEventLineDestroy( Guid theLineID ) {
    TTSceneGraphLine aLineToRemove = null;
    // If IDs repeat, the last matching line is the one removed.
    foreach ( TTSceneGraphLine aLine in itsLines ) {
      if ( aLine.GetID().Equals( theLineID ) ) {
        aLineToRemove = aLine;
      }
    }
    if ( aLineToRemove != null ) {
      itsLines.Remove( aLineToRemove );
    }
  }

  public void AddImage( TTSceneGraphImage theImage ) {
    itsImages.Add( theImage );
    for (int i = 0; i < 3; i++) {
      Transform trans = theImage.GetTransform();
    }
  }

  public void AddMesh( TTSceneGraphMesh theMesh, bool thePreserveOrder = false ) {
    theMesh.EventDestroy += HandleEventMeshDestroy;
    // Meshes follow the same ordering as lines: erasers at the front, the others appended.
    if ( theMesh.GetIsEraser() ) {
      // Insert at index 0 by default, but keep the caller's order when
      // thePreserveOrder is set.
      if ( thePreserveOrder ) {
        itsMeshes.Add( theMesh );
      } else {
        itsMeshes.Insert( 0, theMesh );
      }
      itsHasEraser = true;
    } else {
      itsMeshes.Add( theMesh );
    }
  }
  public void HandleEventMeshDestroy( Guid theMeshID ) {
    TTSceneGraphMesh aMeshToRemove = null;
    foreach ( TTSceneGraphMesh aMesh in itsMeshes ) {
      if ( aMesh.GetID().Equals( theMeshID ) ) {
        aMeshToRemove = aMesh;
      }
    }
    if ( aMeshToRemove != null ) {
      itsMeshes.Remove( aMeshToRemove );
    }
  }
  protected override void DestroyStuff() {
    // Only baked layers destroy their lines here, walking the list from the end before clearing
    // it.
    if (GetIsBaked()) {
      List<TTSceneGraphLine> aLines = GetLines();
      for ( int i = aLines.Count - 1; i >= 0; i-- ) {
        aLines[i].DestroyTree( true, true );
      }
      aLines.Clear();
    }
  }
}
/// <summary>
/// One sampled stroke point with its color, thickness, time stamp and an interpolation flag.
/// </summary>
public struct TTLinePoint {
  public Vector3 itsPosition;
  public Color   itsColor;
  public float   itsThickness;

  public Vector3 itsVertex1;
  public Vector3 itsVertex2;

  public float   itsTimeStamp;
  public bool itsIsInterPolated;

  public TTLinePoint( Vector3 thePosition, Color theColor, float theThickness, float theTimeStamp, bool theIsInterpolated ) {
    itsPosition = thePosition;
    itsColor    = theColor;
    itsThickness = theThickness;

    // The two vertices start at zero; the constructor takes no value for them.
    itsVertex1  = Vector3.zero;
    itsVertex2  = Vector3.zero;

    itsIsInterPolated = theIsInterpolated;
    itsTimeStamp      = theTimeStamp;
  }
}
