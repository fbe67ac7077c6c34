/*
 * Tests of opening, saving, reloading and closing files, and of session recovery, run against a
 * Harness that supplies temporary files, a data folder and scripted dialog answers. A test starts
 * the form, sometimes with file paths as arguments, acts through menu clicks or MainForm methods,
 * and checks the documents, the bytes on disk and the recorded messages. Answer decides how the
 * next dialog is answered, so each test sets it before the action that shows that dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace ListEditor.Tests {
    public class FileTests {
        /// <summary>
        /// Code page 1251, which the tests expect to be reported as "Windows-1251".
        /// </summary>
        static readonly Encoding Cyrillic = Encoding.GetEncoding(1251);

        [Fact]
        public void StartsWithBlankTabOrCommandLineFiles() {
            using (Harness h = new Harness()) {
                h.Start();
                Assert.Equal("Без имени 1 — Лист", h.Form.Text);
                Assert.Equal(new[] { "Файл", "Правка", "Поиск", "Вид", "Справка" }, h.Form.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Where(i => i.Visible).Select(i => i.Text));
                // Close ends the first instance so that Start can run again with file arguments.
                h.Close();
                string a = h.File("a.txt", Encoding.UTF8.GetBytes("первый")), b = h.File("b.md", Encoding.UTF8.GetBytes("# второй"));
                h.Start(a, b);
                // Files given at startup open in argument order, and the last one becomes active.
                Assert.Equal(new[] { a, b }, h.Form.Documents.Select(d => d.Path));
                Assert.Equal("# второй", h.Editor.Text);
            }
        }

        [Fact]
        public void NewTabOpenDropAndRefusedFormat() {
            using (Harness h = new Harness()) {
                h.Start();
                h.Click("Файл", "Создать");
                Assert.Equal("Без имени 2 — Лист", h.Form.Text);
                // A .pdf is refused even though its bytes are plain ASCII: OpenPath returns null
                // and shows one message.
                Assert.Null(h.Form.OpenPath(h.File("report.pdf", Encoding.ASCII.GetBytes("text")), null));
                Assert.Contains("не является обычным текстом", h.Messages.Single());
                string dropped = h.File("dropped.log", Encoding.UTF8.GetBytes("строка журнала"));
                DataObject data = new DataObject(DataFormats.FileDrop, new[] { dropped });
                // Form.OnDragDrop is invoked by reflection with a FileDrop payload.
                typeof(Form).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(h.Form, new object[] { new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });
                Assert.Equal(dropped, h.Form.ActiveDocument.Path);
                // The blank tab, the new tab and the dropped file make three; the refused PDF
                // added no tab.
                Assert.Equal(3, h.Form.Documents.Count);
            }
        }

        [Fact]
        public void RecentFilesReopenAndClear() {
            using (Harness h = new Harness()) {
                string a = h.File("a.txt", Encoding.UTF8.GetBytes("a")), b = h.File("b.txt", Encoding.UTF8.GetBytes("b"));
                h.Start(a, b);
                h.Form.CloseDocument(h.Form.Documents.First(d => d.Path == a));
                ToolStripMenuItem recent = h.Menu("Файл", "Недавние файлы");
                recent.ShowDropDown();
                // The expected items are the two names, a separator with empty text, then the
                // clear command.
                Assert.Equal(new[] { "b.txt", "a.txt", "", "Очистить список" }, recent.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
                // Item 1 is "a.txt"; clicking it reopens the closed file as the active tab.
                recent.DropDownItems[1].PerformClick();
                Assert.Equal(a, h.Form.ActiveDocument.Path);
                recent.DropDownItems[3].PerformClick();
                recent.HideDropDown();
                recent.ShowDropDown();
                Assert.Equal("Пока нет файлов", recent.DropDownItems.Cast<ToolStripItem>().Single().Text);
                // Clearing the list is also written to settings.xml in the data folder.
                Assert.DoesNotContain("a.txt", File.ReadAllText(Path.Combine(h.Data, "settings.xml")));
            }
        }

        [Fact]
        public void SaveKeepsEncodingAndNewlineAndStopsOnWhatItCannotHold() {
            using (Harness h = new Harness()) {
                string path = h.File("cp.txt", Cyrillic.GetBytes("Привет\r\nмир\r\n"));
                h.Start(path);
                // CRLF breaks appear as "\n" in the editor, while the document remembers the
                // original style and code page.
                Assert.Equal("Привет\nмир\n", h.Editor.Text);
                Assert.Equal("Windows-1251", h.Form.ActiveDocument.EncodingName);
                Assert.Equal("CRLF", h.Form.ActiveDocument.NewLine);
                h.Editor.AppendText("ещё");
                Assert.True(h.Form.SaveDocument(h.Form.ActiveDocument, false));
                // On save each "\n" becomes CRLF again, in code page 1251; the appended "ещё" has
                // no break after it.
                Assert.Equal(Cyrillic.GetBytes("Привет\r\nмир\r\nещё"), File.ReadAllBytes(path));
                // Code page 1251 cannot hold "中", so the save stops with a message and the file
                // keeps its earlier bytes.
                h.Editor.AppendText(" 中");
                Assert.False(h.Form.SaveDocument(h.Form.ActiveDocument, false));
                Assert.Contains("нельзя сохранить некоторые символы", h.Messages.Last());
                Assert.Equal(Cyrillic.GetBytes("Привет\r\nмир\r\nещё"), File.ReadAllBytes(path));
            }
        }

        [Fact]
        public void SaveAsksBeforeOverwritingAFileChangedElsewhere() {
            using (Harness h = new Harness()) {
                string path = h.File("a.txt", Encoding.UTF8.GetBytes("первый"));
                h.Start(path);
                h.Editor.AppendText(" мой");
                File.WriteAllText(path, "чужой");
                h.Answer = dialog => DialogResult.Cancel;
                // Cancelling the overwrite question reports false and leaves the other program's
                // text on disk.
                Assert.False(h.Form.SaveDocument(h.Form.ActiveDocument, false));
                Assert.Contains("изменён другой программой", h.Messages.Last());
                Assert.Equal("чужой", File.ReadAllText(path));
                h.Answer = dialog => DialogResult.Yes;
                Assert.True(h.Form.SaveDocument(h.Form.ActiveDocument, false));
                Assert.Equal("первый мой", File.ReadAllText(path));
            }
        }

        [Fact]
        public void ReloadFromDiskAndInAnotherEncoding() {
            using (Harness h = new Harness()) {
                string path = h.File("a.txt", Encoding.UTF8.GetBytes("было"));
                h.Start(path);
                File.WriteAllBytes(path, Encoding.GetEncoding("koi8-r").GetBytes("стало"));
                h.Click("Файл", "Перечитать с диска");
                // A plain reload reads these KOI8-R bytes, which have no BOM, as Windows-1251.
                Assert.Equal("Windows-1251", h.Form.ActiveDocument.EncodingName);
                // Reloading in KOI8-R decodes "стало" correctly and leaves the tab clean.
                h.Click("Файл", "Перечитать в кодировке", "KOI8-R");
                Assert.Equal("стало", h.Editor.Text);
                Assert.Equal("KOI8-R", h.Form.ActiveDocument.EncodingName);
                Assert.False(h.Form.ActiveDocument.Dirty);
            }
        }

        [Fact]
        public void StatusBarPicksEncodingAndNewlineAndShowsPosition() {
            using (Harness h = new Harness()) {
                string path = h.File("a.txt", Encoding.UTF8.GetBytes("ab\ncd"));
                h.Start(path);
                StatusStrip status = Harness.Find<StatusStrip>(h.Form, s => true);
                h.Editor.Select(4, 0);
                h.Pump();
                Assert.Contains(status.Items.Cast<ToolStripItem>(), i => i.Text == "Стр 2, стлб 2");
                // The words are "ab" and "cd", and the 5 characters include the line break.
                Assert.Contains(status.Items.Cast<ToolStripItem>(), i => i.Text == "2 слов · 5 знаков");
                // The drop-down buttons are taken by position: encoding, line break style, then
                // zoom.
                ToolStripDropDownButton[] menus = status.Items.OfType<ToolStripDropDownButton>().ToArray();
                menus[0].DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "UTF-16 LE").PerformClick();
                menus[1].DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "CRLF").PerformClick();
                Assert.True(h.Form.ActiveDocument.Dirty);
                Assert.True(h.Form.SaveDocument(h.Form.ActiveDocument, false));
                // The saved file starts with the UTF-16 LE byte order mark, followed by the text
                // with CRLF breaks.
                Assert.Equal(new byte[] { 0xFF, 0xFE }.Concat(Encoding.Unicode.GetBytes("ab\r\ncd")), File.ReadAllBytes(path));
                menus[2].DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "150%").PerformClick();
                Assert.Equal(1.5f, h.Editor.ZoomFactor);
            }
        }

        [Fact]
        public void ClosingADirtyTabOrTheWindowAsksAndCancelKeepsIt() {
            using (Harness h = new Harness()) {
                h.Start();
                h.Editor.AppendText("несохранённое");
                h.Answer = dialog => DialogResult.Cancel;
                h.Click("Файл", "Закрыть вкладку");
                Assert.Contains("Сохранить изменения в «Без имени 1»", h.Messages.Last());
                Assert.Equal("несохранённое", h.Editor.Text);
                // Exit asks the same question, and Cancel keeps the window open.
                h.Click("Файл", "Выход");
                Assert.True(h.Form.Visible);
                h.Answer = dialog => DialogResult.No;
                // Answering No discards the text. Closing the only tab leaves a blank one named
                // "Без имени 2", because the numbering goes on.
                h.Click("Файл", "Закрыть вкладку");
                Assert.Equal("Без имени 2", h.Form.ActiveDocument.Name);
                Assert.Equal("", h.Editor.Text);
            }
        }

        [Fact]
        public void UnsavedTabsComeBackAfterACrashAndCleanTabsWhenAsked() {
            using (Harness h = new Harness()) {
                string path = h.File("a.txt", Encoding.UTF8.GetBytes("сохранённый"));
                h.Start(path);
                h.Click("Вид", "Открывать последние вкладки при запуске");
                h.Click("Файл", "Создать");
                h.Editor.AppendText("черновик");
                // True means the session and the unsaved draft were written.
                Assert.True(h.Form.PersistSession(false));
                h.Crash();
                h.Start();
                Assert.Contains("Восстановлено несохранённых документов: 1", h.Messages.Single());
                // The saved file returns by its path and the draft as an unnamed tab, in their
                // original order.
                Assert.Equal(new[] { path, null }, h.Form.Documents.Select(d => d.Path));
                Document draft = h.Form.Documents[1];
                Assert.True(draft.Dirty);
                Assert.Equal("черновик", draft.Editor.Text);
            }
        }

        [Fact]
        public void AnUnreadableSessionWarnsAndLeavesDataUntouched() {
            using (Harness h = new Harness()) {
                string session = Path.Combine(h.Data, "session.xml");
                // A truncated session.xml that cannot be parsed.
                File.WriteAllText(session, "<SessionState><Documents>");
                h.Start();
                Assert.Contains("Не удалось прочитать часть данных восстановления", h.Messages.Single());
                h.Editor.AppendText("новый черновик");
                // While the session data is unreadable, persisting is refused: the file stays
                // exactly as it was and no recovery folder appears.
                Assert.False(h.Form.PersistSession(false));
                Assert.Equal("<SessionState><Documents>", File.ReadAllText(session));
                Assert.False(Directory.Exists(Path.Combine(h.Data, "recovery")));
            }
        }
    }
}
