using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Web=System.Web.Script.Serialization;

namespace ListEditor {
    /// <summary>
    /// Record of one pending update; it holds data only, with no behaviour.
    /// </summary>
    public sealed class UpdatePlan {
        public int Parent;
        public string Target;
        public string OriginalHash;
        public string NewHash;
        public string Version;
        public string[] OpenFiles;
    }
    /// <summary>
    /// The manifest list-update.json, field for field.
    /// </summary>
    public sealed class ListRelease {
        public int schemaVersion;
        public string version;
        public string downloadUrl;
        public long bytes;
        public string sha256;
        public Dictionary<string, string[]> notes;
        public bool IsNewer { get { return UpdateService.NormalizeVersion(version) > UpdateService.CurrentVersion; } }
    }
    /// <summary>
    /// Notes is an extension, not a member of ListRelease: Mono's JavaScriptSerializer matches names
    /// without case and would take a Notes method for the notes field, leaving the notes unread.
    /// </summary>
    public static class ListReleaseNotes {
        public static string[] Notes(this ListRelease release, string language) { string[] lines; return release.notes != null && release.notes.TryGetValue(language, out lines) ? lines : new string[0]; }
    }
    public sealed class ListUpdateResult {
        public ListRelease Release;
        public bool FromCache;
        public bool Failed;
    }
    public sealed class ListUpdateState {
        public string attemptedUtc;
        public string payload;
    }
    public static class UpdateInstaller {
        const string Executable = "ListEditor.exe";
        static string Hash(string file) { return BitConverter.ToString(TextFiles.Hash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Downloads the zip into a new stage folder and unpacks the editor from it. More bytes
        /// than the manifest names, fewer, or another SHA-256 fail the download and remove the
        /// stage.
        /// </summary>
        public static async Task<string> DownloadAsync(ListRelease release, IProgress<int> progress, CancellationToken token) {
            string stage = Path.Combine(Path.GetTempPath(), "ListEditor-update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            try {
                string archive = Path.Combine(stage, "update.zip");
                long received = 0;
                using (HttpClient client = new HttpClient())
                using (HttpResponseMessage response = await client.GetAsync(release.downloadUrl, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false)) {
                    response.EnsureSuccessStatusCode();
                    using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream target = File.Create(archive)) {
                        byte[] buffer = new byte[81920];
                        int read;
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0) {
                            received += read;
                            if (received > release.bytes) break;
                            await target.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                            progress.Report((int)(received * 100 / release.bytes));
                        }
                    }
                }
                if (received != release.bytes) throw new InvalidDataException("Размер файла обновления не совпадает с объявленным.");
                if (Hash(archive) != release.sha256.ToLowerInvariant()) throw new InvalidDataException("Контрольная сумма обновления не совпадает. Файл отклонён.");
                using (ZipArchive zip = ZipFile.OpenRead(archive)) {
                    ZipArchiveEntry entry = zip.GetEntry(Executable);
                    if (entry == null) throw new InvalidDataException("В архиве обновления нет " + Executable + ".");
                    entry.ExtractToFile(Path.Combine(stage, Executable));
                }
                return stage;
            } catch { CleanupStage(stage); throw; }
        }
        /// <summary>
        /// Writes the plan and starts the new editor from the stage as the worker. It installs
        /// nothing until MainForm writes the "go" file and exits.
        /// </summary>
        public static Task PrepareWorker(string stage, ListRelease release, string[] openFiles) {
            return Task.Run(() => {
                string target = Application.ExecutablePath, worker = Path.Combine(stage, Executable);
                UpdatePlan plan = new UpdatePlan { Parent = Process.GetCurrentProcess().Id, Target = target, OriginalHash = Hash(target), NewHash = Hash(worker), Version = release.version, OpenFiles = openFiles };
                File.WriteAllText(Path.Combine(stage, "plan.json"), new Web.JavaScriptSerializer().Serialize(plan));
                Process.Start(new ProcessStartInfo(worker, "--apply-update \"" + stage + "\"") { UseShellExecute = false, WorkingDirectory = stage }).Dispose();
            });
        }
        /// <summary>
        /// Runs in the worker. Once the editor has exited, and only if it wrote "go", the new exe
        /// replaces the installed one when both still have the hashes in the plan; the editor is
        /// started again with its files either way, and the stage is removed. A folder without a
        /// readable plan is no stage: it is left as it is and nothing is installed or started.
        /// </summary>
        public static void Apply(string stage) {
            UpdatePlan plan;
            try { plan = new Web.JavaScriptSerializer().Deserialize<UpdatePlan>(File.ReadAllText(Path.Combine(stage, "plan.json"))); } catch { return; }
            try {
                // Polled, since Mono's WaitForExit returns at once for a process it didn't start.
                try { using (Process parent = Process.GetProcessById(plan.Parent)) while (!parent.HasExited) Thread.Sleep(200); } catch (ArgumentException) { }
                if (!File.Exists(Path.Combine(stage, "go"))) return;
                string update = Path.Combine(stage, Executable), next = plan.Target + ".next";
                if (Hash(plan.Target) == plan.OriginalHash && Hash(update) == plan.NewHash) {
                    File.Copy(update, next, true);
                    File.Replace(next, plan.Target, null);
                }
                Process.Start(new ProcessStartInfo(plan.Target, string.Join(" ", plan.OpenFiles.Select(file => "\"" + file + "\""))) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(plan.Target) }).Dispose();
            } catch { } finally { CleanupStage(stage); }
        }
        public static void CleanupStage(string stage) { try { Directory.Delete(stage, true); } catch { } }
    }
}
