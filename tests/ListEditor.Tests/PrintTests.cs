using System;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ListEditor.Tests {
    /// <summary>
    /// Needs the printer host: CUPS with the cups-pdf queue PDF as the default printer.
    /// </summary>
    public class PrintTests {
        static int Pages(Form preview) { return int.Parse(Harness.Find<Label>(preview, l => l.Text.StartsWith("1 / ")).Text.Substring(4)); }

        [Fact]
        public void PageSetupChangesWhatThePreviewShows() {
            using (Harness h = new Harness()) {
                h.Start();
                h.Editor.Text = string.Join("\n", Enumerable.Range(1, 120).Select(i => "Строка " + i));
                int portrait = 0, landscape = 0;
                h.Answer = dialog => { portrait = Pages(dialog); return DialogResult.Cancel; };
                h.Click("Файл", "Предварительный просмотр…");
                h.Answer = dialog => {
                    ComboBox[] boxes = dialog.Controls.OfType<ComboBox>().ToArray();
                    Assert.NotEmpty(boxes[0].Items);
                    boxes[1].SelectedIndex = 1;
                    dialog.Controls.OfType<Button>().Single(b => b.Text == "Применить").PerformClick();
                    return DialogResult.OK;
                };
                h.Click("Файл", "Параметры страницы…");
                h.Answer = dialog => { landscape = Pages(dialog); return DialogResult.Cancel; };
                h.Click("Файл", "Предварительный просмотр…");
                Assert.InRange(portrait, 2, landscape - 1);
            }
        }

        [Fact]
        public void PrintsToAPdfFileNamedFirst() {
            using (Harness h = new Harness()) {
                h.Start();
                h.Editor.Text = "Печать в файл";
                string pdf = Path.Combine(h.Root, "out.pdf");
                h.Answer = dialog => {
                    if (dialog is DarkPrintChoice) { Assert.Equal("PDF", ((DarkPrintChoice)dialog).PrinterName); return DialogResult.OK; }
                    // Mono's save dialog: its second combo box holds the file name.
                    Harness.Find<ComboBox>(dialog, c => c.Text.EndsWith(".pdf")).Text = pdf;
                    Harness.Find<Button>(dialog, b => b.Text == "Save").PerformClick();
                    return DialogResult.OK;
                };
                h.Click("Файл", "Печать…");
                h.Pump(3000);
                Assert.True(new FileInfo(pdf).Length > 1000);
            }
        }
    }
}
