// The example host: does the mod loader's part and no more. It loads the built plugin from a plugins
// folder as the chainloader does, wakes it, starts a world and prints the log to the console.
// Usage: Host.exe [run folder] [-nographics]
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Rendering;

internal static class Program
{
    private static void Main(string[] args)
    {
        // A dedicated server is started with -nographics and renders nothing.
        if (args.Contains("-nographics")) SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        string run = Path.GetFullPath(args.FirstOrDefault(a => !a.StartsWith("-")) ?? "run");
        Paths.ConfigPath = Path.Combine(run, "config");
        string plugins = Path.Combine(run, "plugins");
        Directory.CreateDirectory(plugins);
        foreach (string built in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins"), "*.dll"))
            File.Copy(built, Path.Combine(plugins, Path.GetFileName(built)), true);

        Chainloader.Start(Directory.GetFiles(plugins, "*.dll"));
        new GameObject("_GameMain").AddComponent<Game>().Start();
        Console.WriteLine("Config file: " + Path.Combine(Paths.ConfigPath, "BralaDex.ValheimCommunityPatch.cfg"));
    }
}
