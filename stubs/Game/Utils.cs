// Stand-in for the game's Utils: the folder the game keeps its save data in.
using System;
using System.IO;

public static partial class Utils
{
    // The run names the save data folder: the environment variable GAME_SAVE_DATA_PATH, or whoever starts
    // the run sets this; otherwise a folder under the temp path.
    public static string SaveDataPath = Environment.GetEnvironmentVariable("GAME_SAVE_DATA_PATH")
        ?? Path.Combine(Path.GetTempPath(), "game-save-data");

    public static string GetSaveDataPath(FileHelpers.FileSource fileSource)
    {
        return SaveDataPath;
    }
}
