// Stand-in for the Silent Fall game (a Godot game, not part of this project).
// It prints how the launcher started it and, for a launch probe, creates .update-ready
// in its working folder, the signal that LauncherWindow.TryUpdatedGame waits for.
using System;
using System.IO;

internal static class Game
{
    static void Main(string[] args)
    {
        Console.WriteLine("Silent Fall stand-in started with arguments: " + string.Join(" ", args));
        Console.WriteLine("SILENTFALL_CLIENT_VERSION=" + Environment.GetEnvironmentVariable("SILENTFALL_CLIENT_VERSION"));
        Console.WriteLine("SILENTFALL_UPDATE_PROBE=" + Environment.GetEnvironmentVariable("SILENTFALL_UPDATE_PROBE"));
        if (Environment.GetEnvironmentVariable("SILENTFALL_UPDATE_PROBE") == "1")
            File.WriteAllText(".update-ready", "");
    }
}
