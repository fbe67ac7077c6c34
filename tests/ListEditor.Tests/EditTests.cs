/*
 * UI tests that drive the editor window through its menus, find bar and tab strip, then check the
 * resulting text, selection and settings. Each test creates a Harness and starts the main form,
 * and the using block disposes the harness when the test ends. Tests act through Click with menu
 * captions or through controls found with Harness.Find, then assert on the active editor. Key and
 * Mouse reach non-public handlers by reflection, so shortcuts and tab-strip clicks can be
 * simulated without real input, and SearchTests reuses Key.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace ListEditor.Tests {
    public class EditTests {
        [Fact]
        public void UndoRedoAndClipboardThroughTheEditMenu() {
            using (Harness h = new Harness()) {
                h.Start();
                // Setting SelectedText on the empty editor inserts "первое" at the caret, which
                // gives Undo a single step to take back.
                h.Editor.SelectedText = "первое";
                h.Click("Правка", "Отменить");
                Assert.Equal("", h.Editor.Text);
                h.Click("Правка", "Повторить");
                Assert.Equal("первое", h.Editor.Text);
                h.Click("Правка", "Выделить всё");
                // Cut after Select All empties the editor and leaves "первое" on the clipboard, so
                // each of the two pastes adds one copy.
                h.Click("Правка", "Вырезать");
                Assert.Equal("", h.Editor.Text);
                h.Click("Правка", "Вставить");
                h.Click("Правка", "Вставить");
                Assert.Equal("первоепервое", h.Editor.Text);
                // Characters 0 to 5 are the first copy, so deleting them leaves the second.
                h.Editor.Select(0, 6);
                h.Click("Правка", "Удалить выделенное");
                Assert.Equal("первое", h.Editor.Text);
            }
        }

        [Fact]
        public void PasteTakesOnlyTheClipboardText() {
            using (Harness h = new Harness()) {
                h.Start();
                // The clipboard offers bold, large RTF and a plain Unicode version. Paste must
                // insert only the plain text, and the pasted run must keep the editor's own font.
                DataObject rich = new DataObject();
                rich.SetData(DataFormats.Rtf, @"{\rtf1\ansi {\b\fs48 Bold} text}");
                rich.SetData(DataFormats.UnicodeText, "Bold text");
                Clipboard.SetDataObject(rich, true);
                h.Click("Правка", "Вставить");
                Assert.Equal("Bold text", h.Editor.Text);
                Assert.Equal(h.Editor.Font, h.Editor.SelectionFont);
            }
        }

        [Fact]
        public void DateTimeAndDuplicateLine() {
            using (Harness h = new Harness()) {
                h.Start();
                h.Click("Правка", "Дата и время");
                // The stamp must be the whole text, as two-digit day and month, a four-digit year,
                // then hours and minutes.
                Assert.Matches(new Regex(@"\A\d\d\.\d\d\.\d{4} \d\d:\d\d\z"), h.Editor.Text);
                h.Editor.Text = "a\nb";
                // Offset 3 is the end of line "b" with nothing selected, so the whole current line
                // is copied below it.
                h.Editor.Select(3, 0);
                h.Click("Правка", "Дублировать строку / выделение");
                Assert.Equal("a\nb\nb", h.Editor.Text);
                // With "a" selected, only the selection is copied, straight after itself on the
                // same line.
                h.Editor.Select(0, 1);
                h.Click("Правка", "Дублировать строку / выделение");
                Assert.Equal("aa\nb\nb", h.Editor.Text);
            }
        }

        [Fact]
        public void TransformsAskForASelectionOrTakeTheWholeText() {
            using (Harness h = new Harness()) {
                h.Start();
                h.Editor.Text = "Мир  \n\tтекст\t \n";
                h.Click("Правка", "Преобразовать текст", "В ВЕРХНИЙ РЕГИСТР");
                // Changing case needs a selection, so a message appears. Single also proves that
                // the whole-text transforms below raise no message.
                Assert.Contains("Сначала выделите текст", h.Messages.Single());
                h.Click("Правка", "Преобразовать текст", "Убрать пробелы в конце строк");
                // Trailing spaces and tabs are removed from each line, while the leading tab and
                // the final line break stay.
                Assert.Equal("Мир\n\tтекст\n", h.Editor.Text);
                h.Click("Правка", "Преобразовать текст", "Табуляции → 4 пробела");
                Assert.Equal("Мир\n    текст\n", h.Editor.Text);
                h.Editor.Select(0, 3);
                h.Click("Правка", "Преобразовать текст", "В ВЕРХНИЙ РЕГИСТР");
                Assert.Equal("МИР\n    текст\n", h.Editor.Text);
                // In "МИР\n    текст\n", offset 8 comes after the break and four spaces, so 5
                // characters cover "текст". It is already lower case, so the text is unchanged.
                h.Editor.Select(8, 5);
                h.Click("Правка", "Преобразовать текст", "в нижний регистр");
                Assert.Equal("МИР\n    текст\n", h.Editor.Text);
            }
        }
    }

    public class SearchTests {
        /// <summary>
        /// Finds a button anywhere on the form by its AccessibleName; the find bar's buttons are
        /// reached this way.
        /// </summary>
        static Button FindButton(Harness h, string name) { return Harness.Find<Button>(h.Form, b => b.AccessibleName == name); }
        static FindBar Bar(Harness h) { return Harness.Find<FindBar>(h.Form, b => true); }

        [Fact]
        public void FindsForwardBackwardAndWrapsAround() {
            using (Harness h = new Harness()) {
                h.Start();
                // The matches start at these offsets: "кот" at 0, "Кот" at 4, "котёнок" at 8 and
                // "кот" at 16.
                h.Editor.Text = "кот Кот котёнок кот";
                h.Editor.Select(0, 0);
                h.Click("Поиск", "Найти…");
                FindBar bar = Bar(h);
                Assert.True(bar.Visible);
                bar.Query.Text = "кот";
                FindButton(h, "Следующее совпадение").PerformClick();
                Assert.Equal(0, h.Editor.SelectionStart);
                FindButton(h, "Следующее совпадение").PerformClick();
                Assert.Equal(4, h.Editor.SelectionStart);
                // With case matching on, "Кот" at 4 no longer counts, so the next hit is the start
                // of "котёнок" at 8.
                bar.MatchCase.Checked = true;
                FindButton(h, "Следующее совпадение").PerformClick();
                Assert.Equal(8, h.Editor.SelectionStart);
                // Whole-word mode rejects matches inside longer words, so only the last "кот" at
                // 16 is left.
                bar.WholeWord.Checked = true;
                FindButton(h, "Следующее совпадение").PerformClick();
                Assert.Equal(16, h.Editor.SelectionStart);
                // Past the last match the search wraps to 0, and the label says so.
                FindButton(h, "Следующее совпадение").PerformClick();
                Assert.Equal(0, h.Editor.SelectionStart);
                Assert.Equal("По кругу · Найдено", bar.Result.Text);
                FindButton(h, "Предыдущее совпадение").PerformClick();
                Assert.Equal(16, h.Editor.SelectionStart);
                // Ctrl+A in the query box is not taken as a window command, so the editor keeps
                // its 3-character match selected.
                Assert.False(ViewTests.Key(bar.Query, Keys.Control | Keys.A));
                Assert.Equal(3, h.Editor.SelectionLength);
                bar.Query.Text = "собака";
                h.Click("Поиск", "Найти далее");
                Assert.Equal("Не найдено", bar.Result.Text);
            }
        }

        [Fact]
        public void RegexModeAndItsErrors() {
            using (Harness h = new Harness()) {
                h.Start();
                h.Editor.Text = "a1 b22 c333";
                h.Click("Поиск", "Найти…");
                FindBar bar = Bar(h);
                bar.Query.Text = @"\d{3}";
                FindButton(h, "Следующее совпадение").PerformClick();
                // Without regex mode the pattern is taken literally, and "a1 b22 c333" has no
                // "\d{3}".
                Assert.Equal("Не найдено", bar.Result.Text);
                bar.RegexMode.Checked = true;
                FindButton(h, "Следующее совпадение").PerformClick();
                Assert.Equal("333", h.Editor.SelectedText);
                // An unbalanced parenthesis fails to parse, and the bar reports this in its label.
                bar.Query.Text = "(";
                FindButton(h, "Следующее совпадение").PerformClick();
                Assert.Equal("Ошибка выражения", bar.Result.Text);
                // With an empty query and the bar hidden, Find Next brings the bar back.
                bar.Query.Text = "";
                bar.Visible = false;
                h.Click("Поиск", "Найти далее");
                Assert.True(bar.Visible);
            }
        }

        [Fact]
        public void ReplaceOneThenNextAndReplaceAll() {
            using (Harness h = new Harness()) {
                h.Start();
                h.Editor.Text = "дом, дом и дом";
                h.Editor.Select(0, 0);
                h.Click("Поиск", "Заменить…");
                FindBar bar = Bar(h);
                bar.Query.Text = "дом";
                bar.Replacement.Text = "$1сад";
                // With only a caret, the first press just finds and selects the first "дом"; the
                // text is unchanged.
                FindButton(h, "Заменить найденное").PerformClick();
                Assert.Equal("дом, дом и дом", h.Editor.Text);
                // The second press replaces the selected match and selects the next one. "$1сад"
                // is 5 characters and ", " adds 2, so the next match starts at 7. Plain mode
                // inserts "$1" as typed.
                FindButton(h, "Заменить найденное").PerformClick();
                Assert.Equal("$1сад, дом и дом", h.Editor.Text);
                Assert.Equal(7, h.Editor.SelectionStart);
                FindButton(h, "Заменить все совпадения в текущем документе").PerformClick();
                Assert.Equal("$1сад, $1сад и $1сад", h.Editor.Text);
                Assert.Equal("Замен: 2", bar.Result.Text);
                bar.RegexMode.Checked = true;
                // In regex mode "\$1" matches the literal dollar sign and digit, and group w
                // captures "сад" for "${w}ик".
                bar.Query.Text = @"\$1(?<w>\w+)";
                bar.Replacement.Text = "${w}ик";
                FindButton(h, "Заменить все совпадения в текущем документе").PerformClick();
                Assert.Equal("садик, садик и садик", h.Editor.Text);
            }
        }

        /// <summary>
        /// Under Mono a selection across a line break is counted in the text's own characters too.
        /// </summary>
        [Fact]
        public void SelectionsAcrossLinesDuplicateFindAndReplaceWhole() {
            using (Harness h = new Harness()) {
                h.Start();
                h.Editor.Text = "abc\ndef";
                // Offsets 2 to 4 select "c\nd", and the copy goes right after it: "abc\nd" +
                // "c\nd" + "ef".
                h.Editor.Select(2, 3);
                h.Click("Правка", "Дублировать строку / выделение");
                Assert.Equal("abc\ndc\ndef", h.Editor.Text);
                h.Editor.Text = "a\na\na\nend";
                h.Click("Поиск", "Заменить…");
                FindBar bar = Bar(h);
                bar.RegexMode.Checked = true;
                bar.Query.Text = @"a\n";
                // "a\n" matches at 0, 2 and 4, each 2 characters long, and the fourth press wraps
                // back to 0.
                foreach (int start in new[] { 0, 2, 4, 0 }) {
                    FindButton(h, "Следующее совпадение").PerformClick();
                    Assert.Equal(start, h.Editor.SelectionStart);
                    Assert.Equal(2, h.Editor.SelectionLength);
                }
                bar.Replacement.Text = "-";
                // Only the selected match at 0 is replaced; the other lines are left alone.
                FindButton(h, "Заменить найденное").PerformClick();
                Assert.Equal("-a\na\nend", h.Editor.Text);
            }
        }

        [Fact]
        public void GoToLine() {
            using (Harness h = new Harness()) {
                h.Start();
                h.Editor.Text = "один\nдва\nтри";
                h.Answer = dialog => { Harness.Find<NumericUpDown>(dialog, n => true).Value = 3; return DialogResult.OK; };
                h.Click("Поиск", "Перейти к строке…");
                Assert.Equal(9, h.Editor.SelectionStart);
                // The recorded prompt states the allowed range, from 1 to the number of lines.
                Assert.Contains("Номер строки (1–3)", h.Messages.Single());
            }
        }
    }

    public class ViewTests {
        [Fact]
        public void WrapLineNumbersZoomAndFontApplyToEveryTabAndPersist() {
            using (Harness h = new Harness()) {
                h.Start();
                // A second tab makes the view settings reach beyond the active one.
                h.Click("Файл", "Создать");
                Assert.True(h.Editor.WordWrap);
                h.Click("Вид", "Переносить длинные строки");
                h.Click("Вид", "Номера строк");
                h.Click("Вид", "Увеличить масштаб");
                string family = FontFamily().Name;
                h.Answer = dialog => { Harness.Find<ListBox>(dialog, l => true).SelectedItem = family; Harness.Find<NumericUpDown>(dialog, n => true).Value = 20; return DialogResult.OK; };
                h.Click("Вид", "Шрифт…");
                foreach (Document doc in h.Form.Documents) {
                    Assert.False(doc.Editor.WordWrap);
                    // One zoom-in step takes the factor from 1 to 1.1.
                    Assert.Equal(1.1f, doc.Editor.ZoomFactor);
                    Assert.Equal(family, doc.Editor.Font.Name);
                    Assert.Equal(20f, doc.Editor.Font.Size);
                }
                // With line numbers on, the active page's surface shows two visible controls.
                Assert.Equal(2, h.Form.ActiveDocument.Surface.Controls.Cast<Control>().Count(c => c.Visible));
                // After Restart the settings come back from storage, and the line-number item is
                // still checked.
                h.Restart();
                Assert.False(h.Editor.WordWrap);
                Assert.Equal(1.1f, h.Editor.ZoomFactor);
                Assert.Equal(20f, h.Editor.Font.Size);
                Assert.True(h.Menu("Вид", "Номера строк").Checked);
                h.Click("Вид", "Масштаб 100%");
                Assert.Equal(1f, h.Editor.ZoomFactor);
            }
        }

        /// <summary>
        /// Calls the non-public ProcessCmdKey with a blank message on the control's handle,
        /// creating the handle if needed. It returns true when the keys were handled as a command.
        /// </summary>
        internal static bool Key(Control target, Keys keys) { return (bool)target.GetType().GetMethod("ProcessCmdKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(target, new object[] { Message.Create(target.Handle, 0, IntPtr.Zero, IntPtr.Zero), keys }); }
        static System.Drawing.FontFamily FontFamily() { return System.Drawing.FontFamily.Families.First(f => f.Name != "Consolas"); }

        /// <summary>
        /// Invokes OnMouseDown on the tab control directly: a single click at (x, y) with no wheel
        /// movement.
        /// </summary>
        static void Mouse(DocumentTabs tabs, MouseButtons button, int x, int y) { typeof(Control).GetMethod("OnMouseDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(tabs, new object[] { new MouseEventArgs(button, 1, x, y, 0) }); }

        /// <summary>
        /// Each way of closing the selected tab shows the next one's page; the selected tab is the
        /// first here, so the tab control has to bring up the page that takes its place.
        /// </summary>
        [Fact]
        public void CtrlTabSwitchesTabsAndTheCrossOrMiddleClickCloses() {
            using (Harness h = new Harness()) {
                h.Start();
                for (int i = 0; i < 3; i++) h.Click("Файл", "Создать");
                // Three new tabs after the first make four, with the last one active; Ctrl+Tab
                // wraps from it to the first.
                Assert.True(Key(h.Form, Keys.Control | Keys.Tab));
                // Pumps messages for 100 ms so queued UI work finishes, then checks the active
                // tab's name and that its page is shown.
                Action<string> shown = name => { h.Pump(100); Assert.Equal(name, h.Form.ActiveDocument.Name); Assert.True(h.Form.ActiveDocument.Page.Visible); };
                shown("Без имени 1");
                h.Click("Файл", "Закрыть вкладку");
                shown("Без имени 2");
                DocumentTabs tabs = Harness.Find<DocumentTabs>(h.Form, t => true);
                System.Drawing.Rectangle first = tabs.GetTabRect(0);
                // A middle click 20 px into the first tab closes it.
                Mouse(tabs, MouseButtons.Middle, first.X + 20, first.Y + 10);
                shown("Без имени 3");
                // A left click 18 px from the tab's right edge, at mid-height, hits its close
                // cross.
                Mouse(tabs, MouseButtons.Left, first.Right - 18, first.Y + first.Height / 2);
                shown("Без имени 4");
                Assert.Single(h.Form.Documents);
            }
        }

        /// <summary>
        /// With more tabs than the strip holds, its scroll buttons bring the first tab back, and a
        /// click on them closes no tab.
        /// </summary>
        [Fact]
        public void TheTabStripScrollsToEveryTab() {
            using (Harness h = new Harness()) {
                h.Start();
                // Twelve tabs in all; an empty rectangle for tab 0 means it is scrolled out of the
                // strip.
                for (int i = 0; i < 11; i++) h.Click("Файл", "Создать");
                DocumentTabs tabs = Harness.Find<DocumentTabs>(h.Form, t => true);
                Assert.True(tabs.GetTabRect(0).IsEmpty);
                // Clicks 26 px from the right edge until tab 0 is back, giving up after 12 clicks.
                for (int i = 0; i < 12 && tabs.GetTabRect(0).IsEmpty; i++) Mouse(tabs, MouseButtons.Left, tabs.Width - 26, 8);
                Assert.False(tabs.GetTabRect(0).IsEmpty);
                // A click 9 px from the right edge scrolls the other way and hides tab 0 again;
                // all twelve documents remain.
                Mouse(tabs, MouseButtons.Left, tabs.Width - 9, 8);
                Assert.True(tabs.GetTabRect(0).IsEmpty);
                Assert.Equal(12, h.Form.Documents.Count());
            }
        }
    }
}
