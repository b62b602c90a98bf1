namespace ValheimCommunityPatch;

/// <summary>
/// One strip of a piece's triangles in a merged mesh: Count indices of Mesh from Start.
/// </summary>
internal sealed class PieceRange
{
  public PieceGroupMesh Mesh;
  public int Start;
  public int Count;
}
