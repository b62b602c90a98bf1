namespace ValheimCommunityPatch;

// Where a fix runs: on a client, on a server, or on both.
internal enum Side
{
  Client,
  Server,
  Both
}
