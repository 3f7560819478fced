// Stand-in for the members site's sign-in and delivery API (https://members.example), which can't be had here:
// POST /api/login, GET /api/delivery/core and GET /api/delivery/files/<id> on http://127.0.0.1:<port>/ for one account,
// serving the zip of one folder as the viewer package. Sessions live in memory, so a restart ends them.
// mono MembersServer.exe --port 8080 --account email:password [--package <folder> --version <version>]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal static class MembersServer {
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    private static readonly HashSet<string> Sessions = new HashSet<string>();
    private static string account, archive, sha256, version, download;
    private static long length;

    internal static void Main(string[] args) {
        Dictionary<string, string> options = new Dictionary<string, string>();
        for (int i = 0; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];
        account = options["--account"];
        if (options.ContainsKey("--package")) {
            archive = Path.Combine(Path.GetTempPath(), "nordalio-package-" + Guid.NewGuid().ToString("N") + ".zip");
            ZipFile.CreateFromDirectory(options["--package"], archive);
            using (SHA256 hash = SHA256.Create()) using (FileStream input = File.OpenRead(archive)) sha256 = BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
            length = new FileInfo(archive).Length;
            version = options["--version"];
            download = "/api/delivery/files/" + sha256.Substring(0, 16);
            Console.WriteLine("package " + version + " " + sha256 + " " + length + " " + archive);
        }
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + options["--port"] + "/");
        listener.Start();
        Console.WriteLine("listening on http://127.0.0.1:" + options["--port"]);
        while (true) {
            HttpListenerContext context = listener.GetContext();
            ThreadPool.QueueUserWorkItem(delegate { Serve(context); });
        }
    }

    private static void Serve(HttpListenerContext context) {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        string path = request.Url.AbsolutePath;
        Console.WriteLine(request.HttpMethod + " " + path + " " + request.Headers["Range"]);
        try {
            Cookie cookie = request.Cookies["session"];
            bool signedIn;
            lock (Sessions) signedIn = cookie != null && Sessions.Contains(cookie.Value);
            if (request.HttpMethod == "POST" && path == "/api/login") {
                Dictionary<string, object> body;
                using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                if (account != body["email"] + ":" + body["password"]) { Send(response, 401, new { error = "이메일 또는 비밀번호가 올바르지 않습니다." }); return; }
                string session = Guid.NewGuid().ToString("N");
                lock (Sessions) Sessions.Add(session);
                response.AppendCookie(new Cookie("session", session, "/"));
                Send(response, 200, new { });
            } else if (!signedIn) {
                Send(response, 401, new { error = "로그인이 필요합니다. 다시 로그인해 주세요." });
            } else if (request.HttpMethod == "GET" && path == "/api/delivery/core") {
                object[] packages = archive == null ? new object[0] : new object[] { new { version = version, sha256 = sha256, bytes = length, download = download } };
                Send(response, 200, new { packages = packages });
            } else if (request.HttpMethod == "GET" && archive != null && path == download) {
                long from = 0, to = length - 1;
                string etag = "\"" + sha256 + "\"";
                Match range = Regex.Match(request.Headers["Range"] ?? "", @"^bytes=(\d+)-(\d+)$");
                if (range.Success && (request.Headers["If-Range"] ?? etag) == etag) {
                    from = long.Parse(range.Groups[1].Value);
                    to = Math.Min(to, long.Parse(range.Groups[2].Value));
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + length);
                }
                response.AddHeader("ETag", etag);
                response.ContentType = "application/zip";
                response.ContentLength64 = to - from + 1;
                byte[] buffer = new byte[131072];
                using (FileStream input = File.OpenRead(archive)) {
                    input.Position = from;
                    for (long left = to - from + 1; left > 0; ) {
                        int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                        response.OutputStream.Write(buffer, 0, read);
                        left -= read;
                    }
                }
            } else {
                Send(response, 404, new { error = "요청한 자료를 찾을 수 없습니다." });
            }
        } catch (Exception failure) {
            Console.WriteLine("failed: " + failure.Message);
            try { Send(response, 400, new { error = "잘못된 요청입니다." }); } catch { }
        } finally {
            try { response.Close(); } catch { }
        }
    }

    private static void Send(HttpListenerResponse response, int status, object body) {
        byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(body));
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = data.Length;
        response.OutputStream.Write(data, 0, data.Length);
    }
}
