// Stand-in for the game that CyreTra starts, not the real one: writes the arguments and the
// working directory it was started with to started.txt beside itself, and exits.
using System;
using System.IO;

static class Game
{
    static void Main(string[] args)
    {
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "started.txt"),
            "args=" + string.Join(" ", args) + "\ncwd=" + Environment.CurrentDirectory + "\n");
    }
}
