/*
 * Runs a sign-in-then-install flow in one dialog: the user signs in, the window asks the server
 * for a package description, downloads the archive in resumable ranged chunks, checks its SHA-256
 * and hands it to the extraction and registration helpers. SetView switches the shared panels,
 * labels and buttons for each phase, and Progress updates the gauge and status line. BeginInstall
 * drives the whole sequence. It shares the busy flag, the cancellation source and the HTTP client
 * with the Close button and the form-closing handler. After a run, the same Install button either
 * returns to the sign-in view for a retry or launches the installed viewer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class SetupWindow : Form {
    /// <summary>
    /// Phases in the order BeginInstall passes through them. Complete, Stopped and Failed are the
    /// end states that SetView treats as final.
    /// </summary>
    internal enum View { Login, Account, Preparing, Download, Verify, Install, Complete, Stopped, Failed }
    private TextBox email = new TextBox(), password = new TextBox();
    private Button install = new Button(), cancel = new Button();
    private Label state = new Label();
    private ProgressBar gauge = new ProgressBar();
    private Panel loginPanel = new Panel(), progressPanel = new Panel();
    private Label heading = new Label(), phaseTitle = new Label(), phaseHint = new Label(), percentage = new Label();
    private Label[] steps = new Label[] { new Label(), new Label(), new Label() };
    internal View CurrentView = View.Login;
    private HttpClient client;
    private CancellationTokenSource stop;
    /// <summary>
    /// busy is true only while BeginInstall runs; Close and form closing read it to decide between
    /// cancelling and closing. retryPending is set by the Stopped and Failed views, so the next
    /// Install click returns to sign-in instead of starting at once.
    /// </summary>
    private bool busy, retryPending;
    /// <summary>
    /// Null until an install succeeds, then the installed folder path; InstallButtonClick uses it
    /// to launch the viewer instead of installing.
    /// </summary>
    private string installed;

    internal SetupWindow() {
        // The icon is cloned because the stream and the loaded icon are disposed when the using
        // blocks end, while the form needs to keep its own copy.
        using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("NORDALIO.BrandIcon")) using (Icon image = new Icon(icon)) Icon = (Icon)image.Clone();
        Text = "FENRIVIK 설치";
        ClientSize = new Size(680, 510);
        StartPosition = FormStartPosition.Manual;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        // Centres the window on the screen under the cursor. If the window is larger than that
        // working area, Math.Max pins the offset to 0 so the top-left corner stays visible; for
        // example, a 600-pixel-wide area and a ~696-pixel window give (600-696)/2 < 0, so the
        // offset becomes 0.
        Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
        Location = new Point(
            area.Left + Math.Max(0, (area.Width - Width) / 2),
            area.Top + Math.Max(0, (area.Height - Height) / 2));
        Font = new Font("맑은 고딕", 10f);
        BackColor = Color.FromArgb(18, 22, 28);
        ForeColor = Color.White;
        Label brand = new Label { Text = "FENRIVIK", Font = new Font("Segoe UI", 23f, FontStyle.Bold), AutoSize = true, Location = new Point(34, 28) };
        Controls.Add(brand);
        heading.Text = "Windows 뷰어 설치";
        heading.ForeColor = Color.LightGray;
        heading.AutoSize = true;
        heading.Location = new Point(36, 88);
        Controls.Add(heading);
        Controls.Add(new Label {
            Text = "기본 뷰어만 설치합니다. 프로젝트 자료는 실행 후 선택해서 받습니다.",
            AutoSize = true, Location = new Point(36, 125), Font = new Font("맑은 고딕", 9f)
        });
        // The sign-in panel and the progress panel share the same bounds; SetView shows exactly
        // one of them.
        loginPanel.SetBounds(36, 170, 608, 174);
        loginPanel.AccessibleName = "로그인 정보";
        Controls.Add(loginPanel);
        loginPanel.Controls.Add(new Label { Text = "이메일", AutoSize = true, Location = new Point(0, 4), ForeColor = Color.LightGray });
        email.SetBounds(0, 30, 608, 28);
        loginPanel.Controls.Add(email);
        loginPanel.Controls.Add(new Label { Text = "비밀번호", AutoSize = true, Location = new Point(0, 75), ForeColor = Color.LightGray });
        password.SetBounds(0, 101, 608, 28);
        password.UseSystemPasswordChar = true;
        loginPanel.Controls.Add(password);
        LinkLabel account = new LinkLabel {
            Text = "회원가입 · 비밀번호 찾기",
            LinkColor = Color.LightSteelBlue, ActiveLinkColor = Color.White, AutoSize = true, Location = new Point(0, 148)
        };
        account.LinkClicked += delegate { Process.Start("https://members.example/auth"); };
        loginPanel.Controls.Add(account);
        progressPanel.SetBounds(36, 170, 608, 174);
        progressPanel.AccessibleName = "설치 진행 상태";
        Controls.Add(progressPanel);
        phaseTitle.SetBounds(0, 24, 480, 42);
        phaseTitle.Font = new Font("맑은 고딕", 19f, FontStyle.Bold);
        progressPanel.Controls.Add(phaseTitle);
        percentage.SetBounds(490, 24, 118, 42);
        percentage.Font = new Font("Segoe UI", 24f, FontStyle.Bold);
        percentage.TextAlign = ContentAlignment.MiddleRight;
        progressPanel.Controls.Add(percentage);
        phaseHint.SetBounds(0, 85, 608, 50);
        phaseHint.Font = new Font("맑은 고딕", 10f);
        phaseHint.ForeColor = Color.LightGray;
        progressPanel.Controls.Add(phaseHint);
        for (int i = 0; i < steps.Length; i++) {
            steps[i].SetBounds(i * 205, 147, 198, 24);
            steps[i].Font = new Font("맑은 고딕", 9f);
            progressPanel.Controls.Add(steps[i]);
        }
        steps[0].Text = "01  자료 다운로드";
        steps[1].Text = "02  확인 · 설치";
        steps[2].Text = "03  설치 완료";
        gauge.SetBounds(36, 362, 608, 12);
        gauge.AccessibleName = "전체 설치 진행률";
        Controls.Add(gauge);
        state.SetBounds(36, 386, 608, 54);
        state.Font = new Font("맑은 고딕", 9f);
        state.ForeColor = Color.LightGray;
        state.Text = "기본 뷰어를 설치한 뒤, 필요한 프로젝트만 내려받아 3D 탐색을 시작하세요.";
        Controls.Add(state);
        install.Text = "로그인하고 설치";
        install.SetBounds(405, 448, 239, 36);
        install.BackColor = Color.FromArgb(55, 64, 76);
        install.FlatStyle = FlatStyle.Flat;
        install.Click += InstallButtonClick;
        Controls.Add(install);
        cancel.Text = "닫기";
        cancel.SetBounds(36, 448, 100, 36);
        cancel.BackColor = Color.FromArgb(30, 36, 45);
        cancel.FlatStyle = FlatStyle.Flat;
        // While a run is in progress this only requests cancellation; BeginInstall then ends in
        // the Stopped view and clears busy, and a later click closes the window.
        cancel.Click += delegate { if (busy) stop.Cancel(); else Close(); };
        Controls.Add(cancel);
        AcceptButton = install;
        // Closing during a run is refused and turned into a cancellation, so the async method is
        // never left running against a disposed form.
        FormClosing += delegate (object s, FormClosingEventArgs e) { if (busy) { e.Cancel = true; stop.Cancel(); } };
        SetView(View.Login);
    }

    /// <summary>
    /// Derives every control state from the phase alone, so calling it again with the same view
    /// gives the same layout. The Stopped and Failed cases also arm retryPending as a side effect.
    /// </summary>
    internal void SetView(View view) {
        CurrentView = view;
        bool login = view == View.Login;
        bool final = view == View.Complete || view == View.Stopped || view == View.Failed;
        loginPanel.Visible = login;
        progressPanel.Visible = !login;
        // The gauge stays visible on Complete but is hidden for Stopped and Failed. The last value
        // stays on the percentage label only for Complete.
        gauge.Visible = !login && view != View.Stopped && view != View.Failed;
        gauge.Style = view == View.Account || view == View.Preparing ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        gauge.MarqueeAnimationSpeed = view == View.Account || view == View.Preparing ? 35 : 0;
        percentage.Visible = view == View.Download || view == View.Verify || view == View.Install || view == View.Complete;
        foreach (Label s in steps) s.Visible = !final;
        steps[0].ForeColor = view == View.Download ? Color.White : Color.FromArgb(124, 139, 158);
        steps[1].ForeColor = view == View.Verify || view == View.Install ? Color.White : Color.FromArgb(124, 139, 158);
        steps[2].ForeColor = Color.FromArgb(124, 139, 158);
        heading.Text = login ? "Windows 뷰어 설치" : final ? "Windows 뷰어 설치 결과" : "Windows 뷰어 설치 진행 중";
        phaseTitle.ForeColor = view == View.Failed ? Color.FromArgb(243, 178, 166) : Color.White;
        // The Install button can only be clicked on the sign-in view and the final views, which
        // stops a second run from starting while one is in progress.
        install.Enabled = login || final; cancel.Text = login || final ? "닫기" : "설치 중지";
        switch (view) {
            case View.Login:
                install.Text = "로그인하고 설치"; break;
            case View.Account:
                phaseTitle.Text = "계정을 확인하고 있습니다";
                phaseHint.Text = "로그인 정보와 설치 권한을 확인하고 있습니다.";
                install.Text = "로그인 확인 중…"; break;
            case View.Preparing:
                phaseTitle.Text = "설치를 준비하고 있습니다";
                phaseHint.Text = "최신 기본 뷰어의 설치 정보를 확인하고 있습니다.";
                install.Text = "설치 준비 중…"; break;
            case View.Download:
                phaseTitle.Text = "설치 중입니다";
                phaseHint.Text = "기본 뷰어 설치 자료를 다운로드하고 있습니다.\n프로젝트 자료는 뷰어 실행 후 선택해서 받습니다.";
                install.Text = "설치 중…"; break;
            case View.Verify:
                phaseTitle.Text = "설치 파일을 확인하고 있습니다";
                phaseHint.Text = "다운로드한 자료가 완전한지 확인하고 있습니다.";
                install.Text = "파일 확인 중…"; break;
            case View.Install:
                phaseTitle.Text = "뷰어를 설치하고 있습니다";
                phaseHint.Text = "파일을 설치하고 회사 로고 바로가기를 만들고 있습니다.";
                install.Text = "설치 중…"; break;
            case View.Complete:
                phaseTitle.Text = "설치가 완료되었습니다";
                phaseHint.Text = "이제 FENRIVIK 뷰어를 실행할 수 있습니다.\n바탕화면에도 NORDALIO 바로가기를 만들었습니다.";
                install.Text = "뷰어 실행"; break;
            case View.Stopped:
                phaseTitle.Text = "설치를 중지했습니다";
                phaseHint.Text = "받은 자료는 보관했습니다.\n다시 로그인하면 다운로드를 이어받습니다.";
                install.Text = "다시 시도"; retryPending = true; break;
            case View.Failed:
                phaseTitle.Text = "설치를 완료하지 못했습니다";
                phaseHint.Text = "아래 안내를 확인한 뒤 다시 시도해 주세요.\n받은 자료는 보관되어 다음 설치 때 이어받습니다.";
                install.Text = "다시 시도"; retryPending = true; break;
        }
    }

    /// <summary>
    /// Clamps the value to 0–100 before assigning it, because ProgressBar.Value throws outside its
    /// range. For example, 130 shows as 100%, and -5 shows as 0%.
    /// </summary>
    internal void Progress(int percent, string text) {
        gauge.Value = Math.Max(0, Math.Min(100, percent));
        percentage.Text = gauge.Value + "%";
        state.Text = text;
    }

    /// <summary>
    /// Network-level failures get one fixed message. Any other message has its line breaks turned
    /// into spaces and is cut to 150 characters plus an ellipsis, so it fits the two-line status
    /// label.
    /// </summary>
    internal static string FailureText(Exception error) {
        if (error is HttpRequestException || error is WebException || error.InnerException is System.Net.Sockets.SocketException) {
            return "서버 연결이 끊겼습니다. 인터넷 연결을 확인한 뒤 ‘다시 시도’를 눌러 주세요.";
        }
        string text = error.Message.Replace('\r', ' ').Replace('\n', ' ');
        return text.Length > 150 ? text.Substring(0, 150) + "…" : text;
    }

    /// <summary>
    /// Sends GET when body is null and POST with a JSON body otherwise. It uses the shared client,
    /// so cookies set by the login response go with later calls. It also uses the run's
    /// cancellation token, so Close aborts it.
    /// </summary>
    private async Task<Dictionary<string, object>> JsonRequest(string path, object body) {
        using (HttpRequestMessage request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, SetupProgram.Server + path)) {
            if (body != null) {
                request.Content = new StringContent(SetupProgram.Json.Serialize(body), Encoding.UTF8, "application/json");
                request.Headers.TryAddWithoutValidation("Origin", SetupProgram.Server);
            }
            using (HttpResponseMessage response = await client.SendAsync(request, stop.Token))
            {
                string text = await response.Content.ReadAsStringAsync();
                // The whole body has already been read by this point; responses over 1 MiB are
                // rejected before JSON parsing.
                if (text.Length > 1048576) throw new InvalidDataException("서버 응답 크기가 올바르지 않습니다.");
                Dictionary<string, object> result = SetupProgram.Json.Deserialize<Dictionary<string, object>>(text);
                // A non-success status becomes an IOException that carries the server's "error"
                // text when it has one. That text reaches the user through FailureText.
                if (!response.IsSuccessStatusCode) throw new IOException(result.ContainsKey("error") ? Convert.ToString(result["error"]) : "서버 연결을 확인해 주세요.");
                return result;
            }
        }
    }

    /// <summary>
    /// The order of the checks matters: a pending retry takes precedence over launching, and
    /// launching takes precedence over installing.
    /// </summary>
    private async void InstallButtonClick(object sender, EventArgs evt) {
        if (retryPending) {
            retryPending = false;
            SetView(View.Login);
            state.Text = "이메일과 비밀번호를 입력해 주세요. 이전에 받은 설치 자료는 이어받습니다.";
            password.Focus();
            return;
        }
        if (installed != null) {
            Rectangle area = Screen.FromControl(this).WorkingArea;
            // The viewer window size is the working area minus margins, clamped. A 1920×1040 area
            // gives 1440×810; a 1000×700 area gives 920×600; a 600-wide area is raised to 640.
            int width = Math.Max(640, Math.Min(1440, area.Width - 80));
            int height = Math.Max(480, Math.Min(810, area.Height - 100));
            string arguments = "-Installed -windowed -ResX=" + width + " -ResY=" + height + " -WinX=" + (area.Left + 40) + " -WinY=" + (area.Top + 50);
            Process.Start(new ProcessStartInfo(Path.Combine(installed, "ArchitectureViewer.exe"), arguments) { WorkingDirectory = installed });
            Close();
            return;
        }
        await BeginInstall();
    }

    private async Task BeginInstall() {
        // Guards against re-entry, because the event handler awaits this method and the button
        // could otherwise start overlapping runs.
        if (busy) return;
        if (string.IsNullOrWhiteSpace(email.Text) || string.IsNullOrEmpty(password.Text)) {
            state.Text = "이메일과 비밀번호를 입력해 주세요.";
            return;
        }
        busy = true;
        email.Enabled = password.Enabled = false;
        stop = new CancellationTokenSource();
        SetView(View.Account);
        // Holds the temporary extraction folder while it exists, so the finally block can delete a
        // half-built install; it is null whenever nothing needs cleanup.
        string stage = null;
        try {
            // A fresh handler and cookie container are used for each run, and the finally block
            // disposes the client. Redirects are not followed, so a redirect response is handled
            // as whatever status it returns.
            HttpClientHandler handler = new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false };
            client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromMinutes(10);
            Progress(0, "계정을 확인하고 있습니다.");
            await JsonRequest("/api/login", new Dictionary<string, string> { { "email", email.Text.Trim() }, { "password", password.Text } });
            // The password is dropped as soon as login succeeds; the session cookie authenticates
            // the later requests.
            password.Clear();
            SetView(View.Preparing);
            Progress(0, "기본 뷰어 설치 자료를 확인하고 있습니다.");
            Dictionary<string, object> delivery = await JsonRequest("/api/delivery/core", null);
            object[] packages = ((System.Collections.IEnumerable)delivery["packages"]).Cast<object>().ToArray();
            if (packages.Length == 0) throw new IOException("기본 뷰어 설치 자료를 준비하고 있습니다. 잠시 후 다시 확인해 주세요.");
            // Only the first package in the list is installed.
            Dictionary<string, object> package = (Dictionary<string, object>)packages[0];
            string expected = Convert.ToString(package["sha256"]);
            long total = Convert.ToInt64(package["bytes"]);
            // The hash must be 64 lowercase hex characters and the size must be between 1 byte and
            // 500 GiB. Later steps use the hash as a file name, a folder name and the If-Range
            // value.
            if (!Regex.IsMatch(expected, "^[a-f0-9]{64}$") || total < 1 || total > 500L * 1024 * 1024 * 1024)
                throw new InvalidDataException("설치 자료 정보를 확인할 수 없습니다.");
            string download = Convert.ToString(package["download"]);
            if (!Regex.IsMatch(download, @"^/api/delivery/files/[A-Za-z0-9_-]{1,90}$")) throw new InvalidDataException("다운로드 주소가 올바르지 않습니다.");

            // Partial downloads are kept under the local application data folder and named after
            // the expected hash. A retry for the same package resumes the same file, and a
            // different package starts a new one.
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NordaLioInstaller", "Downloads");
            Directory.CreateDirectory(downloads);
            string archive = Path.Combine(downloads, expected + ".zip.part");
            SetView(View.Download);
            Progress(0, "다운로드를 준비하고 있습니다.");
            using (FileStream output = new FileStream(archive, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 131072, true)) {
                // A leftover file longer than the expected size cannot be a prefix of this
                // package, so it is truncated to zero and the download starts over.
                if (output.Length > total) output.SetLength(0);
                output.Position = output.Length;
                long done = output.Length;
                byte[] buffer = new byte[131072];
                Stopwatch meter = Stopwatch.StartNew();
                // The download covers 0–75% of the overall gauge. For example, 1 of 4 GiB already
                // on disk shows 18%.
                Progress((int)(75L * done / total), "설치 자료 다운로드 " + (done / 1024.0 / 1024 / 1024).ToString("F2") +
                         " / " + (total / 1024.0 / 1024 / 1024).ToString("F2") + " GB · 전체 설치 진행률");
                while (done < total) {
                    stop.Token.ThrowIfCancellationRequested();
                    // Requests at most 16 MiB per round, with an inclusive end byte. With done = 0
                    // and total = 40,000,000, the first range is 0–16,777,215, and the last range
                    // ends at total - 1.
                    long end = Math.Min(total - 1, done + 16777216 - 1);
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, SetupProgram.Server + download)) {
                        request.Headers.Range = new RangeHeaderValue(done, end);
                        // If-Range carries the expected hash as the entity tag. If the server's
                        // file no longer matches, it replies with a full 200 instead of 206, and
                        // the check below rejects that.
                        request.Headers.TryAddWithoutValidation("If-Range", "\"" + expected + "\"");
                        using (HttpResponseMessage responseMessage = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stop.Token))
                        {
                            if (responseMessage.StatusCode == HttpStatusCode.Unauthorized) throw new IOException("로그인이 만료되었습니다. 다시 로그인하면 다운로드를 이어받습니다.");
                            ContentRangeHeaderValue range = responseMessage.Content.Headers.ContentRange;
                            // A response is accepted only if it is exactly the requested slice of
                            // a file with the expected total length, so bytes from a different
                            // file or range are never appended to the partial file.
                            if (responseMessage.StatusCode != HttpStatusCode.PartialContent || range == null
                                || range.From != done || range.To != end || range.Length != total
                                || responseMessage.Content.Headers.ContentLength != end - done + 1)
                                throw new IOException("설치 자료를 받지 못했습니다. 다시 시도하면 이어받습니다.");
                            using (Stream input = await responseMessage.Content.ReadAsStreamAsync())
                            {
                                long remaining = end - done + 1;
                                while (remaining > 0)
                                {
                                    // Each read gets its own 45-second limit linked to the user's
                                    // cancel token, so a stalled connection fails without waiting
                                    // for the client's 10-minute timeout.
                                    using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                                    {
                                        timeout.CancelAfter(TimeSpan.FromSeconds(45));
                                        // A read of zero bytes means the server closed the
                                        // connection early. done grows only after the write, so
                                        // the partial file and the counter stay in step for the
                                        // next resume.
                                        try { int read = await input.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, remaining), timeout.Token); if (read == 0) throw new IOException("연결이 중단되었습니다. 다시 시도하면 이어받습니다."); await output.WriteAsync(buffer, 0, read, stop.Token); remaining -= read; done += read; }
                                        catch (OperationCanceledException) { if (stop.IsCancellationRequested) throw; throw new IOException("다운로드 응답이 지연되었습니다. 다시 시도하면 이어받습니다."); }
                                    }
                                    // The label is refreshed at most about every 400 ms instead of
                                    // after each 128 KiB read.
                                    if (meter.ElapsedMilliseconds > 400) { Progress((int)(75L * done / total), "설치 자료 다운로드 " + (done / 1024.0 / 1024 / 1024).ToString("F2") + " / " + (total / 1024.0 / 1024 / 1024).ToString("F2") + " GB"); meter.Restart(); }
                                }
                            }
                        }
                    }
                }
            }
            SetView(View.Verify);
            Progress(76, "다운로드한 파일을 확인하고 있습니다.");
            // The file is hashed on a worker thread so the dialog stays responsive. BitConverter
            // gives uppercase hex with dashes, so the result is stripped and lowercased to match
            // the expected lowercase form.
            string actual = await Task.Run(delegate {
                using (SHA256 sha256 = SHA256.Create()) using (FileStream input = File.OpenRead(archive)) return BitConverter.ToString(sha256.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
            }, stop.Token);
            if (actual != expected) {
                // A corrupt archive is deleted so the next attempt downloads from byte zero
                // instead of resuming bad data.
                File.Delete(archive);
                throw new InvalidDataException("설치 자료 검사에 실패했습니다. 다시 다운로드해 주세요.");
            }
            SetView(View.Install);
            Progress(85, "기본 뷰어를 설치하고 있습니다.");
            Directory.CreateDirectory(SetupProgram.Root);
            // The install folder is named after the first 16 hex characters of the package hash,
            // so installing the same package again finds the existing folder.
            string target = Path.Combine(SetupProgram.Root, expected.Substring(0, 16));
            if (!Directory.Exists(target)) {
                // The archive is extracted and the manifest written into a uniquely named sibling
                // folder, and then moved into place. The target therefore appears only after these
                // steps have completed.
                stage = target + ".stage-" + Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(stage);
                List<string> files = await PackageIO.Extract(archive, stage, Progress, stop.Token);
                SetupProgram.WriteManifest(stage, Convert.ToString(package["version"]), files);
                Directory.Move(stage, target);
                // Cleared right after the move so the finally block does not delete the folder
                // that has just been installed.
                stage = null;
                SetupProgram.Register(target, Convert.ToString(package["version"]), files);
            } else {
                // An existing install is reused only if its manifest exists and every file it
                // lists is still present; otherwise the user is told to uninstall first.
                string manifestPath = Path.Combine(target, ".nordalio-install.json");
                if (!File.Exists(manifestPath)) throw new IOException("설치 폴더를 확인할 수 없습니다.");
                Dictionary<string, object> old = SetupProgram.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(manifestPath, Encoding.UTF8));
                string[] oldFiles = ((System.Collections.IEnumerable)old["files"]).Cast<object>().Select(x => Convert.ToString(x)).ToArray();
                if (oldFiles.Any(x => !File.Exists(SetupProgram.SafeFile(target, x))))
                    throw new IOException("기존 설치 파일이 누락되었습니다. 뷰어를 제거한 뒤 다시 설치해 주세요.");
                SetupProgram.Register(target, Convert.ToString(package["version"]), oldFiles);
            }
            await SetupProgram.EnsureRuntime(target, Progress);
            // installed is set before the archive is deleted and the Complete view is shown. From
            // here on, the Install button launches the viewer.
            installed = target;
            File.Delete(archive);
            SetView(View.Complete);
            Progress(100, "설치를 완료했습니다. 뷰어에서 로그인해 프로젝트를 열어보세요.");
        } catch (OperationCanceledException) {
            if (stop.IsCancellationRequested) {
                // The gauge keeps its last value, so the final view shows how far the run got.
                SetView(View.Stopped); Progress(gauge.Value, "다시 시도하면 로그인 화면으로 돌아갑니다.");
            } else {
                SetView(View.Failed); Progress(gauge.Value, "서버 응답이 지연되었습니다. 인터넷 연결을 확인한 뒤 다시 시도해 주세요.");
            }
        } catch (Exception failure) {
            SetView(View.Failed); Progress(gauge.Value, FailureText(failure));
        } finally {
            // Runs on every outcome: it clears the password, removes any half-built stage folder
            // (ignoring errors), and re-enables input. The email and password fields stay disabled
            // after a success, because the button now launches the viewer.
            password.Clear();
            if (stage != null && Directory.Exists(stage)) { try { Directory.Delete(stage, true); } catch { } }
            busy = false;
            install.Enabled = true;
            email.Enabled = installed == null;
            password.Enabled = installed == null;
            cancel.Text = "닫기";
            // Each run creates its own client and cancellation source, so both are disposed here
            // and recreated by the next BeginInstall.
            if (client != null) client.Dispose();
            stop.Dispose();
        }
    }
}
