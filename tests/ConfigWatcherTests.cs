/*
 * The test creates a temporary folder with one file and sets the fix's poll interval to 2 s. It
 * then builds a FileSystemWatcher with MONO_MANAGED_WATCHER set only while the constructor runs,
 * and checks through reflection that its private watcher is Mono's DefaultWatcher. The file is
 * rewritten every 0.1 s for 6.5 s while each Changed event's time is recorded. The events must
 * then be at least two and more than 1.9 s apart, which shows the scans follow the set interval.
 * The interval is restored and the folder deleted in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ValheimCommunityPatch.Patches.Performance;
using Xunit;

// Config Watcher Polling on Mono's own polling watcher (System.IO.DefaultWatcher), which Mono picks
// for a FileSystemWatcher created while MONO_MANAGED_WATCHER is set.
[Collection("Plugin")]
public class ConfigWatcherTests
{
    [Fact]
    public void Watcher_ScansAtTheSetInterval_AndStillSeesEdits()
    {
        Assert.False(PluginFixture.Logged("DefaultWatcher"));
        // The fix must not have stood down; otherwise this test would time the plain watcher.
        Assert.False(PluginFixture.Logged("Fix Config Watcher Polling", "stands down"));
        // A fresh GUID in the folder name keeps separate runs from sharing files.
        string dir = Path.Combine(Path.GetTempPath(), "vcp-watch-" + Guid.NewGuid().ToString("N"));
        string file = Path.Combine(dir, "mod.cfg");
        Directory.CreateDirectory(dir);
        File.WriteAllText(file, "0");
        // The previous interval is saved so the finally block can restore it.
        float interval = ConfigWatcherPollingPatch.PollInterval.Value;
        ConfigWatcherPollingPatch.PollInterval.Value = 2f;
        var seen = new List<double>();
        Stopwatch clock = Stopwatch.StartNew();
        try
        {
            // Mono reads the variable as each watcher is made.
            FileSystemWatcher watcher;
            // The old value may be null, and setting null afterwards removes the variable again.
            string managed = Environment.GetEnvironmentVariable("MONO_MANAGED_WATCHER");
            Environment.SetEnvironmentVariable("MONO_MANAGED_WATCHER", "1");
            try { watcher = new FileSystemWatcher(dir); }
            finally { Environment.SetEnvironmentVariable("MONO_MANAGED_WATCHER", managed); }
            using (watcher)
            {
                Assert.Equal("System.IO.DefaultWatcher", typeof(FileSystemWatcher).GetField("watcher",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(watcher).GetType().FullName);
                // Changed fires on the watcher's own thread, so every access to the list takes its
                // lock.
                watcher.Changed += (sender, e) => { lock (seen) seen.Add(clock.Elapsed.TotalSeconds); };
                watcher.EnableRaisingEvents = true;
                // Edited every 0.1 s, the file has changed by every scan, so each scan raises Changed.
                for (int i = 1; clock.Elapsed.TotalSeconds < 6.5; i++)
                {
                    Thread.Sleep(100);
                    File.WriteAllText(file, i.ToString());
                }
            }
        }
        finally
        {
            ConfigWatcherPollingPatch.PollInterval.Value = interval;
            Directory.Delete(dir, true);
        }

        // This stays under the lock, because a late scan could still add to the list.
        lock (seen)
        {
            // Two events give at least one gap to measure; 6.5 s at 2 s per scan allows about
            // three.
            Assert.True(seen.Count >= 2, "edits seen: " + seen.Count);
            // The 1.9 s bound leaves 0.1 s of slack below the 2 s interval.
            for (int i = 1; i < seen.Count; i++)
                Assert.True(seen[i] - seen[i - 1] > 1.9, "scans " + (seen[i] - seen[i - 1]) + " s apart");
        }
    }
}
