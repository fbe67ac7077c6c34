/*
 * Tests the update path end to end and piece by piece. The first test drives the Help menu check
 * against a served manifest: a zeroed hash must be refused, and the real one accepted. The
 * installer theory stages a new editor script beside an installed one and checks when Apply
 * replaces and restarts it. The remaining tests check the manifest cache and its offline fallback
 * through a fake HTTP handler, and check that Parse refuses bad manifests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace ListEditor.Tests {
    public class UpdateTests {
        /// <summary>
        /// Needs the update host stand-in that tests/run.sh starts; LIST_UPDATE_SITE is its folder.
        /// </summary>
        [Fact]
        public void ManualCheckShowsTheReleaseAndTheDownloadIsCheckedAgainstTheManifest() {
            // Keeps the served manifest text so the finally block can restore it after the hash is
            // overwritten.
            string manifest = Path.Combine(Environment.GetEnvironmentVariable("LIST_UPDATE_SITE"), "list-update.json"), served = File.ReadAllText(manifest);
            using (Harness h = new Harness()) {
                h.Start();
                h.Answer = dialog => DialogResult.Yes;
                try {
                    // Replaces every sha256 value with 64 zeros, so the downloaded file cannot
                    // match and the second message must report the checksum mismatch.
                    File.WriteAllText(manifest, new System.Text.RegularExpressions.Regex("\"sha256\": \"\\w+\"").Replace(served, "\"sha256\": \"" + new string('0', 64) + "\""));
                    Check(h, 2);
                    Assert.Contains("Вышла новая версия Листа — 1.0.1.\n\nВерсия 1.0.1.", h.Messages[0]);
                    Assert.Contains("Контрольная сумма обновления не совпадает", h.Messages[1]);
                } finally { File.WriteAllText(manifest, served); }
                // Answers Yes only while exactly three messages have been recorded, and No
                // otherwise.
                h.Answer = dialog => h.Messages.Count == 3 ? DialogResult.Yes : DialogResult.No;
                Check(h, 4);
                Assert.Contains("Обновление скачано, подпись проверена", h.Messages[3]);
                Assert.True(h.Form.Visible);
            }
        }

        /// <summary>
        /// Opens Help, then Check for updates, and pumps the UI in 100 ms steps, at most 200 times
        /// (about 20 s), until the expected number of messages exists. One last pump follows.
        /// </summary>
        static void Check(Harness h, int messages) {
            h.Click("Справка", "Проверить обновления…");
            for (int i = 0; i < 200 && h.Messages.Count < messages; i++) h.Pump(100);
            h.Pump();
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the file's bytes, in the form the plan's hashes use.
        /// </summary>
        static string Hash(string file) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant(); }

        /// <summary>
        /// Writes a sh script and marks it executable with chmod, waiting for chmod to finish
        /// before returning the path.
        /// </summary>
        static string Script(string path, string body) { File.WriteAllText(path, "#!/bin/sh\n" + body + "\n"); using (Process chmod = Process.Start("chmod", "+x \"" + path + "\"")) chmod.WaitForExit(); return path; }

        /// <summary>
        /// The worker's side of an install: scripts stand in for the installed and the new editor, and
        /// the installed one, once started again, writes the files it was given beside itself. A
        /// folder without a plan is no stage: it keeps its files.
        /// </summary>
        [Theory]
        [InlineData(true, true, true, "new", "a.txt b c.txt")]
        [InlineData(true, false, true, "old", null)]
        [InlineData(true, true, false, "old", "a.txt b c.txt")]
        [InlineData(false, true, true, "old", null)]
        public void ApplyInstallsOnlyAfterGoAndWhileTheInstalledExeIsUnchanged(bool planned, bool go, bool unchanged, string installed, string restartedWith) {
            string root = Path.Combine(Path.GetTempPath(), "list-apply-" + Guid.NewGuid().ToString("N")), stage = Path.Combine(root, "stage");
            Directory.CreateDirectory(stage);
            try {
                // Both scripts write their arguments to a file named restarted in their own
                // folder. A "# old" or "# new" marker shows which one ended up installed.
                string target = Script(Path.Combine(root, "ListEditor.exe"), "# old\necho \"$@\" > \"$(dirname \"$0\")/restarted\"");
                string update = Script(Path.Combine(stage, "ListEditor.exe"), "# new\necho \"$@\" > \"$(dirname \"$0\")/restarted\"");
                string original = Hash(target);
                // When the target should count as changed, it is altered after OriginalHash was
                // taken, so the hash no longer matches the file.
                if (!unchanged) File.AppendAllText(target, "# changed\n");
                int parent;
                // Parent gets the id of a process that has already exited.
                using (Process ended = Process.Start("true")) { ended.WaitForExit(); parent = ended.Id; }
                UpdatePlan plan = new UpdatePlan { Parent = parent, Target = target, OriginalHash = original, NewHash = Hash(update), Version = "1.0.1", OpenFiles = new[] { "a.txt", "b c.txt" } };
                if (planned) File.WriteAllText(Path.Combine(stage, "plan.json"), new JavaScriptSerializer().Serialize(plan));
                if (go) File.WriteAllText(Path.Combine(stage, "go"), "install");
                UpdateInstaller.Apply(stage);
                Assert.Contains("# " + installed, File.ReadAllText(target));
                // The go file is expected to be gone exactly when a plan existed, and to stay when
                // there is none.
                Assert.Equal(!planned, File.Exists(Path.Combine(stage, "go")));
                string restarted = Path.Combine(root, "restarted");
                // Waits up to 5 s for a restart only in rows that expect one.
                for (int i = 0; i < 50 && restartedWith != null && !File.Exists(restarted); i++) Thread.Sleep(100);
                // Gives a restart that should not happen 200 ms to show up before asserting it did
                // not.
                Thread.Sleep(200);
                Assert.Equal(restartedWith, File.Exists(restarted) ? File.ReadAllText(restarted).Trim() : null);
            } finally { Directory.Delete(root, true); }
        }

        /// <summary>
        /// HTTP handler that counts every request, including failing ones, because the count rises
        /// before the offline throw.
        /// </summary>
        sealed class Feed : HttpMessageHandler {
            public int Requests; public string Payload;
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) {
                Requests++;
                // A null Payload simulates being offline through HttpRequestException.
                if (Payload == null) throw new HttpRequestException("offline");
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Payload) });
            }
        }

        [Fact]
        public void CheckAnswersFromTheDayCacheAndKeepsTheCachedReleaseWhenOffline() {
            string state = Path.Combine(Path.GetTempPath(), "list-state-" + Guid.NewGuid().ToString("N") + ".json");
            Feed feed = new Feed { Payload = "{\"schemaVersion\":1,\"version\":\"9.1\",\"downloadUrl\":\"https://pellatecstudio.com/list-9.1.zip\",\"bytes\":10,\"sha256\":\"" + new string('a', 64) + "\",\"notes\":{\"ru\":[\"Новое\"]}}" };
            DateTime now = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
            try {
                // The clock is a closure over now, so moving now moves the service's time.
                using (UpdateService service = new UpdateService(new HttpClient(feed), state, () => now)) {
                    ListUpdateResult first = service.CheckAsync(false).Result;
                    Assert.True(first.Release.IsNewer);
                    Assert.Equal(new[] { "Новое" }, first.Release.Notes("ru"));
                    // 23 hours later the result is still expected from cache, and the feed stays
                    // at one request.
                    now = now.AddHours(23);
                    Assert.True(service.CheckAsync(false).Result.FromCache);
                    Assert.Equal(1, feed.Requests);
                    feed.Payload = null;
                    // A forced check reaches the feed, which raises the count to 2, and fails, but
                    // the cached 9.1 release is still returned.
                    ListUpdateResult offline = service.CheckAsync(true).Result;
                    Assert.True(offline.Failed);
                    Assert.Equal("9.1", offline.Release.version);
                    Assert.Equal(2, feed.Requests);
                }
            } finally { File.Delete(state); }
        }

        [Theory]
        [InlineData("https://example.com/list-1.1.zip", "aa")]
        [InlineData("http://pellatecstudio.com/list-1.1.zip", "aa")]
        [InlineData("https://pellatecstudio.com/list-1.1.zip", "zz")]
        public void ManifestsFromElsewhereOrWithABadHashAreRefused(string url, string hashDigits) {
            // Each row breaks one rule: a host other than the one in the other rows, plain http,
            // or 64 characters of "z" that are not hex.
            string json = "{\"schemaVersion\":1,\"version\":\"1.1\",\"downloadUrl\":\"" + url + "\",\"bytes\":10,\"sha256\":\"" + string.Concat(Enumerable.Repeat(hashDigits, 32)) + "\"}";
            Assert.Throws<InvalidDataException>(() => UpdateService.Parse(json));
        }
    }
}
