/*
 * Tests of page setup, print preview and printing that run against a real print system with a PDF
 * printer. Each dialog the form opens is passed to Harness.Answer. The handlers read page counts
 * from the preview, set paper, orientation and margins in page setup, and fill in the printer
 * choice and save dialogs. Values are captured in local variables and compared across dialogs.
 */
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
        /// <summary>
        /// Finds the preview label that starts with "1 / " and parses the rest as the page count,
        /// so "1 / 3" gives 3.
        /// </summary>
        static int Pages(Form preview) { return int.Parse(Harness.Find<Label>(preview, l => l.Text.StartsWith("1 / ")).Text.Substring(4)); }

        [Fact]
        public void PageSetupChangesWhatThePreviewShows() {
            using (Harness h = new Harness()) {
                h.Start();
                // 120 lines, enough to fill more than one page.
                h.Editor.Text = string.Join("\n", Enumerable.Range(1, 120).Select(i => "Строка " + i));
                int portrait = 0, landscape = 0;
                bool repainted = false;
                h.Answer = dialog => {
                    portrait = Pages(dialog);
                    // A smaller window repaints the page, scaled and centred anew.
                    Control canvas = dialog.Controls.Cast<Control>().Single(c => c.Dock == DockStyle.Fill);
                    canvas.Invalidated += delegate { repainted = true; };
                    // Shrinking the preview window must invalidate the page canvas.
                    dialog.Size = new System.Drawing.Size(820, 580);
                    return DialogResult.Cancel;
                };
                h.Click("Файл", "Предварительный просмотр…");
                Assert.True(repainted);
                h.Answer = dialog => {
                    ComboBox[] boxes = dialog.Controls.OfType<ComboBox>().ToArray();
                    Button apply = dialog.Controls.OfType<Button>().Single(b => b.Text == "Применить");
                    // A click is taken only once the dialog can take focus.
                    if (!apply.CanSelect) return DialogResult.None;
                    // A4 in the first box and the second option of the second box must give more
                    // pages than the first preview did.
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

        /// <summary>
        /// A margin comes back as the hundredth of an inch nearest to what was typed and the paper
        /// as chosen, and confirming them again changes neither.
        /// </summary>
        [Fact]
        public void PageSetupKeepsPaperAndMarginsAcrossConfirms() {
            using (Harness h = new Harness()) {
                h.Start();
                string[] shown = null;
                // Only the first dialog chooses A5 and types these margins; typed is then set to
                // null, so later dialogs just read the values and confirm them.
                decimal[] typed = { 10M, 12.5M, 20M, 20M };
                h.Answer = dialog => {
                    Button apply = dialog.Controls.OfType<Button>().Single(b => b.Text == "Применить");
                    if (!apply.CanSelect) return DialogResult.None;
                    ComboBox paper = dialog.Controls.OfType<ComboBox>().First();
                    NumericUpDown[] fields = dialog.Controls.OfType<NumericUpDown>().ToArray();
                    shown = new[] { ((PaperSize)paper.SelectedItem).PaperName }.Concat(fields.Select(f => Math.Round(f.Value, 1).ToString(System.Globalization.CultureInfo.InvariantCulture))).ToArray();
                    if (typed != null) { paper.SelectedItem = paper.Items.Cast<PaperSize>().First(p => p.PaperName == "A5"); for (int i = 0; i < 4; i++) fields[i].Value = typed[i]; typed = null; }
                    apply.PerformClick();
                    return DialogResult.OK;
                };
                h.Click("Файл", "Параметры страницы…");
                Assert.Equal("A4", shown[0]);
                for (int round = 0; round < 3; round++) {
                    h.Click("Файл", "Параметры страницы…");
                    // The numbers fit millimetres stored to the nearest hundredth of an inch. 10
                    // mm is 39.37 hundredths, kept as 39, read back as 9.906 and shown as 9.9.
                    // Likewise 12.5 gives 49 and 12.4, and 20 gives 79 and 20.1. Further confirms
                    // must not change them.
                    Assert.Equal(new[] { "A5", "9.9", "12.4", "20.1", "20.1" }, shown);
                }
            }
        }

        [Fact]
        public void PrintsToAPdfFileNamedFirst() {
            using (Harness h = new Harness()) {
                h.Start();
                h.Editor.Text = "Печать в файл";
                string pdf = Path.Combine(h.Root, "out.pdf");
                h.Answer = dialog => {
                    // The printer choice must preselect the printer named "PDF"; OK accepts it.
                    if (dialog is DarkPrintChoice) { Assert.Equal("PDF", ((DarkPrintChoice)dialog).PrinterName); return DialogResult.OK; }
                    // Mono's save dialog: its second combo box holds the file name.
                    Button save = Harness.Find<Button>(dialog, b => b.Text == "Save");
                    if (!save.CanSelect) return DialogResult.None;
                    // The file name box is the combo whose text ends in ".pdf"; it is replaced
                    // with the full output path.
                    Harness.Find<ComboBox>(dialog, c => c.Text.EndsWith(".pdf")).Text = pdf;
                    save.PerformClick();
                    return DialogResult.OK;
                };
                h.Click("Файл", "Печать…");
                // Waits three seconds so the print job can write the file; more than 1000 bytes
                // shows a real PDF was produced.
                h.Pump(3000);
                Assert.True(new FileInfo(pdf).Length > 1000);
            }
        }
    }
}
