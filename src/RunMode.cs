/*
 * Reports how the process runs: headless when the graphics device is Null, and server and
 * dedicated flags read from the current ZNet and cached until that instance changes.
 * InLoadingScreen works from the local player instead.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimCommunityPatch;

internal static class RunMode
{
  private static ZNet _resolvedFor;
  private static bool _isServer;
  private static bool _isDedicated;
  private static readonly bool _headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

  internal static bool IsHeadless => _headless;

  internal static bool IsServer
  {
    get
    {
      Resolve();
      return _isServer;
    }
  }

  internal static bool IsDedicated
  {
    get
    {
      Resolve();
      return _isDedicated;
    }
  }

  internal static bool InLoadingScreen()
  {
    // Having no local player counts as loading, and so does a teleport in progress.
    return Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting();
  }

  // cached per ZNet instance
  private static void Resolve()
  {
    ZNet net = ZNet.instance;
    if (ReferenceEquals(net, _resolvedFor))
      return;
    // With no ZNet both flags read false, and the next instance that appears is read anew.
    if (ReferenceEquals(net, null))
    {
      _resolvedFor = null;
      _isServer = false;
      _isDedicated = false;
      return;
    }
    _isServer = net.IsServer();
    _isDedicated = net.IsDedicated();
    _resolvedFor = net;
  }
}
