/*
 * Records Unity draw calls for scene-graph lines, baked meshes and images, and computes the tile
 * offsets used to draw copies of content in a wrapping (toroidal) universe. Each drawing method
 * exists twice, for CommandBuffer and for RasterCommandBuffer, with the same body. A public draw
 * skips nodes that are inactive in the hierarchy, picks the colour-coded or the original property
 * block, and builds a world matrix with GetTransformationMatrix. It then shifts that matrix by a
 * 2D clone offset with TranslateTransformationMatrix. Snapshot variants wrap an ordinary draw with
 * a temporary _Alpha override. The wrap helpers treat universeSize as a half-size, so one tile is
 * twice that size.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace Velreno.LWRPRendering
{
  public static class DrawUtil
  {

    // Bitflags identifying which torus neighbours a full-canvas copy covers.
    // Values are powers of two so they can be combined and tested with a bit AND.
    public const byte CloneFlagLeft = 1;
    public const byte CloneFlagRight = 2;
    public const byte CloneFlagDown = 4;
    public const byte CloneFlagUp = 8;

    /// <summary>
    /// Records the meshes of a line for one tile copy; cloneOffset is a world-space shift, and
    /// Vector2.zero draws the line where it is.
    /// </summary>
    public static void DrawFinishedLine(CommandBuffer commandBuffer, TTSceneGraphLine line, Material material, Vector2 cloneOffset, bool colorCoding)
    {
      // A node whose GameObject is inactive in the hierarchy records nothing, so disabling a
      // parent hides every line beneath it.
      if (!line.GetGameObject().activeInHierarchy)
      {
        return;
      }

      // With colorCoding set, the node's colour-coded block is used; otherwise its original block
      // is used, which is the block the snapshot methods edit.
      var materialProps = colorCoding ? line.GetMaterialProperties() : line.GetOriginalMaterialProperties();
      // The offset is added after the local-to-world transform, so it moves the line in world
      // units whatever its rotation or scale.
      var transformationMatrix = TranslateTransformationMatrix(GetTransformationMatrix(line), cloneOffset);

      DrawFinishedLineMeshes(commandBuffer, line, material, transformationMatrix, materialProps);
    }

    /// <summary>
    /// Draws up to three meshes with the same matrix and property block, each with submesh index 0
    /// and shader pass 0.
    /// </summary>
    static void DrawFinishedLineMeshes(CommandBuffer commandBuffer, TTSceneGraphLine line, Material material, Matrix4x4 transformationMatrix, MaterialPropertyBlock materialProps)
    {
      // The body mesh is drawn only when the line is finished and its final mesh is active; the
      // caps below are checked on their own and can be drawn without it.
      if (line.IsFinished() && line.IsFinalMeshActive())
      {
        commandBuffer.DrawMesh(line.GetFinalMesh(), transformationMatrix, material, 0, 0, materialProps);
      }

      // Each cap needs both its active flag and a non-null mesh, so a cap that was never built is
      // skipped rather than passed to DrawMesh.
      if (line.IsEndCapActive() && line.GetEndCapMesh() != null)
      {
        commandBuffer.DrawMesh(line.GetEndCapMesh(), transformationMatrix, material, 0, 0, materialProps);
      }

      if (line.IsStartCapActive() && line.GetMeshStartCap() != null)
      {
        commandBuffer.DrawMesh(line.GetMeshStartCap(), transformationMatrix, material, 0, 0, materialProps);
      }

    }

    /// <summary>
    /// Same steps as the CommandBuffer overload, recorded into a RasterCommandBuffer.
    /// </summary>
    public static void DrawFinishedLine(RasterCommandBuffer commandBuffer, TTSceneGraphLine line, Material material, Vector2 cloneOffset, bool colorCoding)
    {
      if (!line.GetGameObject().activeInHierarchy)
      {
        return;
      }

      var materialProps = colorCoding ? line.GetMaterialProperties() : line.GetOriginalMaterialProperties();
      var transformationMatrix = TranslateTransformationMatrix(GetTransformationMatrix(line), cloneOffset);

      DrawFinishedLineMeshes(commandBuffer, line, material, transformationMatrix, materialProps);
    }

    /// <summary>
    /// RasterCommandBuffer counterpart of the mesh drawing above, with the same conditions for body
    /// and caps.
    /// </summary>
    static void DrawFinishedLineMeshes(RasterCommandBuffer commandBuffer, TTSceneGraphLine line, Material material, Matrix4x4 transformationMatrix, MaterialPropertyBlock materialProps)
    {
      if (line.IsFinished() && line.IsFinalMeshActive())
      {
        commandBuffer.DrawMesh(line.GetFinalMesh(), transformationMatrix, material, 0, 0, materialProps);
      }

      if (line.IsEndCapActive() && line.GetEndCapMesh() != null)
      {
        commandBuffer.DrawMesh(line.GetEndCapMesh(), transformationMatrix, material, 0, 0, materialProps);
      }

      if (line.IsStartCapActive() && line.GetMeshStartCap() != null)
      {
        commandBuffer.DrawMesh(line.GetMeshStartCap(), transformationMatrix, material, 0, 0, materialProps);
      }

    }

    /// <summary>
    /// Draws the line once at its own position with _Alpha replaced by the given value, and puts
    /// the old alpha back afterwards.
    /// </summary>
    public static void DrawFinishedLineSnapshot(CommandBuffer commandBuffer, TTSceneGraphLine line, Material material, float alpha)
    {
      // Checked here as well, before _Alpha is touched, so an inactive line leaves its property
      // block unchanged.
      if (!line.GetGameObject().activeInHierarchy)
      {
        return;
      }

      var materialProps = line.GetOriginalMaterialProperties();
      // The earlier value is saved so the override lasts only for the draw recorded below.
      float originalAlpha = materialProps.GetFloat("_Alpha");
      materialProps.SetFloat("_Alpha", alpha);

      // colorCoding is false so that DrawFinishedLine picks the original block, the same object
      // whose _Alpha was just set.
      DrawFinishedLine(commandBuffer, line, material, Vector2.zero, false);

      // Restoring keeps the original block's alpha as it was for any later draw that uses it.
      materialProps.SetFloat("_Alpha", originalAlpha);
    }

    /// <summary>
    /// RasterCommandBuffer version of the finished-line snapshot, with the same save, override and
    /// restore order.
    /// </summary>
    public static void DrawFinishedLineSnapshot(RasterCommandBuffer commandBuffer, TTSceneGraphLine line, Material material, float alpha)
    {
      if (!line.GetGameObject().activeInHierarchy)
      {
        return;
      }

      var materialProps = line.GetOriginalMaterialProperties();
      float originalAlpha = materialProps.GetFloat("_Alpha");
      materialProps.SetFloat("_Alpha", alpha);

      DrawFinishedLine(commandBuffer, line, material, Vector2.zero, false);

      materialProps.SetFloat("_Alpha", originalAlpha);
    }


    /// <summary>
    /// Draws a line that is still being built; it uses the same inactive check, property choice and
    /// offset matrix as the finished path, but a different set of meshes.
    /// </summary>
    public static void DrawUnfinishedLine(CommandBuffer commandBuffer, TTSceneGraphLine line, Material material, Vector2 cloneOffset, bool colorCoding)
    {
      if (!line.GetGameObject().activeInHierarchy)
      {
        return;
      }

      var materialProps = colorCoding ? line.GetMaterialProperties() : line.GetOriginalMaterialProperties();
      var transformationMatrix = TranslateTransformationMatrix(GetTransformationMatrix(line), cloneOffset);

      DrawUnfinishedLineMeshes(commandBuffer, line, material, transformationMatrix, materialProps);
    }

    /// <summary>
    /// An unfinished line is drawn from its list of submeshes instead of a single final mesh.
    /// </summary>
    static void DrawUnfinishedLineMeshes(CommandBuffer commandBuffer, TTSceneGraphLine line, Material material, Matrix4x4 transformationMatrix, MaterialPropertyBlock materialProps)
    {
      var subMeshes = line.GetSubMeshes();
      // Every submesh is drawn in list order, and an empty list draws no body at all.
      foreach (var subMesh in subMeshes)
      {
        commandBuffer.DrawMesh(subMesh, transformationMatrix, material, 0, 0, materialProps);
      }


      // Unlike the finished path, the end cap has no active flag here; any non-null end cap mesh
      // is drawn.
      if (line.GetEndCapMesh() != null)
      {
        commandBuffer.DrawMesh(line.GetEndCapMesh(), transformationMatrix, material, 0, 0, materialProps);
      }

      // The start cap is drawn only when the line reports it as filled and the mesh exists.
      if (line.IsStartCapFilled() && line.GetMeshStartCap() != null)
      {
        commandBuffer.DrawMesh(line.GetMeshStartCap(), transformationMatrix, material, 0, 0, materialProps);
      }
    }

    /// <summary>
    /// RasterCommandBuffer version of DrawUnfinishedLine.
    /// </summary>
    public static void DrawUnfinishedLine(RasterCommandBuffer commandBuffer, TTSceneGraphLine line, Material material, Vector2 cloneOffset, bool colorCoding)
    {
      if (!line.GetGameObject().activeInHierarchy)
      {
        return;
      }

      var materialProps = colorCoding ? line.GetMaterialProperties() : line.GetOriginalMaterialProperties();
      var transformationMatrix = TranslateTransformationMatrix(GetTransformationMatrix(line), cloneOffset);

      DrawUnfinishedLineMeshes(commandBuffer, line, material, transformationMatrix, materialProps);
    }

    static void DrawUnfinishedLineMeshes(RasterCommandBuffer commandBuffer, TTSceneGraphLine line, Material material, Matrix4x4 transformationMatrix, MaterialPropertyBlock materialProps)
    {
      var subMeshes = line.GetSubMeshes();
      foreach (var subMesh in subMeshes)
      {
        commandBuffer.DrawMesh(subMesh, transformationMatrix, material, 0, 0, materialProps);
      }

      if (line.GetEndCapMesh() != null)
      {
        commandBuffer.DrawMesh(line.GetEndCapMesh(), transformationMatrix, material, 0, 0, materialProps);
      }

      if (line.IsStartCapFilled() && line.GetMeshStartCap() != null)
      {
        commandBuffer.DrawMesh(line.GetMeshStartCap(), transformationMatrix, material, 0, 0, materialProps);
      }
    }
    /// <summary>
    /// Snapshot of an unfinished line: _Alpha is overridden on the original block, the line is
    /// drawn without offset or colour coding, then the alpha is restored.
    /// </summary>
    public static void DrawUnfinishedLineSnapshot(CommandBuffer commandBuffer, TTSceneGraphLine line, Material material, float alpha)
    {
      if (!line.GetGameObject().activeInHierarchy)
      {
        return;
      }

      var materialProps = line.GetOriginalMaterialProperties();
      float originalAlpha = materialProps.GetFloat("_Alpha");
      materialProps.SetFloat("_Alpha", alpha);

      DrawUnfinishedLine(commandBuffer, line, material, Vector2.zero, false);

      materialProps.SetFloat("_Alpha", originalAlpha);
    }

    public static void DrawUnfinishedLineSnapshot(RasterCommandBuffer commandBuffer, TTSceneGraphLine line, Material material, float alpha)
    {
      if (!line.GetGameObject().activeInHierarchy)
      {
        return;
      }

      var materialProps = line.GetOriginalMaterialProperties();
      float originalAlpha = materialProps.GetFloat("_Alpha");
      materialProps.SetFloat("_Alpha", alpha);

      DrawUnfinishedLine(commandBuffer, line, material, Vector2.zero, false);

      materialProps.SetFloat("_Alpha", originalAlpha);
    }

    /// <summary>
    /// Draws a baked mesh once at its own transform, then once more for each entry in
    /// cloneTranslations.
    /// </summary>
    public static void DrawBakedMesh(CommandBuffer commandBuffer, TTSceneGraphMesh mesh, Material material, List<Vector2> cloneTranslations, bool colorCoding)
    {
      if (!mesh.GetGameObject().activeInHierarchy)
      {
        return;
      }

      var materialProps = colorCoding ? mesh.GetMaterialProperties() : mesh.GetOriginalMaterialProperties();
      // The primary draw uses the matrix without any offset; offsets are applied only to the
      // copies.
      var transformationMatrix = GetTransformationMatrix(mesh);

      commandBuffer.DrawMesh(mesh.GetMesh(), transformationMatrix, material, 0, 0, materialProps);

      // A null list draws the primary only, and an empty list has the same result because the loop
      // body never runs.
      if (cloneTranslations != null)
      {
        DrawBakedMeshClones(commandBuffer, mesh, material, transformationMatrix, materialProps, cloneTranslations);
      }
    }

    public static void DrawBakedMesh(RasterCommandBuffer commandBuffer, TTSceneGraphMesh mesh, Material material, List<Vector2> cloneTranslations, bool colorCoding)
    {
      if (!mesh.GetGameObject().activeInHierarchy)
      {
        return;
      }

      var materialProps = colorCoding ? mesh.GetMaterialProperties() : mesh.GetOriginalMaterialProperties();
      var transformationMatrix = GetTransformationMatrix(mesh);

      commandBuffer.DrawMesh(mesh.GetMesh(), transformationMatrix, material, 0, 0, materialProps);

      if (cloneTranslations != null)
      {
        DrawBakedMeshClones(commandBuffer, mesh, material, transformationMatrix, materialProps, cloneTranslations);
      }
    }

    /// <summary>
    /// Every copy reuses the primary matrix with one offset added. For example, a translation
    /// column of (3, 4, 0, 1) and an offset of (100, 0) gives (103, 4, 0, 1).
    /// </summary>
    static void DrawBakedMeshClones(CommandBuffer commandBuffer, TTSceneGraphMesh mesh, Material material, Matrix4x4 transformationMatrix, MaterialPropertyBlock materialProperties, List<Vector2> cloneTranslations)
    {
      foreach (var offset in cloneTranslations)
      {
        commandBuffer.DrawMesh(mesh.GetMesh(), TranslateTransformationMatrix(transformationMatrix, offset), material, 0, 0, materialProperties);
      }
    }

    static void DrawBakedMeshClones(RasterCommandBuffer commandBuffer, TTSceneGraphMesh mesh, Material material, Matrix4x4 transformationMatrix, MaterialPropertyBlock materialProperties, List<Vector2> cloneTranslations)
    {
      foreach (var offset in cloneTranslations)
      {
        commandBuffer.DrawMesh(mesh.GetMesh(), TranslateTransformationMatrix(transformationMatrix, offset), material, 0, 0, materialProperties);
      }
    }

    /// <summary>
    /// Baked-mesh snapshot: one primary draw with _Alpha replaced, then the original alpha is
    /// restored.
    /// </summary>
    public static void DrawBakedMeshSnapshot(CommandBuffer commandBuffer, TTSceneGraphMesh mesh, Material material, float alpha)
    {
      if (!mesh.GetGameObject().activeInHierarchy)
      {
        return;
      }

      var materialProps = mesh.GetOriginalMaterialProperties();
      float originalAlpha = materialProps.GetFloat("_Alpha");
      materialProps.SetFloat("_Alpha", alpha);

      // Passing false selects the original block, which carries the overridden alpha.
      DrawBakedMesh(commandBuffer, mesh, material, null, false); // no cloneTranslations

      materialProps.SetFloat("_Alpha", originalAlpha);
    }

    public static void DrawBakedMeshSnapshot(RasterCommandBuffer commandBuffer, TTSceneGraphMesh mesh, Material material, float alpha)
    {
      if (!mesh.GetGameObject().activeInHierarchy)
      {
        return;
      }

      var materialProps = mesh.GetOriginalMaterialProperties();
      float originalAlpha = materialProps.GetFloat("_Alpha");
      materialProps.SetFloat("_Alpha", alpha);

      DrawBakedMesh(commandBuffer, mesh, material, null, false); // no cloneTranslations

      materialProps.SetFloat("_Alpha", originalAlpha);
    }

    /// <summary>
    /// Draws an image as a single mesh, shifted by cloneOffset, using the property block chosen by
    /// colorCoding.
    /// </summary>
    public static void DrawImage(CommandBuffer commandBuffer, TTSceneGraphImage image, Material material, Vector2 cloneOffset, bool colorCoding)
    {

      if (!image.GetGameObject().activeInHierarchy)
      {
        return;
      }

      var materialProps = colorCoding ? image.GetMaterialProperties() : image.GetOriginalMaterialProperties();
      var transformationMatrix = TranslateTransformationMatrix(GetTransformationMatrix(image), cloneOffset);

      commandBuffer.DrawMesh(image.GetMesh(), transformationMatrix, material, 0, 0, materialProps);
    }

    public static void DrawImage(RasterCommandBuffer commandBuffer, TTSceneGraphImage image, Material material, Vector2 cloneOffset, bool colorCoding)
    {
      if (!image.GetGameObject().activeInHierarchy)
      {
        return;
      }

      var materialProps = colorCoding ? image.GetMaterialProperties() : image.GetOriginalMaterialProperties();
      var transformationMatrix = TranslateTransformationMatrix(GetTransformationMatrix(image), cloneOffset);

      commandBuffer.DrawMesh(image.GetMesh(), transformationMatrix, material, 0, 0, materialProps);
    }
    /// <summary>
    /// Image snapshot: overrides _Alpha on the original block, draws the image in place, then
    /// restores the saved alpha.
    /// </summary>
    public static void DrawImageSnapshot(CommandBuffer commandBuffer, TTSceneGraphImage image, Material material, float alpha)
    {
      if (!image.GetGameObject().activeInHierarchy)
      {
        return;
      }

      var materialProps = image.GetOriginalMaterialProperties();
      float originalAlpha = materialProps.GetFloat("_Alpha");
      materialProps.SetFloat("_Alpha", alpha);

      DrawImage(commandBuffer, image, material, Vector2.zero, false);

      materialProps.SetFloat("_Alpha", originalAlpha);
    }

    public static void DrawImageSnapshot(RasterCommandBuffer commandBuffer, TTSceneGraphImage image, Material material, float alpha)
    {
      if (!image.GetGameObject().activeInHierarchy)
      {
        return;
      }

      var materialProps = image.GetOriginalMaterialProperties();
      float originalAlpha = materialProps.GetFloat("_Alpha");
      materialProps.SetFloat("_Alpha", alpha);

      DrawImage(commandBuffer, image, material, Vector2.zero, false);

      materialProps.SetFloat("_Alpha", originalAlpha);
    }

    /// <summary>
    /// Returns the node's local-to-world matrix. If the third column (the world direction of the
    /// local z axis) has a negative z, that whole column is negated; for example, a z scale of -1
    /// gives (0, 0, -1, 0), which becomes (0, 0, 1, 0).
    /// </summary>
    public static Matrix4x4 GetTransformationMatrix(TTSceneGraphNode node)
    {
      Matrix4x4 mat = node.GetTransform().localToWorldMatrix;

      // Only column 2 changes, so the mapping of local x and y and the translation stay the same,
      // while the matrix determinant changes sign.
      if (mat.GetColumn(2).z < 0)
      {
        mat.SetColumn(2, mat.GetColumn(2) * -1);
      }
      return mat;
    }
    /// <summary>
    /// Adds a 2D world-space offset to the translation column of a copy of the matrix; rotation and
    /// scale are left as they are.
    /// </summary>
    public static Matrix4x4 TranslateTransformationMatrix(Matrix4x4 matrix, Vector2 translate)
    {
      var translation = matrix.GetColumn(3);
      // Casting a Vector2 to Vector4 fills z and w with 0, so only x and y of the translation move
      // and w stays 1.
      translation += (Vector4)translate;
      matrix.SetColumn(3, translation);
      return matrix;
    }

    /// <summary>
    /// Fills <paramref name="target"/> with the tile offsets for a tile twice the universe half-size,
    /// starting at <paramref name="startIndex"/>.
    /// </summary>
    public static void FillCloneOffsets(in Vector2 universeSize, Vector2[] target, int startIndex)
    {
      // The tile size is twice the half-size; for example, a universeSize of (50, 30) gives tiles
      // of 100 by 60.
      TTToroidal.FillTileOffsets(new Vector2(universeSize.x * 2, universeSize.y * 2), target, startIndex);
    }
 
    /// <summary>
    /// Computes the axis-aligned world-space AABB of a local-space rectangle transformed by
    /// <paramref name="matrix"/>, and expands <paramref name="min"/>/<paramref name="max"/> to encapsulate it.
    /// Negative scales are handled by picking the matching corner per matrix coefficient sign.
    /// </summary>
    /// <param name="min">Running world-space minimum (in/out).</param>
    /// <param name="max">Running world-space maximum (in/out).</param>
    /// <param name="matrix">Node's localToWorldMatrix (may have negative scale).</param>
    /// <param name="localMin">Local min of the source rect.</param>
    /// <param name="localMax">Local max of the source rect.</param>
    public static void EncapsulateTransformedRect(ref Vector2 min, ref Vector2 max, in Matrix4x4 matrix, Vector2 localMin, Vector2 localMax)
    {
      // Normalise.
      float eMinX = Mathf.Min(localMin.x, localMax.x);
      float eMaxX = Mathf.Max(localMin.x, localMax.x);
      float eMinY = Mathf.Min(localMin.y, localMax.y);
      float eMaxY = Mathf.Max(localMin.y, localMax.y);
 
      // Standard 2-D transform AABB.
      float lox = matrix.m00 * (matrix.m00 >= 0f ? eMinX : eMaxX) + matrix.m01 * (matrix.m01 >= 0f ? eMinY : eMaxY) + matrix.m03;
      // For each output axis, the corner is picked by the sign of each coefficient. For example,
      // with m00 = -2 on the range x 0..1, lox takes x = 1 and gives -2, and hix takes x = 0 and
      // gives 0. The z column is ignored, so the rect is treated as lying at local z = 0.
      float hix = matrix.m00 * (matrix.m00 >= 0f ? eMaxX : eMinX) + matrix.m01 * (matrix.m01 >= 0f ? eMaxY : eMinY) + matrix.m03;
      float loy = matrix.m10 * (matrix.m10 >= 0f ? eMinX : eMaxX) + matrix.m11 * (matrix.m11 >= 0f ? eMinY : eMaxY) + matrix.m13;
      float hiy = matrix.m10 * (matrix.m10 >= 0f ? eMaxX : eMinX) + matrix.m11 * (matrix.m11 >= 0f ? eMaxY : eMinY) + matrix.m13;
 
      // The bounds only ever grow, so the caller must seed min and max (for example with positive
      // and negative infinity) for the first rect to define them.
      if (lox < min.x)
        min.x = lox;
      if (loy < min.y)
        min.y = loy;
      if (hix > max.x)
        max.x = hix;
      if (hiy > max.y)
        max.y = hiy;
    }
 
    /// <summary>
    /// Computes the clone-tile offsets needed to keep a virtual layer fully visible when it wraps across a universe boundary, and writes them into <paramref name="target"/>.
    ///
    /// Returns 1 with a zero offset when wrapping is off or the layer has no bounds.
    /// </summary>
    /// <param name="layer">Layer to evaluate.</param>
    /// <param name="universeSize">Universe half-size.</param>
    /// <param name="wrapping">Whether universe wrapping is enabled.</param>
    /// <param name="target">Receives the offsets; must have length &gt;= 9.</param>
    /// <returns>Number of valid entries written to <paramref name="target"/>.</returns>
    public static int FillWrapCopyOffsets(TTSceneGraphLayer layer, in Vector2 universeSize, bool wrapping, Vector2[] target)
    {
      // A null layer or null bounds both take the unwrapped path below.
      Bounds? bounds = layer?.GetBounds();
      if (!wrapping || bounds == null)
      {
        target[0] = Vector2.zero;
        return 1;
      }

      // universeSize is a half-size, so a tile spans twice that on each axis.
      var tileSize = universeSize * 2f;

      // Wrap the whole bounds centre into the primary "home" tile and treat the layer as a solid block.
      var wrappedBounds = bounds.Value;
      // The whole bounds are moved by one shift into the home tile, so the layer is handled as one
      // solid block and is never split between tiles.
      var centerShift = TTToroidal.CanonicalShift(wrappedBounds.center, tileSize);

      wrappedBounds.center += new Vector3(centerShift.x, centerShift.y, 0f);

      // The border flags describe which universe edges the moved bounds cross.
      var flags = TTToroidal.BorderFlags(wrappedBounds, universeSize); // CloneFlagLeft etc

      int count = 0;
      int[] spatialOrder = TTToroidal.SpatialSlotOrder;

      // All nine slots are visited in the order given by SpatialSlotOrder, so the offsets come out
      // in that order and at most nine are written.
      for (int i = 0; i < 9; i++)
      {
        // Slot 0 is always written. Any other slot is written only when every bit of its mask is
        // present in flags, so a two-bit mask needs both edges crossed.
        int slotIndex = spatialOrder[i];
        byte slotFlags = TTToroidal.TileSlotFlags(slotIndex);


        // always include the primary slot
        if (slotIndex == 0 || (flags & slotFlags) == slotFlags)
          target[count++] = centerShift + TTToroidal.TileOffset(slotIndex, tileSize);
      }

      // Each written entry includes centerShift, so even the primary entry can be non-zero when
      // the layer's centre lies outside the home tile.
      return count;
    }

    /// <summary>Reusable scratch buffer for <see cref="GetCloneTranslationsFromFlags"/>
    /// to avoid per-frame allocations. Callers must copy values out if they need to retain the list across frames.</summary>
    private static readonly List<Vector2> _reusableCloneList = new List<Vector2>(8);

    /// <summary>
    /// Builds a clone-offset list from per-layer wrap <paramref name="flags"/> (<see cref="CloneFlagLeft"/> / <see cref="CloneFlagRight"/> /
    /// <see cref="CloneFlagDown"/> / <see cref="CloneFlagUp"/>) for tile slots 1 to 8.
    /// Returns <see langword="null"/> if no slot matches the flags. Must not store the reference.
    /// </summary>
    /// <returns>Reusable scratch list; caller must copy if persisted, or <see langword="null"/> when empty.</returns>
    public static List<Vector2> GetCloneTranslationsFromFlags(byte flags, in Vector2 universeSize)
    {
      // A flags value of 0 returns at once, without clearing the shared list, so a list returned
      // by an earlier call keeps its old contents.
      if (flags == 0)
        return null;

      _reusableCloneList.Clear();

      var tileSize = new Vector2(universeSize.x * 2, universeSize.y * 2);

      // Slot 0, the home tile, is left out, because the caller draws the primary itself.
      for (int i = 1; i < 9; i++)
      {
        byte slotFlags = TTToroidal.TileSlotFlags(i);
        // A slot matches when all of its mask bits are set. For example, flags of 9 (Left|Up) pass
        // a mask of 1 (Left), since 9 & 1 == 1, but fail a mask of 3 (Left|Right), since 9 & 3 ==
        // 1.
        if ((flags & slotFlags) == slotFlags)
          _reusableCloneList.Add(TTToroidal.TileOffset(i, tileSize));
      }

      // The same list object is returned on every call and cleared on the next non-zero call, so a
      // caller that keeps the reference will see its contents change.
      return _reusableCloneList.Count > 0 ? _reusableCloneList : null;
    }

    /// <summary>
    /// Returns true if the layer's world bounds (with z aligned to the viewport centre) intersect the viewport bounds.
    /// </summary>
    /// <param name="layer">Layer to test; must have a valid (non-null) <see cref="TTSceneGraphLayer.GetBounds"/>.</param>
    /// <param name="viewportBounds">World-space viewport rectangle.</param>
    /// <returns>True if the two bounds intersect.</returns>
    public static bool IsLayerIntersectingViewport(TTSceneGraphLayer layer, Bounds viewportBounds)
    {
      // Calling .Value on a null result throws InvalidOperationException, so callers must make
      // sure the layer has bounds first.
      var b = layer.GetBounds().Value;
      // Giving the layer bounds the viewport's z centre means both boxes always overlap on z, so
      // the result depends only on x and y.
      b.center = new Vector3(b.center.x, b.center.y, viewportBounds.center.z);
      return b.Intersects(viewportBounds);
    }
  }
}
