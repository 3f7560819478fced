using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The members server stand-in on a free loopback port, serving the viewer stand-in with a 17 MB file, so that the package takes two 16 MB parts.
public sealed class MembersSite : IDisposable {
    /// <summary>
    /// The field initializer creates the folder before the constructor body fills it.
    /// </summary>
    internal readonly string Package = SetupWindowTests.NewFolder();
    internal readonly List<string> Output = new List<string>();
    internal string Sha256, Archive;
    private readonly Process server;

    public MembersSite() {
        string viewer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ArchitectureViewer.exe"), redist = Path.Combine(Package, "Engine", "Extras", "Redist", "en-us");
        Directory.CreateDirectory(redist);
        File.Copy(viewer, Path.Combine(Package, "ArchitectureViewer.exe"));
        File.Copy(viewer, Path.Combine(redist, "UEPrereqSetup_x64.exe"));
        // 17 << 20 is 17,825,792 bytes. Seeded random bytes barely compress, so the zip stays
        // above 16,777,216 bytes and needs a second part.
        byte[] data = new byte[17 << 20];
        new Random(7).NextBytes(data);
        File.WriteAllBytes(Path.Combine(Package, "Engine", "data.pak"), data);
        // Port 0 lets the system pick a free loopback port. The probe is stopped so the server can
        // bind that port.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MembersServer.exe"),
            "--port " + port + " --account user@example.com:secret --package \"" + Package + "\" --version 1.2.0") { UseShellExecute = false, RedirectStandardOutput = true });
        // A background reader gathers the server's stdout lines under a lock, so it does not keep
        // the test process alive.
        new Thread(delegate () { string line; while ((line = server.StandardOutput.ReadLine()) != null) lock (Output) Output.Add(line); }) { IsBackground = true }.Start();
        // "listening" is printed after the "package" line, so once it appears the package line is
        // already present.
        SetupWindowTests.Wait(() => Requests().Any(line => line.StartsWith("listening")), 60);
        // The line reads "package <version> <sha256> <length> <archive>", so index 2 is the hash
        // and index 4 is the zip path.
        string[] package = Requests().First(line => line.StartsWith("package ")).Split(' ');
        Sha256 = package[2];
        Archive = package[4];
        Environment.SetEnvironmentVariable("NORDALIO_SERVER", "http://127.0.0.1:" + port);
    }

    internal string[] Requests() { lock (Output) return Output.ToArray(); }

    public void Dispose() {
        // The server is stopped and awaited before its temporary zip is deleted.
        server.Kill();
        server.WaitForExit();
        File.Delete(Archive);
        Directory.Delete(Package, true);
    }
}

public class SetupWindowTests : IClassFixture<MembersSite>, IDisposable {
    private readonly MembersSite site;
    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own home.
    /// </summary>
    private readonly string home = NewFolder(), downloads;

    public SetupWindowTests(MembersSite site) {
        this.site = site;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(home, "desktop"));
        downloads = Path.Combine(home, "data", "NordaLioInstaller", "Downloads");
    }

    public void Dispose() { Directory.Delete(home, true); }

    internal static string NewFolder() {
        string folder = Path.Combine(Path.GetTempPath(), "spacesetup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Application.DoEvents lets the window's UI-thread work run while polling. The Assert fails
    /// the test once the time limit passes.
    /// </summary>
    internal static void Wait(Func<bool> done, int seconds) {
        Stopwatch clock = Stopwatch.StartNew();
        while (!done()) {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
            Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    private static T Field<T>(SetupWindow window, string name) {
        return (T)typeof(SetupWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
    }

    private static string State(SetupWindow window) { return Field<Label>(window, "state").Text; }

    /// <summary>
    /// until is the view the window must be showing once busy clears.
    /// </summary>
    private static void Click(SetupWindow window, string button, SetupWindow.View until) {
        Field<Button>(window, button).PerformClick();
        Settle(window, until);
    }

    private static void Settle(SetupWindow window, SetupWindow.View until) {
        Wait(() => !Field<bool>(window, "busy"), 120);
        Assert.Equal(until, window.CurrentView);
    }

    private static SetupWindow Install(SetupWindow window, string password, SetupWindow.View? until) {
        window.Show();
        Field<TextBox>(window, "email").Text = "user@example.com";
        Field<TextBox>(window, "password").Text = password;
        // A null until clicks and returns at once, so a test can act while the install is still
        // running.
        if (until == null) Field<Button>(window, "install").PerformClick(); else Click(window, "install", until.Value);
        return window;
    }

    /// <summary>
    /// The install folder is named after the first 16 hex characters of the package hash.
    /// </summary>
    private string Target { get { return Path.Combine(SetupProgram.Root, site.Sha256.Substring(0, 16)); } }

    [Fact]
    public void StartsOnLoginAndAsksForBothFields() {
        using (SetupWindow window = Install(new SetupWindow(), "", SetupWindow.View.Login)) {
            Assert.Equal("이메일과 비밀번호를 입력해 주세요.", State(window));
            Assert.NotNull(window.Icon);
        }
    }

    [Fact]
    public void InstallsThePackageThenStartsTheViewer() {
        // seen marks how far the request log had grown, so the checks below look only at this
        // test's requests.
        int seen = site.Requests().Length;
        SetupWindow window = Install(new SetupWindow(), "secret", SetupWindow.View.Complete);
        Assert.Equal(100, Field<ProgressBar>(window, "gauge").Value);
        // The second part starts at 16 MiB (16,777,216) and runs to the archive's last byte.
        Assert.Contains(site.Requests().Skip(seen), line => line.EndsWith(" bytes=16777216-" + (new FileInfo(site.Archive).Length - 1)));
        Assert.Equal(File.ReadAllBytes(Path.Combine(site.Package, "Engine", "data.pak")), File.ReadAllBytes(Path.Combine(Target, "Engine", "data.pak")));
        Dictionary<string, object> manifest = SetupProgram.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Target, ".nordalio-install.json")));
        Assert.Equal("1.2.0", manifest["version"]);
        Assert.Contains("Engine/data.pak", ((ArrayList)manifest["files"]).Cast<string>());
        string shortcut = File.ReadAllText(Path.Combine(home, "desktop", "NORDALIO.url"));
        Assert.Contains("URL=" + new Uri(Path.Combine(Target, "ArchitectureViewer.exe")).AbsoluteUri + "\r\n", shortcut);
        Assert.True(File.Exists(Path.Combine(Target, "NORDALIO.ico")));
        Assert.StartsWith("/quiet /norestart |", File.ReadAllText(Path.Combine(Target, "Engine", "Extras", "Redist", "en-us", "started.log")));
        Assert.Empty(Directory.GetFiles(downloads));
        // On Complete the install button starts the viewer and closes the window.
        Click(window, "install", SetupWindow.View.Complete);
        Assert.True(window.IsDisposed);
        string started = Path.Combine(Target, "started.log");
        Wait(() => File.Exists(started), 30);
        Assert.Matches(@"^-Installed -windowed -ResX=\d+ -ResY=\d+ -WinX=-?\d+ -WinY=-?\d+ \| " + Regex.Escape(Target) + "$", File.ReadAllText(started).Trim());
    }

    [Fact]
    public void ResumesTheKeptPartFromItsLength() {
        Directory.CreateDirectory(downloads);
        // A 1 MiB part named after the hash is kept in downloads, so the installer must ask for
        // bytes from 1,048,576 on.
        using (FileStream input = File.OpenRead(site.Archive)) using (FileStream part = File.Create(Path.Combine(downloads, site.Sha256 + ".zip.part"))) {
            byte[] first = new byte[1 << 20];
            input.Read(first, 0, first.Length);
            part.Write(first, 0, first.Length);
        }
        int seen = site.Requests().Length;
        using (SetupWindow window = Install(new SetupWindow(), "secret", SetupWindow.View.Complete)) {
            Assert.EndsWith(" bytes=1048576-17825791", site.Requests().Skip(seen).First(line => line.StartsWith("GET /api/delivery/files/")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(site.Package, "Engine", "data.pak")), File.ReadAllBytes(Path.Combine(Target, "Engine", "data.pak")));
        }
    }

    [Fact]
    public void StopsWhenAskedOrClosedAndRetriesFromLogin() {
        SetupWindow window = Install(new SetupWindow(), "secret", null);
        // Cancel during the install leads to Stopped. Install from Stopped goes back to Login, and
        // the status text promises to resume the kept download.
        Click(window, "cancel", SetupWindow.View.Stopped);
        Click(window, "install", SetupWindow.View.Login);
        Assert.Equal("이메일과 비밀번호를 입력해 주세요. 이전에 받은 설치 자료는 이어받습니다.", State(window));
        Install(window, "secret", null);
        // Closing mid-install stops the work instead of disposing the window. Cancel on Login then
        // disposes it.
        window.Close();
        Settle(window, SetupWindow.View.Stopped);
        Assert.False(window.IsDisposed);
        Click(window, "install", SetupWindow.View.Login);
        Field<Button>(window, "cancel").PerformClick();
        Assert.True(window.IsDisposed);
    }

    [Fact]
    public void ShowsWhatWentWrongAndRetries() {
        using (SetupWindow window = Install(new SetupWindow(), "wrong", SetupWindow.View.Failed)) {
            Assert.Equal("이메일 또는 비밀번호가 올바르지 않습니다.", State(window));
            Click(window, "install", SetupWindow.View.Login);
            string part = Path.Combine(downloads, site.Sha256 + ".zip.part");
            Directory.CreateDirectory(downloads);
            // A zero-filled part of full length looks complete, so it fails the hash check and
            // must be deleted.
            File.WriteAllBytes(part, new byte[new FileInfo(site.Archive).Length]);
            Install(window, "secret", SetupWindow.View.Failed);
            Assert.Equal("설치 자료 검사에 실패했습니다. 다시 다운로드해 주세요.", State(window));
            Assert.False(File.Exists(part));
        }
    }

    [Fact]
    public void ReinstallsThroughTheManifestAndNoticesAMissingFile() {
        Install(new SetupWindow(), "secret", SetupWindow.View.Complete).Dispose();
        File.Delete(Path.Combine(home, "desktop", "NORDALIO.url"));
        // The second install goes through the manifest and leaves the changed file as it is, but
        // it does put the deleted shortcut back.
        File.WriteAllText(Path.Combine(Target, "Engine", "data.pak"), "changed");
        Install(new SetupWindow(), "secret", SetupWindow.View.Complete).Dispose();
        Assert.Equal("changed", File.ReadAllText(Path.Combine(Target, "Engine", "data.pak")));
        Assert.True(File.Exists(Path.Combine(home, "desktop", "NORDALIO.url")));
        // With a file listed in the manifest gone, the reinstall fails.
        File.Delete(Path.Combine(Target, "Engine", "data.pak"));
        using (SetupWindow window = Install(new SetupWindow(), "secret", SetupWindow.View.Failed))
            Assert.Equal("기존 설치 파일이 누락되었습니다. 뷰어를 제거한 뒤 다시 설치해 주세요.", State(window));
    }

    [Fact]
    public async Task RuntimeInstallerThatFailsStopsTheInstall() {
        string redist = Path.Combine(home, "Engine", "Extras", "Redist", "en-us");
        Directory.CreateDirectory(redist);
        // The script exits 5, which is neither 0 nor 3010, so EnsureRuntime must throw. chmod
        // makes it executable.
        File.WriteAllText(Path.Combine(redist, "UEPrereqSetup_x64.exe"), "#!/bin/sh\nexit 5\n");
        Process.Start("chmod", "+x \"" + Path.Combine(redist, "UEPrereqSetup_x64.exe") + "\"").WaitForExit();
        await Assert.ThrowsAsync<IOException>(() => SetupProgram.EnsureRuntime(home, (percent, text) => { }));
    }

    [Fact]
    public void SafeFileRefusesPathsThatLeaveTheFolder() {
        Assert.Equal(Path.Combine(home, "Engine", "a.pak"), SetupProgram.SafeFile(home, "Engine/a.pak"));
        // "..\.." climbs above home and is refused. The next line gives a rooted path inside home,
        // which is refused too.
        Assert.Throws<InvalidDataException>(() => SetupProgram.SafeFile(home, "Engine/../../a.pak"));
        Assert.Throws<InvalidDataException>(() => SetupProgram.SafeFile(home, Path.Combine(home, "a.pak")));
    }

    [Fact]
    public async Task ExtractWritesEveryEntryAndRefusesOneThatLeavesTheFolder() {
        string archive = Path.Combine(home, "package.zip"), stage = Path.Combine(home, "stage");
        using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create)) {
            // The folder entry must not show up in the returned list.
            zip.CreateEntry("Engine/");
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry("ArchitectureViewer.exe").Open())) writer.Write("viewer");
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry("Engine/a.pak").Open())) writer.Write("pak");
        }
        List<int> percents = new List<int>();
        List<string> files = await PackageIO.Extract(archive, stage, (percent, text) => percents.Add(percent), CancellationToken.None);
        Assert.Equal(new[] { "ArchitectureViewer.exe", "Engine/a.pak" }, files);
        Assert.Equal("pak", File.ReadAllText(Path.Combine(stage, "Engine", "a.pak")));
        Assert.All(percents, percent => Assert.InRange(percent, 85, 95));
        // The added entry climbs out of stage. Extract must throw before writing it outside the
        // folder.
        using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Update)) zip.CreateEntry("../escape.txt");
        await Assert.ThrowsAsync<InvalidDataException>(() => PackageIO.Extract(archive, stage, (percent, text) => { }, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(home, "escape.txt")));
    }
}
