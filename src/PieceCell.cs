/*
 * Data holders for merged building-piece meshes, with no logic of their own: a PieceEntry ties one
 * WearNTear to its PieceCell and lists its PieceRange strips in that cell's PieceGroupMesh
 * objects. A cell keeps its entries in a HashSet, so adding the same entry twice has no effect.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ValheimCommunityPatch;

internal sealed class PieceEntry
{
  public WearNTear W;
  public int Id;
  public int Index;
  public PieceCell Cell;
  public Vector4 UVOffset;
  public int SnowBucket;
  public int Stage;
  public int Gen;
  public bool InMesh;
  public bool Suspended;
  public bool Hidden;
  public readonly List<PiecePart> Parts = [];
  public readonly List<MeshRenderer> Renderers = [];
  public readonly List<PieceLodGroup> Groups = [];
  public readonly List<PieceRange> Ranges = [];
}

internal sealed class PieceGroupMesh
{
  public Mesh Mesh;
  /// <summary>
  /// Indices are stored as ushort, so no index can exceed 65535.
  /// </summary>
  public ushort[] Orig;
  public ushort[] Cur;
  public GraphicsBuffer Index;  // Mesh.GetIndexBuffer cached
  public bool Dirty;
}

internal sealed class PieceCell
{
  public long Key;
  public Vector3 Origin;
  public readonly HashSet<PieceEntry> Pieces = [];
  /// <summary>
  /// Starting at float.MinValue makes any real time compare as later than the last build.
  /// </summary>
  public float LastBuild = float.MinValue;
  public bool Stale;
  public float LastChange;
  public readonly List<PieceGroupMesh> Meshes = [];
  public int Dead;              // dead triangle slots across the meshes
  public PieceMerge.PieceBuild Build;   // background bake
  public GameObject Root;
}
