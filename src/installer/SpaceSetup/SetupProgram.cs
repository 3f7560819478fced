/*
 * Shared pieces of the installer: the JSON serializer, the server address and the per-user install
 * root, plus the steps applied once a package is unpacked. Those steps keep archive paths inside
 * the target folder, record the installed version and file list in a JSON manifest, put a desktop
 * shortcut with the brand icon in place, and silently run the bundled runtime installer when the
 * registry shows no runtime. Main only starts the SetupWindow form, which drives these steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class SetupProgram {
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Read once, when the class is first used. A later change to NORDALIO_SERVER is not seen.
    /// </summary>
    internal static readonly string Server = Environment.GetEnvironmentVariable("NORDALIO_SERVER") ?? "https://members.example";

    internal static string Root {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NordaLio", "Viewer"); }
    }

    [STAThread]
    internal static void Main() {
        Application.EnableVisualStyles();
        Application.Run(new SetupWindow());
    }

    internal static string SafeFile(string folder, string relative) {
        // The trailing separator keeps a sibling such as "home2" from passing the prefix check
        // against "home".
        string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string path = Path.GetFullPath(Path.Combine(root, relative));
        // A rooted relative path is refused even when it lands inside the folder. A path whose
        // "..\" parts climb out is caught by the prefix check, after GetFullPath has resolved it.
        if (Path.IsPathRooted(relative) || !path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("설치 자료의 파일 경로가 올바르지 않습니다: " + relative);
        return path;
    }

    internal static void WriteManifest(string folder, string version, List<string> files) {
        string text = Json.Serialize(new Dictionary<string, object> { { "version", version }, { "files", files } });
        File.WriteAllText(Path.Combine(folder, ".nordalio-install.json"), text, Encoding.UTF8);
    }

    internal static void Register(string target, string version, IEnumerable<string> files) {
        string icon = Path.Combine(target, "NORDALIO.ico");
        // The embedded brand icon is copied into the install folder, and the shortcut below points
        // at it.
        using (Stream brand = Assembly.GetExecutingAssembly().GetManifestResourceStream("NORDALIO.BrandIcon")) using (FileStream output = File.Create(icon)) brand.CopyTo(output);
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        Directory.CreateDirectory(desktop);
        // Writes an internet-shortcut file whose URL is the viewer's file URI. An existing
        // shortcut of the same name is overwritten.
        File.WriteAllText(Path.Combine(desktop, "NORDALIO.url"), "[InternetShortcut]\r\nURL=" + new Uri(Path.Combine(target, "ArchitectureViewer.exe")).AbsoluteUri +
                          "\r\nIconFile=" + icon + "\r\nIconIndex=0\r\n");
    }

    internal static async Task EnsureRuntime(string target, Action<int, string> progress) {
        string setup = Path.Combine(target, "Engine", "Extras", "Redist", "en-us", "UEPrereqSetup_x64.exe");
        using (RegistryKey runtime = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
            if (runtime != null && Convert.ToInt32(runtime.GetValue("Installed", 0)) == 1 || !File.Exists(setup)) return;
        progress(92, "실행 환경을 설치하고 있습니다.");
        using (Process process = Process.Start(new ProcessStartInfo(setup, "/quiet /norestart") { WorkingDirectory = Path.GetDirectoryName(setup) })) {
            // The wait runs on a pool thread so that the caller's thread is not blocked.
            await Task.Run(delegate { process.WaitForExit(); });
            // 3010 is the Windows installer code for success with a restart required, so it is
            // accepted along with 0.
            if (process.ExitCode != 0 && process.ExitCode != 3010) throw new IOException("실행 환경을 설치하지 못했습니다. (오류 코드 " + process.ExitCode + ")");
        }
    }
}
