/*
 * Tests of the Help menu texts and of the Windows integration dialog, whose buttons add and remove
 * registry entries under the current user's Classes key. Answer returns Yes so each confirmation
 * is accepted, and Messages keeps the shown texts in order.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ListEditor.Tests {
    public class HelpTests {
        [Fact]
        public void HotkeysAndAbout() {
            using (Harness h = new Harness()) {
                h.Start();
                h.Click("Справка", "Горячие клавиши");
                Assert.Contains("Ctrl+N — новый документ", h.Messages.Last());
                h.Click("Справка", "О программе");
                // The version shown is the assembly version cut to three parts.
                Assert.Contains("Версия " + typeof(MainForm).Assembly.GetName().Version.ToString(3), h.Messages.Last());
            }
        }

        [Fact]
        public void WindowsIntegrationAddsTheNewMenuEntryAndRemovesIt() {
            using (Harness h = new Harness()) {
                h.Start();
                h.Answer = dialog => DialogResult.Yes;
                using (IntegrationDialog dialog = new IntegrationDialog()) {
                    dialog.Show(h.Form);
                    Harness.Find<Button>(dialog, b => b.Text == "Добавить TXT в меню «Создать»").PerformClick();
                    // Adding the entry creates a ShellNew key for .txt whose NullFile value is
                    // empty.
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Classes\\.txt\\ShellNew")) Assert.Equal("", key.GetValue("NullFile"));
                    Harness.Find<Button>(dialog, b => b.Text == "Убрать интеграцию с Windows").PerformClick();
                }
                // In order: the message after adding, the removal question, then the confirmation
                // of removal.
                Assert.Contains("Готово. В Проводнике", h.Messages[0]);
                Assert.Contains("Убрать регистрацию Листа", h.Messages[1]);
                Assert.Contains("Регистрация Листа удалена", h.Messages[2]);
                // After removal the NullFile value or its whole key is gone, and the program's own
                // class key is deleted.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Classes\\.txt\\ShellNew")) Assert.Null(key == null ? null : key.GetValue("NullFile"));
                Assert.Null(Registry.CurrentUser.OpenSubKey("Software\\Classes\\PellatecStudio.List.Text"));
            }
        }
    }
}
