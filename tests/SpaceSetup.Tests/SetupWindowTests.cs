using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class SetupWindowTests {
    private static T Field<T>(SetupWindow window, string name) {
        return (T)typeof(SetupWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
    }

    private static string NewFolder() {
        string folder = Path.Combine(Path.GetTempPath(), "spacesetup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void StartsOnLoginAndAsksForBothFields() {
        using (SetupWindow window = new SetupWindow()) {
            window.Show();
            Assert.Equal(SetupWindow.View.Login, window.CurrentView);
            Field<TextBox>(window, "email").Text = "user@example.com";
            Field<Button>(window, "install").PerformClick();
            Application.DoEvents();
            Assert.Equal(SetupWindow.View.Login, window.CurrentView);
            Assert.Equal("이메일과 비밀번호를 입력해 주세요.", Field<Label>(window, "state").Text);
        }
    }

    [Fact]
    public void SafeFileRefusesPathsThatLeaveTheFolder() {
        string folder = NewFolder();
        Assert.Equal(Path.Combine(folder, "Engine", "a.pak"), SetupProgram.SafeFile(folder, "Engine/a.pak"));
        Assert.Throws<InvalidDataException>(() => SetupProgram.SafeFile(folder, "Engine/../../a.pak"));
        Assert.Throws<InvalidDataException>(() => SetupProgram.SafeFile(folder, Path.Combine(folder, "a.pak")));
    }

    [Fact]
    public async Task ExtractWritesEveryEntryAndRefusesOneThatLeavesTheFolder() {
        string folder = NewFolder(), archive = Path.Combine(folder, "package.zip"), stage = Path.Combine(folder, "stage");
        using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create)) {
            zip.CreateEntry("Engine/");
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry("ArchitectureViewer.exe").Open())) writer.Write("viewer");
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry("Engine/a.pak").Open())) writer.Write("pak");
        }
        List<int> percents = new List<int>();
        List<string> files = await PackageIO.Extract(archive, stage, (percent, text) => percents.Add(percent), CancellationToken.None);
        Assert.Equal(new[] { "ArchitectureViewer.exe", "Engine/a.pak" }, files);
        Assert.Equal("pak", File.ReadAllText(Path.Combine(stage, "Engine", "a.pak")));
        Assert.All(percents, percent => Assert.InRange(percent, 85, 95));
        using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Update)) zip.CreateEntry("../escape.txt");
        await Assert.ThrowsAsync<InvalidDataException>(() => PackageIO.Extract(archive, stage, (percent, text) => { }, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(folder, "escape.txt")));
    }
}
