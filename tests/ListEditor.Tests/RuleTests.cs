/*
 * Unit tests of the rules below the UI: how TextFiles reads, encodes and detects changes, how
 * LocalStore persists, and how SearchEngine builds patterns and replaces. They need no form and
 * clean up their temporary files in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace ListEditor.Tests {
    public class RuleTests {
        /// <summary>
        /// Writes the bytes to a new temporary file whose name contains a GUID and returns its
        /// path.
        /// </summary>
        static string Temp(byte[] bytes) { string path = Path.Combine(Path.GetTempPath(), "list-rule-" + Guid.NewGuid().ToString("N") + ".txt"); File.WriteAllBytes(path, bytes); return path; }

        /// <summary>
        /// Each row gives raw bytes and the encoding name and line break style that Read must
        /// report for them.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0xEF, 0xBB, 0xBF, 0x61, 0x0D, 0x0A }, "UTF-8 BOM", "CRLF")]
        [InlineData(new byte[] { 0xFF, 0xFE, 0x61, 0x00, 0x0D, 0x00 }, "UTF-16 LE", "CR")]
        [InlineData(new byte[] { 0xFE, 0xFF, 0x00, 0x61, 0x00, 0x0A }, "UTF-16 BE", "LF")]
        [InlineData(new byte[] { 0xE0, 0x0A }, "Windows-1251", "LF")]
        [InlineData(new byte[] { 0xD0, 0xB0 }, "UTF-8", "CRLF")]
        public void ReadRecognisesEncodingAndNewlineAndEncodeGivesTheBytesBack(byte[] bytes, string encoding, string newLine) {
            string path = Temp(bytes);
            try {
                TextFile file = TextFiles.Read(path, null);
                Assert.Equal(encoding, file.EncodingName);
                Assert.Equal(newLine, file.NewLine);
                Assert.DoesNotContain("\r", file.Text);
                // Encode must rebuild exactly the original bytes, so a read followed by a write
                // keeps the BOM and the line breaks.
                Assert.Equal(bytes, TextFiles.Encode(file.Text, file.EncodingName, file.NewLine));
                // The fingerprint taken at read time matches until the file is appended to or
                // deleted.
                Assert.False(TextFiles.HasChanged(path, file.Fingerprint));
                File.AppendAllText(path, "x");
                Assert.True(TextFiles.HasChanged(path, file.Fingerprint));
                File.Delete(path);
                Assert.True(TextFiles.HasChanged(path, file.Fingerprint));
            } finally { File.Delete(path); }
        }

        [Fact]
        public void EncodeRefusesWhatTheCodePageCannotHold() {
            // Code page 1251 cannot hold "✓", so Encode throws instead of substituting.
            Assert.Throws<EncoderFallbackException>(() => TextFiles.Encode("Ключ ✓", "Windows-1251", "CRLF"));
            // With CR style each "\n" becomes "\r" before the KOI8-R bytes are produced.
            Assert.Equal(Encoding.GetEncoding("koi8-r").GetBytes("Ключ\r"), TextFiles.Encode("Ключ\n", "KOI8-R", "CR"));
        }

        [Fact]
        public void StoreReadsMissingAsNewRefusesCorruptAndWritesAtomically() {
            string path = Path.Combine(Path.GetTempPath(), "list-store-" + Guid.NewGuid().ToString("N") + ".xml");
            try {
                // A missing file reads as a new object with defaults, here a null Recent list.
                Preferences fresh = LocalStore.Read<Preferences>(path);
                Assert.Null(fresh.Recent);
                fresh.Recent = new System.Collections.Generic.List<string> { "a.txt" };
                LocalStore.Write(path, fresh);
                LocalStore.Write(path, fresh);
                Assert.Equal(new[] { "a.txt" }, LocalStore.Read<Preferences>(path).Recent);
                // After two writes only the target file matches its own name with any suffix, so
                // no side files are left behind.
                Assert.Equal(new[] { path }, Directory.GetFiles(Path.GetDirectoryName(path), Path.GetFileName(path) + "*"));
                File.WriteAllText(path, "<Preferences><Recent>");
                // A truncated file throws rather than coming back as defaults.
                Assert.ThrowsAny<Exception>(() => LocalStore.Read<Preferences>(path));
            } finally { File.Delete(path); }
        }

        [Fact]
        public void SearchMatchesLiterallyByDefaultAndWholeWordsInAnyScript() {
            // In literal mode "." is no wildcard, so "axb" is not a match.
            Assert.Equal(new[] { 0 }, SearchEngine.Build("a.b", false, false, false).Matches("a.b axb").Cast<Match>().Select(m => m.Index));
            // Whole-word mode that ignores case skips "мирок" and finds "Мир" at 6, so word
            // boundaries hold for Cyrillic.
            Assert.Equal(new[] { 6 }, SearchEngine.Build("мир", false, true, false).Matches("мирок Мир").Cast<Match>().Select(m => m.Index));
            // In regex mode "^" also matches after a line break, here at 2.
            Assert.Equal(new[] { 2 }, SearchEngine.Build("^b", true, false, true).Matches("a\nb").Cast<Match>().Select(m => m.Index));
            Assert.Throws<ArgumentException>(() => SearchEngine.Build("(", false, false, true));
            Assert.NotEqual(Regex.InfiniteMatchTimeout, SearchEngine.Build("a", false, false, false).MatchTimeout);
            int count;
            // "\w" matches "x" and "y". With the last argument false, "$0" is inserted as typed
            // and count comes back as 2.
            Assert.Equal("$0 $0", SearchEngine.ReplaceAll("x y", SearchEngine.Build("\\w", false, false, true), "$0", false, out count));
            Assert.Equal(2, count);
        }
    }
}
