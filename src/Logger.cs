using BepInEx.Logging;

namespace ValheimCommunityPatch
{
    // The plugin's log, over the log source the plugin writes to.
    internal static class Logger
    {
        private static readonly ManualLogSource Source = BepInEx.Logging.Logger.CreateLogSource("ValheimCommunityPatch");

        // Whether callers build debug-only messages; the log's listeners decide which levels they show.
        internal static bool DebugEnabled { get; set; } = true;

        internal static void LogDebug(object message) => Source.LogDebug(message);

        internal static void LogInfo(object message) => Source.LogInfo(message);

        internal static void LogWarning(object message) => Source.LogWarning(message);

        internal static void LogError(object message) => Source.LogError(message);
    }
}
