// Stand-in for the game's executable (client-pc-hades1/mhf.exe), which can't be had here. Built
// with Mono's mcs into mhf.exe; when started it writes started.txt in its working directory saying
// where it was started, and exits.
using System;
using System.IO;

internal static class Game
{
    private static void Main()
    {
        string text = "mhf.exe (stand-in) started in " + Environment.CurrentDirectory + " from " + typeof(Game).Assembly.Location;
        File.WriteAllText("started.txt", text + Environment.NewLine);
        Console.WriteLine(text);
    }
}
