using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Xunit;

// Loads the plugin once, as the mod loader does, for every test; keeps every logged line in Log.
public sealed class PluginFixture : ILogListener
{
    public static readonly List<string> Log = new List<string>();

    public PluginFixture()
    {
        BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "vcp-tests-" + Guid.NewGuid().ToString("N"));
        Logger.Listeners.Add(this);
        Chainloader.Start(new[] { typeof(ValheimCommunityPatch.Plugin).Assembly.Location });
    }

    public static string ConfigFilePath => Path.Combine(BepInEx.Paths.ConfigPath, "BralaDex.ValheimCommunityPatch.cfg");

    public void LogEvent(object sender, LogEventArgs eventArgs)
    {
        lock (Log) Log.Add("[" + eventArgs.Level + "] " + eventArgs.Data);
    }

    // Whether a line holding every one of the given parts was logged.
    public static bool Logged(params string[] parts)
    {
        lock (Log) return Log.Exists(line => Array.TrueForAll(parts, line.Contains));
    }
}

[CollectionDefinition("Plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture>
{
}
