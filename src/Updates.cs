/*
 * Checks an update feed over HTTPS, validates the JSON release manifest it returns, and keeps the
 * raw manifest and last attempt time in a local state file so that unforced checks hit the network
 * at most once a day. CheckAsync hands concurrent callers one shared CheckCore task. CheckCore
 * reads the state, re-validates the cached manifest, decides whether it is throttled, saves the
 * attempt time, then fetches, parses and stores the new payload. Separately, the editor is
 * registered in the given registry root for "Open with", Default Apps and the New menu, and can be
 * removed again; a dialog drives these steps and reports errors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ListEditor {
    public sealed class UpdateService : IDisposable {
        public const string FeedUrl = "https://pellatecstudio.com/list-update.json";
        public static readonly Version CurrentVersion;
        /// <summary>
        /// The version is normalized once, so a missing build or revision reads as 0. Setting
        /// SecurityProtocol is process-wide, so TLS 1.2 applies to every later ServicePointManager
        /// connection in the process, not just the feed.
        /// </summary>
        static UpdateService() { CurrentVersion = NormalizeVersion(Assembly.GetExecutingAssembly().GetName().Version.ToString()); ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
        readonly HttpClient client;
        readonly string path;
        readonly Func<DateTime> now;
        /// <summary>
        /// Holds the most recent check task, so a call made while it runs can join it instead of
        /// starting another request.
        /// </summary>
        Task<ListUpdateResult> pending;

        public static string DisplayVersion { get { return CurrentVersion.ToString(3); } }
        /// <summary>
        /// A new serializer is made on each call, with its length and nesting limits, for both
        /// manifest and state parsing.
        /// </summary>
        static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = 262144, RecursionLimit = 12 }; }
        public UpdateService(HttpClient client, string path, Func<DateTime> now) { this.client = client; this.path = path; this.now = now; }
        public static Version NormalizeVersion(string text) {
            Version version;
            if (text == null || text.Length > 40 || !Version.TryParse(text, out version)) throw new InvalidDataException("Invalid release version");
            return new Version(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
        }
        /// <summary>
        /// Every check throws InvalidDataException on failure, and the serializer can throw its own
        /// exception for malformed JSON. Callers treat any exception as an invalid manifest.
        /// </summary>
        public static ListRelease Parse(string json) {
            if (json == null || json.Length > 65536) throw new InvalidDataException("Release manifest exceeds size limit");
            ListRelease release = Serializer().Deserialize<ListRelease>(json);
            if (release == null || release.schemaVersion != 1) throw new InvalidDataException("Unsupported release manifest");
            // Called only to validate; the normalized result is discarded.
            NormalizeVersion(release.version);
            Uri download;
            // The download must be an absolute https address on the fixed host and default port,
            // with no user info and no fragment. Its path must start with "/list-"
            // (case-sensitive) and end with ".zip" in any case, so "/list-2.1.ZIP" passes and
            // "/List-2.1.zip" fails.
            if (!Uri.TryCreate(release.downloadUrl, UriKind.Absolute, out download) || download.Scheme != "https" || download.Host != "pellatecstudio.com" || !download.IsDefaultPort || download.UserInfo != "" || !download.AbsolutePath.StartsWith("/list-", StringComparison.Ordinal) || !download.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || download.Fragment != "") throw new InvalidDataException("Untrusted release address");
            // The hash is checked for format only, exactly 64 hex digits. The size must be between
            // 1 and 1,000,000,000.
            if (release.bytes <= 0 || release.bytes > 1000000000 || release.sha256 == null || !Regex.IsMatch(release.sha256, "\\A[0-9a-fA-F]{64}\\z")) throw new InvalidDataException("Invalid release file metadata");
            // Notes may be absent. Each key maps to at most 30 lines, and each line may hold at
            // most 2000 characters.
            if (release.notes != null) foreach (KeyValuePair<string, string[]> note in release.notes) {
                    if (note.Value == null || note.Value.Length > 30) throw new InvalidDataException("Invalid release notes");
                    foreach (string line in note.Value) if (line == null || line.Length > 2000) throw new InvalidDataException("Invalid release note");
                }
            return release;
        }
        /// <summary>
        /// Any failure, such as a missing file, a file over 262144 bytes, bad JSON or an IO error,
        /// yields an empty state. A damaged file then clears both the throttle and the cache
        /// instead of blocking checks.
        /// </summary>
        ListUpdateState Read() { try { FileInfo file = new FileInfo(path); if (file.Exists && file.Length <= 262144) return Serializer().Deserialize<ListUpdateState>(File.ReadAllText(path)) ?? new ListUpdateState(); } catch { } return new ListUpdateState(); }
        /// <summary>
        /// Writing to a uniquely named sibling file and then replacing or moving it means the state
        /// file is swapped whole, never left half-written. Errors are swallowed, so a failure to
        /// persist never fails a check.
        /// </summary>
        void Save(ListUpdateState state) { try { Directory.CreateDirectory(Path.GetDirectoryName(path)); string temporary = path + "." + Guid.NewGuid().ToString("N") + ".next"; File.WriteAllText(temporary, Serializer().Serialize(state)); if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path); } catch { } }
        /// <summary>
        /// While a check runs, later calls get the same task and their force argument is ignored.
        /// Once it completes, the next call starts a new check.
        /// </summary>
        public Task<ListUpdateResult> CheckAsync(bool force) { if (pending != null && !pending.IsCompleted) return pending; pending = CheckCore(force); return pending; }
        async Task<ListUpdateResult> CheckCore(bool force) {
            ListUpdateState state = Read();
            ListRelease cached = null;
            // The cached payload goes through the same validation as fresh data. An invalid cache
            // simply leaves cached null.
            try { if (state.payload != null) cached = Parse(state.payload); } catch { }
            DateTime utc = now().ToUniversalTime(), last;
            // Throttled when the last attempt lies between zero and one day ago. Example:
            // attempted at 10:00 UTC, now 09:00 the next day is 23 hours, so the cached release is
            // returned. At 10:00 the next day the check fetches again. A negative gap, such as a
            // clock set back, never throttles.
            if (!force && DateTime.TryParse(state.attemptedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out last) && utc - last.ToUniversalTime() >= TimeSpan.Zero && utc - last.ToUniversalTime() < TimeSpan.FromDays(1)) return new ListUpdateResult { Release = cached, FromCache = true };
            // The attempt is saved before the request, so a failing or slow request still counts
            // toward the one-day throttle.
            state.attemptedUtc = utc.ToString("o", CultureInfo.InvariantCulture);
            Save(state);
            // Any exception here (network, HTTP status or parsing) returns the previous cached
            // release with Failed set. The attempt time is already saved.
            try {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, FeedUrl)) {
                    request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                    using (HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false)) {
                        // A non-success status throws and falls into the catch below.
                        response.EnsureSuccessStatusCode();
                        string payload = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        ListRelease release = Parse(payload);
                        // The payload is stored only after Parse accepts it, so the cache never
                        // holds a manifest that failed validation.
                        state.payload = payload;
                        Save(state);
                        return new ListUpdateResult { Release = release };
                    }
                }
            } catch (Exception) { return new ListUpdateResult { Release = cached, Failed = true }; }
        }
        /// <summary>
        /// Disposes the injected client, so the caller must not keep using it afterwards.
        /// </summary>
        public void Dispose() { client.Dispose(); }
    }
    public static class WindowsIntegration {
        static readonly string[] Extensions = new string[] { ".txt", ".md", ".log", ".csv", ".json", ".xml", ".ini" };
        /// <summary>
        /// Used as the value name under RegisteredApplications and in the Settings link. Register,
        /// Remove and OpenDefaults must all use the same name.
        /// </summary>
        const string App = "Лист — Pellatec Studio";
        const string ProgId = "PellatecStudio.List.Text";
        const string Capabilities = "Software\\PellatecStudio\\List\\Capabilities";
        [DllImport("shell32.dll")] static extern void SHChangeNotify(uint id, uint flags, IntPtr item1, IntPtr item2);
        /// <summary>
        /// Creates the key if it is missing. An empty name writes the key's default value.
        /// </summary>
        static void Put(RegistryKey root, string key, string name, string value) { using (RegistryKey child = root.CreateSubKey(key)) child.SetValue(name, value, RegistryValueKind.String); }
        public static void Register(RegistryKey root, string executable) {
            // The path is wrapped in quotes in the command line, so a quote inside it would break
            // the quoting, and a relative path would not resolve from Explorer.
            if (!Path.IsPathRooted(executable) || executable.IndexOf('"') >= 0) throw new ArgumentException("Некорректный путь к редактору.");
            // For C:\Apps\List.exe the command is "C:\Apps\List.exe" "%1", and the icon ",0"
            // suffix selects the first icon resource.
            string command = "\"" + executable + "\" \"%1\"", icon = "\"" + executable + "\",0", classes = "Software\\Classes\\";
            Put(root, classes + ProgId, "", "Текстовый документ — Лист");
            Put(root, classes + ProgId + "\\DefaultIcon", "", icon);
            Put(root, classes + ProgId + "\\shell\\open\\command", "", command);
            Put(root, classes + ProgId + "\\Application", "ApplicationName", "Лист");
            Put(root, classes + ProgId + "\\Application", "ApplicationIcon", icon);
            // The Capabilities key is what RegisteredApplications points to. Its FileAssociations
            // entries list the extensions offered in Default Apps.
            Put(root, Capabilities, "ApplicationName", App);
            Put(root, Capabilities, "ApplicationDescription", "Лист — текстовый редактор от Pellatec Studio. Вкладки, поиск и восстановление черновиков.");
            Put(root, Capabilities, "ApplicationIcon", icon);
            // An empty value of kind None adds the ProgId to "Open with" without changing the
            // extension's default handler. Mono's registry has no kind None, so there the empty
            // value is binary.
            foreach (string extension in Extensions) { Put(root, Capabilities + "\\FileAssociations", extension, ProgId); using (RegistryKey open = root.CreateSubKey(classes + extension + "\\OpenWithProgids")) open.SetValue(ProgId, new byte[0], Type.GetType("Mono.Runtime") == null ? RegistryValueKind.None : RegistryValueKind.Binary); }
            // Written last, so the Capabilities path it references already exists.
            Put(root, "Software\\RegisteredApplications", App, Capabilities);
        }
        /// <summary>
        /// Returns true only when it adds an empty NullFile template and records the
        /// CreatedNullFile marker. Returns false, without adding a template, if any template value
        /// already exists.
        /// </summary>
        public static bool EnsureNewTextFile(RegistryKey root) {
            // For the current user, Registry.ClassesRoot is the merged per-user and machine view,
            // so a template defined machine-wide also counts as existing.
            if (root.Name == Registry.CurrentUser.Name) using (RegistryKey existing = Registry.ClassesRoot.OpenSubKey(".txt\\ShellNew")) if (existing != null) foreach (string value in new string[] { "NullFile", "FileName", "Command", "Data" }) if (existing.GetValue(value) != null) return false;
            using (RegistryKey key = root.CreateSubKey("Software\\Classes\\.txt\\ShellNew")) {
                foreach (string value in new string[] { "NullFile", "FileName", "Command", "Data" }) if (key.GetValue(value) != null) return false;
                key.SetValue("NullFile", "", RegistryValueKind.String);
            }
            Put(root, "Software\\PellatecStudio\\List", "CreatedNullFile", "1");
            return true;
        }
        /// <summary>
        /// Missing keys and values are ignored. The marker is read before the app key holding it is
        /// deleted, and NullFile is removed only if the marker is "1" and the value is still the
        /// empty string this code wrote.
        /// </summary>
        public static void Remove(RegistryKey root) {
            foreach (string extension in Extensions) using (RegistryKey open = root.OpenSubKey("Software\\Classes\\" + extension + "\\OpenWithProgids", true)) if (open != null) open.DeleteValue(ProgId, false);
            using (RegistryKey registered = root.OpenSubKey("Software\\RegisteredApplications", true)) if (registered != null) registered.DeleteValue(App, false);
            using (RegistryKey state = root.OpenSubKey("Software\\PellatecStudio\\List")) { if (state != null && (string)state.GetValue("CreatedNullFile", "") == "1") using (RegistryKey shellNew = root.OpenSubKey("Software\\Classes\\.txt\\ShellNew", true)) if (shellNew != null && Equals(shellNew.GetValue("NullFile"), "")) shellNew.DeleteValue("NullFile", false); }
            root.DeleteSubKeyTree("Software\\Classes\\PellatecStudio.List.Text", false);
            root.DeleteSubKeyTree("Software\\PellatecStudio\\List", false);
        }
        /// <summary>
        /// Raises the shell's association-changed notification so Explorer reloads handlers and New
        /// menu entries.
        /// </summary>
        public static void Notify() { SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); }
        /// <summary>
        /// Opens the Default Apps page filtered by the registered application name, which only
        /// works after Register has run.
        /// </summary>
        public static void OpenDefaults() { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:defaultapps?registeredAppUser=" + Uri.EscapeDataString(App)) { UseShellExecute = true }); }
    }
    public sealed class IntegrationDialog : DarkForm {
        public IntegrationDialog() {
            Text = "Лист и Windows"; AutoScaleDimensions = new SizeF(96F, 96F); AutoScaleMode = AutoScaleMode.Dpi; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; MinimumSize = new Size(660, 0); FormBorderStyle = FormBorderStyle.FixedDialog; ShowInTaskbar = false; ShowIcon = false;
            FlowLayoutPanel stack = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(24), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = false };
            Controls.Add(stack);
            stack.Controls.Add(new Label { Text = "Текстовые файлы — в Листе", Font = new Font("Segoe UI Semibold", 20F), AutoSize = true, Margin = new Padding(0, 0, 0, 12) });
            stack.Controls.Add(new Label { Text = "Сначала поместите редактор в постоянную папку.\nПосле переноса повторите настройку, чтобы обновить путь.", AutoSize = true, MaximumSize = new Size(600, 0), Margin = new Padding(0, 0, 0, 18) });
            // Registers with the current executable path on every click, so after moving the
            // editor another click refreshes the stored paths.
            AddAction(stack, "Выбрать приложением по умолчанию", delegate { WindowsIntegration.Register(Registry.CurrentUser, Application.ExecutablePath); WindowsIntegration.Notify(); WindowsIntegration.OpenDefaults(); });
            stack.Controls.Add(new Label { Text = "В настройках Windows выберите Лист для .txt и других нужных типов файлов.", AutoSize = true, MaximumSize = new Size(600, 0), Margin = new Padding(0, 5, 0, 16) });
            // The confirmation is shown even when EnsureNewTextFile returned false because a
            // template already existed.
            AddAction(stack, "Добавить TXT в меню «Создать»", delegate { WindowsIntegration.Register(Registry.CurrentUser, Application.ExecutablePath); WindowsIntegration.EnsureNewTextFile(Registry.CurrentUser); WindowsIntegration.Notify(); DarkMessage.Show(this, "Готово. В Проводнике нажмите правой кнопкой мыши → Создать → Текстовый документ.\n\nЭто обычный .txt. Чтобы он открывался в Листе, выберите Лист приложением по умолчанию. Если пункт пока не появился, закройте и снова откройте окно Проводника.", "Лист и Windows"); });
            // Nothing is removed unless the user answers Yes.
            AddAction(stack, "Убрать интеграцию с Windows", delegate { if (DarkMessage.Show(this, "Убрать регистрацию Листа и добавленный им пункт создания TXT?\n\nДокументы и настройки редактора сохранятся. Если Лист выбран по умолчанию, Windows может предложить выбрать другую программу.", "Лист", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return; WindowsIntegration.Remove(Registry.CurrentUser); WindowsIntegration.Notify(); DarkMessage.Show(this, "Регистрация Листа удалена. Документы не изменены.", "Лист"); });
            Button close = Button("Закрыть", DialogResult.Cancel); stack.Controls.Add(close); CancelButton = close;
        }
        /// <summary>
        /// Buttons use DialogResult.None so the dialog stays open. Any exception from the action is
        /// shown in a message instead of propagating.
        /// </summary>
        void AddAction(FlowLayoutPanel panel, string text, Action action) {
            Button button = Button(text, DialogResult.None); button.Width = 590; button.Height = 44; button.Margin = new Padding(0, 4, 0, 4);
            button.Click += delegate { try { action(); } catch (Exception exception) { DarkMessage.Show(this, "Не удалось завершить настройку.\n\n" + exception.Message, "Лист"); } }; panel.Controls.Add(button);
        }
    }
}
