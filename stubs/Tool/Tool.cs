// Stand-in for the companion tools that RMBrowseTool starts from its Tools menu (PresetRecall,
// RoomCombiner, CTL-BN1Settings); the tools themselves cannot be had here. The build copies it as
// Tools/<name>.exe beside the program. It writes the arguments it was given, one per line, to
// <name>.exe.args beside itself, then runs until it is ended.
using System.IO;
using System.Reflection;
using System.Threading;

class Tool
{
    static void Main(string[] args)
    {
        File.WriteAllLines(Assembly.GetEntryAssembly().Location + ".args", args);
        Thread.Sleep(Timeout.Infinite);
    }
}
