// Stand-in for the Lineage 2 game client (system/L2.exe, system_ru/L2.exe), built by stubs/server.py with mcs.
// It writes one line, the folder it was started in and its arguments, to L2.log beside it, and exits.
using System;
using System.IO;

class L2
{
    static void Main(string[] args)
    {
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "L2.log"),
            DateTime.Now + " started in " + Environment.CurrentDirectory + " " + string.Join(" ", args) + Environment.NewLine);
    }
}
