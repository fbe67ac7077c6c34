using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace ListEditor.Tests {
    public class FileTests {
        static readonly Encoding Cyrillic = Encoding.GetEncoding(1251);

        [Fact]
        public void StartsWithBlankTabOrCommandLineFiles() {
            using (Harness h = new Harness()) {
                h.Start();
                Assert.Equal("Без имени 1 — Лист", h.Form.Text);
                Assert.Equal(new[] { "Файл", "Правка", "Поиск", "Вид", "Справка" }, h.Form.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Where(i => i.Visible).Select(i => i.Text));
                h.Close();
                string a = h.File("a.txt", Encoding.UTF8.GetBytes("первый")), b = h.File("b.md", Encoding.UTF8.GetBytes("# второй"));
                h.Start(a, b);
                Assert.Equal(new[] { a, b }, h.Form.Documents.Select(d => d.Path));
                Assert.Equal("# второй", h.Editor.Text);
            }
        }

        [Fact]
        public void OpenKeepsEncodingAndNewlineThroughSave() {
            using (Harness h = new Harness()) {
                byte[] original = Cyrillic.GetBytes("Привет\r\nмир\r\n");
                string path = h.File("cp.txt", original);
                h.Start(path);
                Assert.Equal("Привет\nмир\n", h.Editor.Text);
                Assert.Equal("Windows-1251", h.Form.ActiveDocument.EncodingName);
                Assert.Equal("CRLF", h.Form.ActiveDocument.NewLine);
                h.Editor.AppendText("ещё");
                Assert.True(h.Form.SaveDocument(h.Form.ActiveDocument, false));
                Assert.Equal(Cyrillic.GetBytes("Привет\r\nмир\r\nещё"), File.ReadAllBytes(path));
            }
        }
    }
}
