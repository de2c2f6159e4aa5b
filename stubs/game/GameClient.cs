// Stand-in for the game client, which this machine does not have. It is not the game: it appends its own file name,
// its arguments and its working folder to started.txt in that folder, then stays open until it is closed.
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace JalviRen
{
    static class GameClient
    {
        static void Main(string[] args)
        {
            string folder = Environment.CurrentDirectory;
            File.AppendAllText(Path.Combine(folder, "started.txt"),
                Path.GetFileName(Assembly.GetEntryAssembly().Location) + "|" + string.Join(" ", args) + "|" + folder + Environment.NewLine);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
