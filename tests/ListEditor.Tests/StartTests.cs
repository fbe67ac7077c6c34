/*
 * Checks that a second start hands its files to an editor already running from the same path. The
 * test runs an isolated copy of the editor with its own Data folder, then sends it a file list
 * over its named pipe. It then polls the saved session until the file appears. The pipe name is
 * derived from the lowercased exe path, so the client reaches only a copy started from exactly
 * that path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace ListEditor.Tests {
    public class StartTests {
        /// <summary>
        /// Starts a copy of the editor and writes to its pipe as a second start does: an Int32 count,
        /// then length-prefixed UTF-8 paths. With tabs kept in the session, session.xml shows the file.
        /// </summary>
        [Fact]
        public void FilesWrittenToTheRunningEditorsPipeOpenInIt() {
            string root = Path.Combine(Path.GetTempPath(), "list-start-" + Guid.NewGuid().ToString("N")), data = Path.Combine(root, "Data");
            Directory.CreateDirectory(data);
            // Copies the editor and its native libraries out of the test output folder, so the
            // started copy runs from root beside the Data folder prepared here.
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(typeof(MainForm).Assembly.Location))) if (file.EndsWith("ListEditor.exe") || file.EndsWith(".so")) File.Copy(file, Path.Combine(root, Path.GetFileName(file)));
            LocalStore.Write(Path.Combine(data, "settings.xml"), new Preferences { RestoreSession = true });
            // Writes an update attempt stamped with the current UTC time in round-trip ("o") form.
            File.WriteAllText(Path.Combine(data, "update-state.json"), "{\"attemptedUtc\":\"" + DateTime.UtcNow.ToString("o") + "\"}");
            string exe = Path.Combine(root, "ListEditor.exe"), piped = Path.Combine(root, "piped.txt"), session = Path.Combine(data, "session.xml");
            File.WriteAllText(piped, "через канал");
            string pipe;
            // Pipe name is the prefix plus the first 24 uppercase hex digits of the SHA-256 of the
            // UTF-8 lowercased exe path, which is 12 of the 32 hash bytes.
            using (SHA256 sha = SHA256.Create()) pipe = "ListEditor_" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(exe.ToLowerInvariant()))).Replace("-", "").Substring(0, 24);
            using (Process editor = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false })) {
                try {
                    using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipe, PipeDirection.Out)) {
                        // Waits up to 30 s for the editor to create its pipe and throws on
                        // timeout.
                        client.Connect(30000);
                        // BinaryWriter sends the count as a 4-byte Int32, then the path as a
                        // 7-bit-encoded length followed by its UTF-8 bytes; the non-ASCII file
                        // content does not travel.
                        using (BinaryWriter writer = new BinaryWriter(client, Encoding.UTF8)) { writer.Write(1); writer.Write(piped); }
                    }
                    // Polls at most 100 times, 100 ms apart, so it waits about 10 s for
                    // session.xml to name the file.
                    for (int i = 0; i < 100 && !(File.Exists(session) && File.ReadAllText(session).Contains(piped)); i++) Thread.Sleep(100);
                    Assert.Contains(piped, File.ReadAllText(session));
                } finally { editor.Kill(); editor.WaitForExit(); Directory.Delete(root, true); }
            }
        }
    }
}
