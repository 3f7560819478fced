// Stand-in for the FENRIVIK viewer ArchitectureViewer.exe (an Unreal Engine program, not rebuilt here) and, copied as
// Engine/Extras/Redist/en-us/UEPrereqSetup_x64.exe, for its runtime installer: it appends the arguments and the working
// folder it was started with to started.log beside itself, and exits 0.
using System;
using System.IO;
using System.Reflection;

internal static class ArchitectureViewer {
    internal static int Main(string[] args) {
        string self = Assembly.GetExecutingAssembly().Location;
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "started.log"), string.Join(" ", args) + " | " + Environment.CurrentDirectory + Environment.NewLine);
        return 0;
    }
}
