/*
 * Unpacks a downloaded zip package into a folder and returns the relative names of the files it
 * wrote. Each entry's path goes through SetupProgram.SafeFile before anything is written. Progress
 * is reported within the 85 to 95 percent band of the overall install.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

internal static class PackageIO {
    internal static async Task<List<string>> Extract(string archive, string folder, Action<int, string> progress, CancellationToken token) {
        List<string> files = new List<string>();
        using (ZipArchive zip = ZipFile.OpenRead(archive)) {
            int count = 0, total = zip.Entries.Count;
            foreach (ZipArchiveEntry entry in zip.Entries) {
                count++;
                // An empty Name marks a folder entry such as "Engine/". It is neither written nor
                // listed, but it still counts toward count.
                if (entry.Name.Length == 0) continue;
                string path = SetupProgram.SafeFile(folder, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (Stream input = entry.Open()) using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 131072, true))
                    await input.CopyToAsync(output, 131072, token);
                files.Add(entry.FullName);
                // count runs from 1 to total, so with integer math 3 of 4 entries gives 85 + 30 /
                // 4 = 92, and the last entry gives exactly 95.
                progress(85 + 10 * count / total, "설치 파일을 풀고 있습니다. (" + count + " / " + total + ")");
            }
        }
        return files;
    }
}
