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
                    Button apply = dialog.Controls.OfType<Button>().Single(b => b.Text == "Применить");
                    // A click is taken only once the dialog can take focus.
                    if (!apply.CanSelect) return DialogResult.None;
                    boxes[0].SelectedItem = boxes[0].Items.Cast<PaperSize>().First(p => p.PaperName == "A4");
                    boxes[1].SelectedIndex = 1;
                    apply.PerformClick();
                    return DialogResult.OK;
                };
                h.Click("Файл", "Параметры страницы…");
                h.Answer = dialog => { landscape = Pages(dialog); return DialogResult.Cancel; };
                h.Click("Файл", "Предварительный просмотр…");
                Assert.True(portrait > 1 && landscape > portrait, portrait + " " + landscape);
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
                    Button save = Harness.Find<Button>(dialog, b => b.Text == "Save");
                    if (!save.CanSelect) return DialogResult.None;
                    Harness.Find<ComboBox>(dialog, c => c.Text.EndsWith(".pdf")).Text = pdf;
                    save.PerformClick();
                    return DialogResult.OK;
                };
                h.Click("Файл", "Печать…");
                h.Pump(3000);
                Assert.True(new FileInfo(pdf).Length > 1000);
            }
        }
    }
}
