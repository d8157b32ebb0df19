// Stand-in for the game client (TELTANOR Online itself cannot be had here). Started by the
// launcher, it writes the arguments and working folder it was started with to launched.txt beside
// itself and ends.
using System;
using System.IO;

static class Program
{
    static int Main(string[] args)
    {
        string beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launched.txt");
        File.WriteAllLines(beside, new[] { "arguments: " + string.Join(" ", args), "folder: " + Environment.CurrentDirectory });
        return 0;
    }
}
