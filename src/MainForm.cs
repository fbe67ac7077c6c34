/*
 * Runs the main window of a tabbed plain-text editor and drives every open document, the session
 * files and the update flow. Each open file is a Document held in the documents list and shown as
 * a tab page whose Tag points back to it. Edits, saves, reloads and closes go through MarkChanged,
 * SaveDocument, LoadInto and CloseDocument, so the dirty flag, the saved baseline, the tab caption
 * and the window title are updated in one place. Preferences are read in the constructor;
 * documents are restored from session.xml and the recovery folder once the window is shown. A
 * two-second timer writes the session back whenever sessionPending is set. Menu items and toolbar
 * buttons run their actions through Safely, which turns any exception into a message box.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace ListEditor
{
    /// <summary>
    /// Owns the document list, the menu, toolbar, status strip and find bar, and the timers that
    /// persist state in the background.
    /// </summary>
    public sealed class MainForm : DarkForm
    {
        /// <summary>
        /// FilterIndex 4 in the open and save dialogs refers to the fourth entry of this filter,
        /// the all-files pattern, because WinForms filter indices start at 1.
        /// </summary>
        const string FileFilter = "Текстовые файлы (*.txt)|*.txt|Markdown (*.md)|*.md|Журналы (*.log)|*.log|Все файлы (*.*)|*.*";

        /// <summary>
        /// Kept in step with the tab pages: NewDocument adds to both and CloseDocument removes from
        /// both, while ActiveDocument reads the selected tab's Tag instead of this list.
        /// </summary>
        readonly List<Document> documents = new List<Document>();
        /// <summary>
        /// The fixed 250-pixel tab width leaves room for the close cross that DrawTab paints near
        /// the right edge and that the MouseDown handler hit-tests.
        /// </summary>
        readonly DocumentTabs tabs = new DocumentTabs { Dock = DockStyle.Fill, ItemSize = new Size(250, 44) };
        readonly MenuStrip menu = new MenuStrip { Dock = DockStyle.Top, AutoSize = false, Height = 40, Padding = new Padding(12, 4, 0, 0) };
        readonly ToolStrip toolbar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden, AutoSize = false, Height = 56, Padding = new Padding(14, 7, 14, 6), ImageScalingSize = new Size(24, 24) };
        readonly StatusStrip status = new StatusStrip { Dock = DockStyle.Bottom, AutoSize = false, Height = 38, SizingGrip = true, Padding = new Padding(14, 0, 14, 0) };
        readonly ToolStripStatusLabel pathStatus = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft, IsLink = false };
        readonly ToolStripStatusLabel positionStatus = new ToolStripStatusLabel();
        readonly ToolStripStatusLabel countStatus = new ToolStripStatusLabel();
        readonly ToolStripDropDownButton encodingStatus = new ToolStripDropDownButton();
        readonly ToolStripDropDownButton newlineStatus = new ToolStripDropDownButton();
        readonly ToolStripDropDownButton zoomStatus = new ToolStripDropDownButton();
        readonly FindBar findBar = new FindBar();
        /// <summary>
        /// Fires every two seconds; its handler writes the session only when something has marked
        /// it pending, so an idle editor causes no disk writes.
        /// </summary>
        readonly Timer snapshotTimer = new Timer { Interval = 2000 };
        /// <summary>
        /// Used as a one-shot debounce: ScheduleStats restarts it and the Tick handler stops it
        /// before recounting.
        /// </summary>
        readonly Timer statsTimer = new Timer { Interval = 250 };
        readonly string dataRoot;
        readonly string[] initialPaths;
        Preferences preferences;
        Palette palette;
        ToolStripMenuItem recentMenu, wrapMenu, linesMenu, restoreMenu;
        ToolStripButton wrapButton, undoButton, redoButton;
        /// <summary>
        /// ready becomes true at the end of InitializeDocuments and gates preference and session
        /// writes; storageAvailable false turns those writes off for the rest of the run; closing
        /// lets OnClosing pass straight through once shutdown has begun.
        /// </summary>
        bool ready, storageAvailable = true, sessionPending, closing;
        string storageError;
        /// <summary>
        /// Only ever incremented, so closing "Untitled 2" and creating a new document gives
        /// "Untitled 3", never a reused number.
        /// </summary>
        int untitledCounter;
        string statsText = "";
        readonly UpdateService updates;
        /// <summary>
        /// 3,600,000 ms is one hour between automatic update checks.
        /// </summary>
        readonly Timer updateTimer = new Timer { Interval = 3600000 };
        readonly ToolStripMenuItem updateNotice = new ToolStripMenuItem { Alignment = ToolStripItemAlignment.Right, Visible = false };
        ListRelease availableRelease;
        bool checkingUpdates, preparingUpdate;
        /// <summary>
        /// Non-null exactly while a download-and-install flow is running; it doubles as a busy flag
        /// for the update methods and as the cancel handle for the notice item.
        /// </summary>
        CancellationTokenSource updateDownload;
        /// <summary>
        /// Margins are in hundredths of an inch, so 65 gives 0.65 inch on every side.
        /// </summary>
        PageSettings pageSettings = new PageSettings { Margins = new Margins(65, 65, 65, 65) };
        /// <summary>
        /// Remembers where the last zero-length match was found, and in which document, so that
        /// "find next" can step one character past it instead of matching the same spot again.
        /// </summary>
        int lastZeroIndex = -1;
        string lastZeroDocument;

        /// <summary>
        /// Prepares settings, window geometry and all chrome, but leaves documents to the Shown
        /// handler so that restore warnings appear over a visible window.
        /// </summary>
        public MainForm(string storage, string[] paths)
        {
            dataRoot = storage;
            initialPaths = paths;
            // The update service receives its own state file under the data folder and a clock
            // delegate instead of reading the time directly.
            updates = new UpdateService(new System.Net.Http.HttpClient(), Path.Combine(dataRoot, "update-state.json"), () => DateTime.Now);
            // If the folder cannot be created or settings.xml cannot be read, defaults are used
            // and the message is kept in storageError, to be reported after documents are loaded.
            try
            {
                Directory.CreateDirectory(dataRoot);
                preferences = LocalStore.Read<Preferences>(Path.Combine(dataRoot, "settings.xml"));
            }
            catch (Exception ex)
            {
                preferences = new Preferences();
                storageError = ex.Message;
            }
            preferences.Dark = true;
            // A one-time typography migration: settings with version 0 and a font of 12 or less
            // are bumped to 15, then marked version 1 so later starts skip this step.
            if (preferences.TypographyVersion < 1)
            {
                if (preferences.FontSize <= 12f) preferences.FontSize = 15f;
                preferences.TypographyVersion = 1;
            }
            // Clamps values that may come from a hand-edited settings file: a font size of 100
            // becomes 48, and a zoom of 0.2 becomes 0.5.
            preferences.FontSize = Math.Max(8f, Math.Min(48f, preferences.FontSize));
            preferences.Zoom = Math.Max(.5f, Math.Min(3f, preferences.Zoom));
            // The deserialized list can be null, and AddRecent and BuildRecentMenu both assume a
            // list.
            if (preferences.Recent == null) preferences.Recent = new List<string>();

            Font = new Font("Segoe UI", 12.5f);
            findBar.Font = Font;
            Text = "Лист — текстовый редактор";
            StartPosition = FormStartPosition.CenterScreen;
            // The saved size is capped by the primary screen's working area and floored at the
            // minimum size; for example, a saved width of 3000 on a 1920-pixel screen gives 1920,
            // and a saved width of 600 gives 940.
            Size = new Size(Math.Max(940, Math.Min(preferences.Width, Screen.PrimaryScreen.WorkingArea.Width)), Math.Max(540, Math.Min(preferences.Height, Screen.PrimaryScreen.WorkingArea.Height)));
            MinimumSize = new Size(940, 540);
            MinimizeBox = true; MaximizeBox = true;
            if (preferences.Maximized) WindowState = FormWindowState.Maximized;
            AutoScaleMode = AutoScaleMode.Dpi;
            AllowDrop = true;
            // The icon is cloned so the form keeps a copy after both the resource stream and the
            // source icon are disposed at the end of the using blocks.
            using (Stream iconStream = typeof(MainForm).Assembly.GetManifestResourceStream("ListEditor.AppIcon.ico"))
            using (Icon source = new Icon(iconStream, 64, 64)) Icon = (Icon)source.Clone();

            BuildMenus();
            BuildToolbar();
            BuildStatus();
            // WinForms docks the last-added control first, so this order gives the status strip
            // the bottom edge and puts the menu above the toolbar, while the Fill tab control
            // takes whatever space is left.
            Controls.Add(tabs);
            Controls.Add(findBar);
            Controls.Add(toolbar);
            Controls.Add(menu);
            Controls.Add(status);
            MainMenuStrip = menu;

            tabs.DrawItem += DrawTab;
            // A middle click anywhere on a tab, or a left click within 28 pixels of its right edge
            // where DrawTab paints the cross, closes that tab through the normal save prompt.
            tabs.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                for (int index = 0; index < tabs.TabCount; index++)
                {
                    Rectangle rectangle = tabs.GetTabRect(index);
                    if (rectangle.Contains(e.Location) && (e.Button == MouseButtons.Middle || (e.Button == MouseButtons.Left && e.X >= rectangle.Right - 28)))
                    {
                        CloseDocument((Document)tabs.TabPages[index].Tag);
                        return;
                    }
                }
            };
            // Switching tabs updates title, status and stats for the new document and marks the
            // session pending, because the active index is part of the saved session.
            tabs.SelectedIndexChanged += delegate { RefreshTitle(); ScheduleStats(); sessionPending = true; if (ActiveDocument != null) ActiveDocument.Editor.Focus(); };
            findBar.FindRequested += Find;
            findBar.ReplaceRequested += Replace;
            findBar.CloseRequested += HideFind;
            // Skips writes before initialization has finished, when nothing has changed, and after
            // closing has begun, when OnClosing writes the final session itself.
            snapshotTimer.Tick += delegate { if (ready && sessionPending && !closing) PersistSession(false); };
            // Stopping first turns the repeating timer into a single delayed call.
            statsTimer.Tick += delegate { statsTimer.Stop(); RefreshStats(); };
            DragEnter += FileDragEnter;
            DragDrop += FileDragDrop;
            // Documents are loaded before the first update check, so any update dialog appears
            // over the restored tabs.
            Shown += delegate { InitializeDocuments(); StartUpdates(); };
            FormClosing += OnClosing;
            ApplyTheme();
        }

        /// <summary>
        /// Rebuilds tabs from session.xml, then opens command-line paths, and only afterwards sets
        /// ready so that the opening steps do not trigger session or preference writes. Any read
        /// failure turns off storage for this run.
        /// </summary>
        void InitializeDocuments()
        {
            int restored = 0;
            var warnings = new List<string>();
            try
            {
                SessionState session = LocalStore.Read<SessionState>(Path.Combine(dataRoot, "session.xml"));
                // Reads at most 100 entries from the session file.
                foreach (SessionEntry entry in session.Documents.Take(100))
                {
                    try
                    {
                        // Unsaved drafts are restored from their recovery snapshot whether or not
                        // RestoreSession is on; clean entries depend on that preference below.
                        if (entry.Dirty && !string.IsNullOrEmpty(entry.Snapshot))
                        {
                            // Accepts only a bare file name, so a session entry holding directory
                            // parts cannot make the editor read outside the recovery folder.
                            if (Path.GetFileName(entry.Snapshot) != entry.Snapshot) throw new IOException("Неверное имя черновика.");
                            string file = Path.Combine(dataRoot, "recovery", entry.Snapshot);
                            // Snapshots are read as UTF-8 because PersistSession writes them with
                            // UTF8Encoding; the document's own encoding comes from the entry and
                            // applies only on save.
                            TextFile loaded = TextFiles.Read(file, "UTF-8");
                            Document doc = NewDocument();
                            // Loading suppresses the TextChanged handler while the text is filled
                            // in; MarkChanged is then called once, explicitly, at the end.
                            doc.Loading = true;
                            doc.Path = entry.Path;
                            doc.Title = entry.Title ?? doc.Title;
                            doc.EncodingName = ValidEncoding(entry.EncodingName);
                            doc.NewLine = ValidNewLine(entry.NewLine);
                            doc.SavedEncoding = doc.EncodingName;
                            doc.SavedNewLine = doc.NewLine;
                            // A placeholder baseline that restored text is compared against in
                            // MarkChanged, so the restored draft comes up marked dirty and keeps
                            // its dot until it is saved.
                            doc.SavedText = "\0";
                            doc.Editor.Text = loaded.Text;
                            doc.Editor.ClearUndo();
                            doc.Fingerprint = entry.Fingerprint;
                            // The saved cursor is clamped into the text; for example, 500 in a
                            // 120-character draft becomes 120, and a negative value becomes 0.
                            doc.Editor.Select(Math.Min(Math.Max(0, entry.Cursor), doc.Editor.TextLength), 0);
                            doc.Loading = false;
                            MarkChanged(doc);
                            restored++;
                        }
                        else if (preferences.RestoreSession && !string.IsNullOrEmpty(entry.Path) && File.Exists(entry.Path))
                        {
                            Document doc = OpenPath(entry.Path, null);
                            if (doc != null) doc.Editor.Select(Math.Min(Math.Max(0, entry.Cursor), doc.Editor.TextLength), 0);
                        }
                    }
                    catch (Exception ex) { warnings.Add((entry.Path ?? entry.Title ?? "Черновик") + ": " + ex.Message); }
                }
                // Clamps the saved active index to the tabs actually restored; for example, index
                // 5 with three tabs selects the third.
                if (tabs.TabCount > 0) tabs.SelectedIndex = Math.Max(0, Math.Min(tabs.TabCount - 1, session.Active));
            }
            catch (Exception ex) { warnings.Add("Восстановление вкладок: " + ex.Message); }

            // Runs after the session restore, and OpenPath switches to an already open tab, so a
            // file given on the command line that was also in the session is not opened twice.
            foreach (string path in initialPaths) OpenPath(path, null);
            // Guarantees at least one tab, which the focus call at the end of this method relies
            // on.
            if (documents.Count == 0) NewDocument();
            ready = true;
            snapshotTimer.Start();
            ScheduleStats();
            if (storageError != null) warnings.Add("Настройки: " + storageError);
            // Any warning, including a settings read error, sets storageAvailable to false;
            // SavePreferences and PersistSession then return early, so the recovery data that
            // failed to load is not overwritten during this run.
            if (warnings.Count > 0)
            {
                storageAvailable = false;
                storageError = "Не удалось прочитать часть данных восстановления. Исходная папка Data сохранена без изменений. " + string.Join("\n", warnings);
                RefreshTitle();
                DarkMessage.Show(this, storageError + "\n\nОткрытые документы можно сохранять обычным способом. Для новых черновиков перенесите EXE в отдельную папку.", "Лист — данные восстановления", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            if (restored > 0) DarkMessage.Show(this, "Восстановлено несохранённых документов: " + restored + ".\nПроверьте вкладки с точкой и сохраните нужные файлы.", "Лист — восстановление черновиков", MessageBoxButtons.OK, MessageBoxIcon.Information);
            ActiveDocument.Editor.Focus();
        }

        /// <summary>
        /// Unknown or null encoding names from the session file fall back to UTF-8.
        /// </summary>
        static string ValidEncoding(string value) { return TextFiles.Encodings.Contains(value) ? value : "UTF-8"; }
        /// <summary>
        /// Anything other than LF or CR, including null, is treated as CRLF.
        /// </summary>
        static string ValidNewLine(string value) { return value == "LF" || value == "CR" ? value : "CRLF"; }

        void OpenDialog()
        {
            // Each selected file is opened on its own, so one failure shows its own message and
            // the rest still open.
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = FileFilter, FilterIndex = 4, Multiselect = true, Title = "Открыть текстовые файлы", CheckFileExists = true })
                if (dialog.ShowDialog(this) == DialogResult.OK) foreach (string file in dialog.FileNames) OpenPath(file, null);
        }

        /// <summary>
        /// Opens a file in a tab and returns its Document, or returns null after showing an error.
        /// Callers that use the result must check for null.
        /// </summary>
        public Document OpenPath(string path, string forcedEncoding)
        {
            try
            {
                string full = Path.GetFullPath(path);
                // Paths are compared in full form and without regard to case, so "C:\A.txt" and
                // "c:\a.TXT" map to the same tab, which is selected and returned without rereading
                // the file.
                Document existing = documents.FirstOrDefault(d => string.Equals(d.Path, full, StringComparison.OrdinalIgnoreCase));
                if (existing != null) { tabs.SelectedTab = existing.Page; return existing; }
                string extension = Path.GetExtension(full).ToLowerInvariant();
                // Common binary and office extensions are refused up front with a readable message
                // instead of being decoded as text.
                if (new[] { ".doc", ".docx", ".odt", ".pdf", ".rtf", ".exe", ".dll", ".zip", ".png", ".jpg", ".jpeg", ".xlsx" }.Contains(extension))
                    throw new IOException("Этот формат не является обычным текстом. Лист открывает TXT, MD, LOG, JSON, CSV и другие текстовые файлы.");
                TextFile loaded = TextFiles.Read(full, forcedEncoding);
                // A single empty, untitled, unchanged tab is reused, such as the one created at
                // startup; otherwise the file gets a new tab.
                Document doc = documents.Count == 1 && ActiveDocument.Path == null && !ActiveDocument.Dirty && ActiveDocument.Editor.TextLength == 0 ? ActiveDocument : NewDocument();
                LoadInto(doc, full, loaded);
                AddRecent(full);
                return doc;
            }
            catch (Exception ex) { DarkMessage.Show(this, "Не удалось открыть файл:\n" + path + "\n\n" + ex.Message, "Лист", MessageBoxButtons.OK, MessageBoxIcon.Error); return null; }
        }

        /// <summary>
        /// Replaces a document's text with freshly read file content and resets the saved baseline
        /// to match, so the document ends up clean.
        /// </summary>
        void LoadInto(Document doc, string full, TextFile loaded)
        {
            // The flag keeps the TextChanged handler from calling MarkChanged while the text and
            // baseline are being swapped.
            doc.Loading = true;
            doc.Path = full;
            doc.EncodingName = doc.SavedEncoding = loaded.EncodingName;
            doc.NewLine = doc.SavedNewLine = loaded.NewLine;
            doc.Editor.Text = loaded.Text;
            // The baseline is read back from the editor rather than taken from loaded.Text, so it
            // matches exactly the string MarkChanged will compare against later.
            doc.SavedText = doc.Editor.Text;
            doc.Editor.ClearUndo();
            doc.Editor.Modified = false;
            doc.Fingerprint = loaded.Fingerprint;
            doc.Dirty = false;
            // A new revision means the next dirty snapshot gets a new file name instead of reusing
            // one made from the previous content.
            doc.Revision++;
            doc.Loading = false;
            doc.Page.Text = doc.Name;
            tabs.SelectedTab = doc.Page;
            doc.Editor.Focus();
            sessionPending = true;
            RefreshTitle();
            ScheduleStats();
            tabs.Invalidate();
        }

        /// <summary>
        /// Writes a document to its path, or to a path chosen in a dialog, and returns true only
        /// when the bytes reached disk and the baseline was updated. Every refusal, cancel or error
        /// returns false and leaves the document dirty.
        /// </summary>
        public bool SaveDocument(Document doc, bool saveAs)
        {
            if (doc == null) return false;
            try
            {
                string target = doc.Path;
                // A dialog is shown for untitled documents and for "Save as"; an untitled document
                // gets its title plus ".txt" as the suggested name.
                if (target == null || saveAs)
                {
                    using (SaveFileDialog dialog = new SaveFileDialog { Filter = FileFilter, DefaultExt = "txt", AddExtension = true, OverwritePrompt = true, Title = "Сохранить документ", FileName = doc.Path == null ? doc.Title + ".txt" : Path.GetFileName(doc.Path) })
                    {
                        if (doc.Path != null) { dialog.InitialDirectory = Path.GetDirectoryName(doc.Path); dialog.FilterIndex = 4; }
                        if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                        target = Path.GetFullPath(dialog.FileName);
                    }
                }
                // Refuses a target already open in another tab, since saving there would leave two
                // tabs with diverging copies of one file.
                Document conflict = documents.FirstOrDefault(d => d != doc && string.Equals(d.Path, target, StringComparison.OrdinalIgnoreCase));
                if (conflict != null)
                {
                    DarkMessage.Show(this, "Этот файл уже открыт в другой вкладке. Выберите другое имя, чтобы не перезаписать её содержимое.", "Лист", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                // Checks for an outside change only when saving back to the document's own path;
                // "No" restarts the save as "Save as", and "Yes" falls through and overwrites.
                if (string.Equals(target, doc.Path, StringComparison.OrdinalIgnoreCase) && TextFiles.HasChanged(target, doc.Fingerprint))
                {
                    DialogResult answer = DarkMessage.Show(this, "Файл изменён другой программой или удалён:\n" + target + "\n\nПерезаписать его текстом из этой вкладки?\n«Нет» — сохранить в другой файл. «Отмена» — продолжить редактирование.", "Лист — файл изменился на диске", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button3);
                    if (answer == DialogResult.Cancel) return false;
                    if (answer == DialogResult.No) return SaveDocument(doc, true);
                }
                byte[] bytes;
                // Encoding happens before any file access, so a character the chosen encoding
                // cannot hold stops the save without touching the file on disk.
                try { bytes = TextFiles.Encode(doc.Editor.Text, doc.EncodingName, doc.NewLine); }
                catch (EncoderFallbackException)
                {
                    DarkMessage.Show(this, "В выбранной кодировке нельзя сохранить некоторые символы.\nВыберите UTF-8 в строке состояния и сохраните ещё раз.\nИсходный файл не изменён.", "Лист — кодировка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                // The document's path and saved baseline are updated only after the write
                // succeeds; a throw here skips them and lands in the outer catch.
                TextFiles.AtomicWrite(target, bytes);
                doc.Path = target;
                // The fingerprint of the bytes just written is what HasChanged compares against at
                // the next save.
                doc.Fingerprint = TextFiles.Hash(bytes);
                doc.SavedText = doc.Editor.Text;
                doc.SavedEncoding = doc.EncodingName;
                doc.SavedNewLine = doc.NewLine;
                doc.Dirty = false;
                doc.Editor.Modified = false;
                doc.Page.Text = doc.Name;
                AddRecent(target);
                sessionPending = true;
                RefreshTitle();
                tabs.Invalidate();
                // Writes the session right away, so the recovery snapshot for this now-clean
                // document is dropped by the cleanup step of PersistSession.
                if (ready) PersistSession(false);
                return true;
            }
            catch (Exception ex) { DarkMessage.Show(this, "Не удалось сохранить файл. Текст остаётся в редакторе.\n\n" + ex.Message + "\n\nПри необходимости используйте «Сохранить как» в другую папку.", "Лист — ошибка сохранения", MessageBoxButtons.OK, MessageBoxIcon.Error); return false; }
        }

        /// <summary>
        /// Returns true if the document may be closed: it is clean, the user chose "No", or the
        /// user chose "Yes" and the save succeeded. Cancel or a failed save returns false.
        /// </summary>
        bool ConfirmClose(Document doc)
        {
            if (!doc.Dirty) return true;
            // The tab is selected first so the prompt refers to a document the user can see.
            tabs.SelectedTab = doc.Page;
            DialogResult answer = DarkMessage.Show(this, "Сохранить изменения в «" + doc.Name + "»?\n\n«Нет» — закрыть без сохранения.", "Лист — несохранённый документ", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel) return false;
            return answer != DialogResult.Yes || SaveDocument(doc, false);
        }

        /// <summary>
        /// Removes the tab and the document after the save prompt, then disposes the page along
        /// with its editor controls.
        /// </summary>
        public bool CloseDocument(Document doc)
        {
            if (doc == null || !ConfirmClose(doc)) return false;
            tabs.TabPages.Remove(doc.Page);
            documents.Remove(doc);
            doc.Page.Dispose();
            // Closing the last tab immediately opens a new empty one, so ActiveDocument keeps a
            // value.
            if (documents.Count == 0) NewDocument();
            sessionPending = true;
            PersistSession(false);
            return true;
        }

        void Reload() { ReloadInEncoding(null); }
        /// <summary>
        /// Rereads the active file from disk, with a forced encoding or, when encoding is null,
        /// with none. Untitled documents are ignored.
        /// </summary>
        void ReloadInEncoding(string encoding)
        {
            Document doc = ActiveDocument;
            if (doc == null || doc.Path == null) return;
            // Unsaved edits are discarded only after an explicit OK; the default button is Cancel.
            if (doc.Dirty && DarkMessage.Show(this, "Перечитать файл с диска? Несохранённые изменения в этой вкладке будут потеряны.", "Лист", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            try { LoadInto(doc, doc.Path, TextFiles.Read(doc.Path, encoding)); } catch (Exception ex) { DarkMessage.Show(this, ex.Message, "Лист — перечитать файл", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Keeps a most-recent-first list of up to 12 paths without duplicates; for example,
        /// reopening the fifth entry moves it to the top, and adding a new 13th path drops the
        /// oldest.
        /// </summary>
        void AddRecent(string path)
        {
            preferences.Recent.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            preferences.Recent.Insert(0, path);
            if (preferences.Recent.Count > 12) preferences.Recent.RemoveRange(12, preferences.Recent.Count - 12);
            // While ready is false (during startup), the list changes only in memory; it is
            // written with the next later preference save.
            if (ready) SavePreferences();
        }

        /// <summary>
        /// Rebuilt every time the submenu opens, so it always reflects the current list; new items
        /// then need their colors applied.
        /// </summary>
        void BuildRecentMenu()
        {
            recentMenu.DropDownItems.Clear();
            // Iterates a copy because the click handlers call OpenPath, which changes the list
            // through AddRecent.
            foreach (string item in preferences.Recent.ToArray())
            {
                ToolStripMenuItem entry = new ToolStripMenuItem(Path.GetFileName(item)) { ToolTipText = item };
                entry.Click += delegate { OpenPath(item, null); };
                recentMenu.DropDownItems.Add(entry);
            }
            if (preferences.Recent.Count == 0) recentMenu.DropDownItems.Add(new ToolStripMenuItem("Пока нет файлов") { Enabled = false });
            else
            {
                recentMenu.DropDownItems.Add(new ToolStripSeparator());
                recentMenu.DropDownItems.Add("Очистить список", null, delegate { preferences.Recent.Clear(); SavePreferences(); });
            }
            ApplyMenuColors(recentMenu.DropDownItems);
        }

        /// <summary>
        /// Writes settings.xml together with the current window geometry; it does nothing once
        /// storage has been turned off.
        /// </summary>
        void SavePreferences()
        {
            if (!storageAvailable) return;
            try
            {
                // When the window is maximized or minimized, RestoreBounds holds the normal size,
                // so that size is saved instead of the full-screen one.
                Size size = WindowState == FormWindowState.Normal ? Size : RestoreBounds.Size;
                preferences.Width = size.Width; preferences.Height = size.Height;
                preferences.Maximized = WindowState == FormWindowState.Maximized;
                LocalStore.Write(Path.Combine(dataRoot, "settings.xml"), preferences);
            }
            catch (Exception ex) { ReportStorageError(ex); }
        }

        /// <summary>
        /// Shows a message box only for the first failure after a success; PersistSession clears
        /// storageError when it succeeds, so a later failure is reported again.
        /// </summary>
        void ReportStorageError(Exception ex)
        {
            bool first = storageError == null;
            storageError = "Не удалось записать настройки или черновики: " + ex.Message;
            RefreshTitle();
            if (first) DarkMessage.Show(this, storageError + "\n\nПеренесите программу в папку с правом записи. Сохраняйте документы через Ctrl+S.", "Лист — папка Data недоступна", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Writes session.xml and any needed recovery snapshots, then deletes snapshots that are no
        /// longer referenced. cleanClose true writes a session for the next start without drafts;
        /// false (the timer, saves and tab closes) also keeps unsaved text. Returns false when
        /// storage is off, before ready, or on error.
        /// </summary>
        public bool PersistSession(bool cleanClose)
        {
            if (!storageAvailable || !ready) return false;
            try
            {
                string recoveryRoot = Path.Combine(dataRoot, "recovery");
                Directory.CreateDirectory(recoveryRoot);
                SessionState session = new SessionState { Active = tabs.SelectedIndex };
                foreach (Document doc in documents)
                {
                    // On a normal close, only documents with a file path are listed, and only when
                    // RestoreSession is on; unsaved drafts are not kept, because the user already
                    // chose what to do with them.
                    if (cleanClose && (doc.Path == null || !preferences.RestoreSession)) continue;
                    // During a periodic write, clean documents are listed only when RestoreSession
                    // is on, while dirty ones are always listed so their drafts survive a crash.
                    if (!cleanClose && !doc.Dirty && !preferences.RestoreSession) continue;
                    bool writeSnapshot = !cleanClose && doc.Dirty;
                    // A snapshot is written only when the revision moved since the last one; for
                    // example, revision 7 produces "<id>-7.txt", and the next edit produces
                    // "<id>-8.txt", leaving the old name for cleanup.
                    if (writeSnapshot && (doc.SnapshotRevision != doc.Revision || doc.Snapshot == null))
                    {
                        string name = doc.Id + "-" + doc.Revision + ".txt";
                        // Snapshots are UTF-8 without a byte order mark and throw on invalid text,
                        // matching the UTF-8 read in InitializeDocuments.
                        TextFiles.AtomicWrite(Path.Combine(recoveryRoot, name), new UTF8Encoding(false, true).GetBytes(doc.Editor.Text));
                        doc.Snapshot = name;
                        doc.SnapshotRevision = doc.Revision;
                    }
                    session.Documents.Add(new SessionEntry {
                        Id = doc.Id, Path = doc.Path, Title = doc.Title, EncodingName = doc.EncodingName,
                        NewLine = doc.NewLine, Dirty = writeSnapshot, Cursor = doc.Editor.SelectionStart,
                        Fingerprint = doc.Fingerprint, Snapshot = writeSnapshot ? doc.Snapshot : null });
                }
                // The session is written before any deletion, so the file on disk never points at
                // a snapshot that has already been removed.
                LocalStore.Write(Path.Combine(dataRoot, "session.xml"), session);
                // Only snapshots referenced by dirty entries are kept; after a clean close this
                // set is empty and every matching snapshot is removed.
                HashSet<string> keep = new HashSet<string>(session.Documents.Where(d => d.Dirty).Select(d => d.Snapshot), StringComparer.OrdinalIgnoreCase);
                foreach (string file in Directory.GetFiles(recoveryRoot, "*.txt"))
                {
                    string name = Path.GetFileName(file);
                    // Deletes only files named as 32 lowercase hex digits, a dash, digits and
                    // ".txt"; other files in the recovery folder are left alone.
                    if (!keep.Contains(name) && Regex.IsMatch(name, @"\A[a-f0-9]{32}-[0-9]+\.txt\z"))
                    try { File.Delete(file); } catch { }
                }
                sessionPending = false;
                storageError = null;
                RefreshTitle();
                return true;
            }
            catch (Exception ex) { ReportStorageError(ex); return false; }
        }

        /// <summary>
        /// Runs the close sequence: prompts for each dirty document unless the system is shutting
        /// down, then writes the final session and preferences.
        /// </summary>
        void OnClosing(object sender, FormClosingEventArgs e)
        {
            if (closing) return;
            // Closing is refused while an update is being prepared; ShowRelease sets closing
            // before it calls Close itself.
            if (preparingUpdate) { e.Cancel = true; return; }
            // At shutdown or when killed from Task Manager, there are no prompts; dirty documents
            // go into recovery snapshots through a periodic-style write instead.
            if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing)
            {
                PersistSession(false); SavePreferences(); closing = true; return;
            }
            // Any Cancel stops the whole close; documents saved earlier in this loop stay saved.
            foreach (Document doc in documents.ToArray())
            {
                if (!ConfirmClose(doc)) { e.Cancel = true; return; }
            }
            closing = true;
            // A clean-close write keeps no drafts, so unsaved changes the user declined to save
            // are gone at the next start.
            PersistSession(true);
            SavePreferences();
            snapshotTimer.Stop();
            statsTimer.Stop();
        }

        /// <summary>
        /// Null when no tab is selected or the tab carries no Document.
        /// </summary>
        public Document ActiveDocument { get { return tabs.SelectedTab == null ? null : tabs.SelectedTab.Tag as Document; } }
        public IList<Document> Documents { get { return documents.AsReadOnly(); } }

        /// <summary>
        /// Builds the five top-level menus; each command is created through Add, so its action runs
        /// inside Safely.
        /// </summary>
        void BuildMenus()
        {
            ToolStripMenuItem file = TopMenu("Файл");
            Add(file, "Создать", Keys.Control | Keys.N, () => NewDocument());
            Add(file, "Открыть…", Keys.Control | Keys.O, OpenDialog);
            recentMenu = new ToolStripMenuItem("Недавние файлы");
            file.DropDownItems.Add(recentMenu);
            recentMenu.DropDownOpening += delegate { BuildRecentMenu(); };
            file.DropDownItems.Add(new ToolStripSeparator());
            Add(file, "Сохранить", Keys.Control | Keys.S, () => SaveDocument(ActiveDocument, false));
            Add(file, "Сохранить как…", Keys.Control | Keys.Shift | Keys.S, () => SaveDocument(ActiveDocument, true));
            // Stops at the first save that is cancelled or fails, leaving later dirty documents
            // untouched.
            Add(file, "Сохранить все", Keys.Control | Keys.Alt | Keys.S, () =>
            {
                foreach (Document doc in documents.ToArray())
                    if (doc.Dirty && !SaveDocument(doc, false)) return;
            });
            file.DropDownItems.Add(new ToolStripSeparator());
            Add(file, "Перечитать с диска", Keys.None, Reload);
            ToolStripMenuItem reloadAs = new ToolStripMenuItem("Перечитать в кодировке");
            // Each item captures its own encoding name, because a foreach variable is a new
            // variable on every iteration.
            foreach (string encoding in TextFiles.Encodings)
            {
                Add(reloadAs, encoding, Keys.None, () => ReloadInEncoding(encoding));
            }
            file.DropDownItems.Add(reloadAs);
            file.DropDownItems.Add(new ToolStripSeparator());
            Add(file, "Параметры страницы…", Keys.None, PageSetup);
            Add(file, "Предварительный просмотр…", Keys.Control | Keys.Shift | Keys.P, PreviewPrint);
            Add(file, "Печать…", Keys.Control | Keys.P, Print);
            file.DropDownItems.Add(new ToolStripSeparator());
            Add(file, "Закрыть вкладку", Keys.Control | Keys.W, () => CloseDocument(ActiveDocument));
            // Alt+F4 here goes through Close and therefore through OnClosing with its save
            // prompts.
            Add(file, "Выход", Keys.Alt | Keys.F4, Close);

            ToolStripMenuItem edit = TopMenu("Правка");
            Add(edit, "Отменить", Keys.Control | Keys.Z, () => WithEditor(e => { if (e.CanUndo) e.Undo(); }));
            Add(edit, "Повторить", Keys.Control | Keys.Y, () => WithEditor(e => { if (e.CanRedo) e.Redo(); }));
            edit.DropDownItems.Add(new ToolStripSeparator());
            Add(edit, "Вырезать", Keys.Control | Keys.X, () => WithEditor(e => e.Cut()));
            Add(edit, "Копировать", Keys.Control | Keys.C, () => WithEditor(e => e.Copy()));
            Add(edit, "Вставить", Keys.Control | Keys.V, () => WithEditor(e => e.PastePlain()));
            Add(edit, "Удалить выделенное", Keys.None, () => WithEditor(e => e.SelectedText = ""));
            Add(edit, "Выделить всё", Keys.Control | Keys.A, () => WithEditor(e => e.SelectAll()));
            edit.DropDownItems.Add(new ToolStripSeparator());
            // Inserts the current local time as day.month.year hours:minutes, replacing any
            // selection.
            Add(edit, "Дата и время", Keys.F5, () => WithEditor(e => e.SelectedText = DateTime.Now.ToString("dd.MM.yyyy HH:mm")));
            Add(edit, "Дублировать строку / выделение", Keys.Control | Keys.D, DuplicateLine);
            ToolStripMenuItem transform = new ToolStripMenuItem("Преобразовать текст");
            edit.DropDownItems.Add(transform);
            // Case changes need a selection; the two whitespace transforms below pass false and
            // act on the whole text when nothing is selected.
            Add(transform, "В ВЕРХНИЙ РЕГИСТР", Keys.None, () => TransformText(s => s.ToUpper(CultureInfo.CurrentCulture), true));
            Add(transform, "в нижний регистр", Keys.None, () => TransformText(s => s.ToLower(CultureInfo.CurrentCulture), true));
            // With Multiline, $ matches at every line end, so runs of spaces and tabs are stripped
            // from each line rather than only from the end of the text.
            Add(transform, "Убрать пробелы в конце строк", Keys.None, () => TransformText(s => Regex.Replace(s, @"[\t ]+$", "", RegexOptions.Multiline), false));
            Add(transform, "Табуляции → 4 пробела", Keys.None, () => TransformText(s => s.Replace("\t", "    "), false));

            ToolStripMenuItem search = TopMenu("Поиск");
            Add(search, "Найти…", Keys.Control | Keys.F, () => ShowFind(false));
            Add(search, "Заменить…", Keys.Control | Keys.H, () => ShowFind(true));
            Add(search, "Найти далее", Keys.F3, () => Find(false));
            Add(search, "Найти предыдущее", Keys.Shift | Keys.F3, () => Find(true));
            Add(search, "Перейти к строке…", Keys.Control | Keys.G, GoToLine);

            ToolStripMenuItem view = TopMenu("Вид");
            // The menu item is kept so ApplyTheme can sync its check mark with the toolbar button.
            wrapMenu = Add(view, "Переносить длинные строки", Keys.Alt | Keys.Z, ToggleWrap);
            linesMenu = Add(view, "Номера строк", Keys.None, () =>
            {
                preferences.LineNumbers = !preferences.LineNumbers;
                ApplyTheme();
                SavePreferences();
            });
            view.DropDownItems.Add(new ToolStripSeparator());
            Add(view, "Шрифт…", Keys.None, ChooseFont);
            Add(view, "Увеличить масштаб", Keys.Control | Keys.Oemplus, () => Zoom(.1f));
            Add(view, "Уменьшить масштаб", Keys.Control | Keys.OemMinus, () => Zoom(-.1f));
            Add(view, "Масштаб 100%", Keys.Control | Keys.D0, () => SetZoom(1f));
            view.DropDownItems.Add(new ToolStripSeparator());
            // The handler reads restoreMenu, which has been assigned by the time any click can
            // run.
            restoreMenu = Add(view, "Открывать последние вкладки при запуске", Keys.None, () =>
            {
                preferences.RestoreSession = !preferences.RestoreSession;
                restoreMenu.Checked = preferences.RestoreSession;
                SavePreferences();
            });

            ToolStripMenuItem help = TopMenu("Справка");
            Add(help, "Проверить обновления…", Keys.None, () => CheckUpdates(true));
            Add(help, "Интеграция с Windows…", Keys.None, () =>
            {
                using (IntegrationDialog dialog = new IntegrationDialog()) dialog.ShowDialog(this);
            });
            Add(help, "Горячие клавиши", Keys.F1, ShowHelp);
            Add(help, "О программе", Keys.None, () =>
            {
                using (AboutDialog dialog = new AboutDialog()) dialog.ShowDialog(this);
            });
        }

        ToolStripMenuItem TopMenu(string name)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(name);
            menu.Items.Add(item);
            return item;
        }

        /// <summary>
        /// Returns the item so callers can keep a reference for check marks; the shortcut belongs
        /// to the menu, so it works even when the menu is closed.
        /// </summary>
        ToolStripMenuItem Add(ToolStripMenuItem parent, string name, Keys shortcut, Action action)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(name) { ShortcutKeys = shortcut };
            item.Click += delegate { Safely(action); };
            parent.DropDownItems.Add(item);
            return item;
        }

        /// <summary>
        /// The icon key goes into Tag, and ApplyTheme turns every string Tag on the toolbar into an
        /// image drawn in the accent color.
        /// </summary>
        ToolStripButton Tool(string name, string icon, string hint, Action action)
        {
            ToolStripButton button = new ToolStripButton(name) { Tag = icon, ToolTipText = hint, Padding = new Padding(7, 3, 7, 3), AutoToolTip = false };
            button.Click += delegate { Safely(action); };
            toolbar.Items.Add(button);
            return button;
        }

        void BuildToolbar()
        {
            Tool("Создать", "new", "Создать документ (Ctrl+N)", () => NewDocument());
            Tool("Открыть", "open", "Открыть файлы (Ctrl+O)", OpenDialog);
            Tool("Сохранить", "save", "Сохранить (Ctrl+S)", () => SaveDocument(ActiveDocument, false));
            toolbar.Items.Add(new ToolStripSeparator());
            // Undo and Redo have no text and get their names only through AccessibleName;
            // RefreshPosition switches them on and off from the editor's CanUndo and CanRedo.
            undoButton = Tool("", "undo", "Отменить (Ctrl+Z)", () => WithEditor(e => { if (e.CanUndo) e.Undo(); }));
            undoButton.AccessibleName = "Отменить";
            redoButton = Tool("", "redo", "Повторить (Ctrl+Y)", () => WithEditor(e => { if (e.CanRedo) e.Redo(); }));
            redoButton.AccessibleName = "Повторить";
            toolbar.Items.Add(new ToolStripSeparator());
            Tool("Найти", "find", "Поиск и замена (Ctrl+F / Ctrl+H)", () => ShowFind(false));
            Tool("", "print", "Предварительный просмотр печати", PreviewPrint).AccessibleName = "Предварительный просмотр";
            ToolStripButton fontButton = Tool("Шрифт", "theme", "Выбрать шрифт редактора", ChooseFont);
            // Right-aligned items are laid out from the right edge, so the font button ends up to
            // the right of the wrap button added after it.
            fontButton.Alignment = ToolStripItemAlignment.Right;
            wrapButton = Tool("Перенос строк", "wrap", "Перенос длинных строк (Alt+Z)", ToggleWrap);
            wrapButton.Alignment = ToolStripItemAlignment.Right;
        }

        /// <summary>
        /// Fills the status strip; the encoding and line-ending drop-downs change only how the
        /// active document will be saved, not its current text.
        /// </summary>
        void BuildStatus()
        {
            status.Items.AddRange(new ToolStripItem[] { pathStatus, positionStatus, countStatus, encodingStatus, newlineStatus, zoomStatus });
            foreach (ToolStripItem item in status.Items) item.Margin = new Padding(4, 0, 9, 0);
            encodingStatus.ToolTipText = "Кодировка при сохранении. Перечитать файл: Файл → Перечитать в кодировке";
            foreach (string encoding in TextFiles.Encodings)
            {
                encodingStatus.DropDownItems.Add(encoding, null, delegate
                {
                    // Choosing a different encoding makes the document dirty through MarkChanged,
                    // since it no longer matches SavedEncoding; choosing the saved one again
                    // clears the dirty flag if the text is unchanged.
                    if (ActiveDocument != null) { ActiveDocument.EncodingName = encoding; MarkChanged(ActiveDocument); }
                });
            }
            foreach (string newLine in new[] { "CRLF", "LF", "CR" })
            {
                newlineStatus.DropDownItems.Add(newLine, null, delegate
                {
                    if (ActiveDocument != null) { ActiveDocument.NewLine = newLine; MarkChanged(ActiveDocument); }
                });
            }
            newlineStatus.ToolTipText = "Окончания строк при сохранении";
            foreach (int percent in new[] { 50, 75, 100, 125, 150, 175, 200, 250, 300 })
            {
                // Each preset is converted to a factor, so 125% becomes 1.25 for SetZoom.
                zoomStatus.DropDownItems.Add(percent + "%", null, delegate { SetZoom(percent / 100f); });
            }
        }

        /// <summary>
        /// Creates a tab with an editor, registers it, selects it and wires the editor's events.
        /// Loading stays true until setup is done, so styling the surface does not mark the new
        /// document dirty.
        /// </summary>
        public Document NewDocument()
        {
            Document doc = new Document { Title = "Без имени " + (++untitledCounter), Loading = true };
            doc.Surface = new EditorSurface();
            doc.Page = new DocumentPage(doc.Title) { Tag = doc, Padding = new Padding(0) };
            doc.Page.Controls.Add(doc.Surface);
            documents.Add(doc);
            tabs.TabPages.Add(doc.Page);
            tabs.SelectedTab = doc.Page;
            doc.Surface.Apply(preferences, palette);
            PlainTextBox editor = doc.Editor;
            // Every user edit goes through MarkChanged unless a loader has set Loading.
            editor.TextChanged += delegate { if (!doc.Loading) MarkChanged(doc); };
            editor.SelectionChanged += delegate { RefreshPosition(); sessionPending = true; };
            // Ctrl+wheel zooming is done by the editor itself; BeginInvoke defers reading
            // ZoomFactor until the wheel message has been handled, so the status shows the new
            // value.
            editor.MouseWheel += delegate(object sender, MouseEventArgs e)
            {
                if ((ModifierKeys & Keys.Control) != 0)
                    BeginInvoke(new Action(() =>
                    {
                        // The zoom is clamped into 0.5–3 for the preference, but it is not saved
                        // here; the next SavePreferences call writes it.
                        preferences.Zoom = Math.Max(.5f, Math.Min(3f, editor.ZoomFactor));
                        zoomStatus.Text = Math.Round(preferences.Zoom * 100f) + "%";
                    }));
            };
            editor.AllowDrop = true;
            editor.DragEnter += FileDragEnter;
            editor.DragDrop += FileDragDrop;
            editor.ContextMenuStrip = BuildEditorMenu();
            doc.Loading = false;
            // Clears the undo history so the setup steps cannot be undone.
            editor.ClearUndo();
            RefreshTitle();
            ScheduleStats();
            sessionPending = true;
            editor.Focus();
            return doc;
        }

        /// <summary>
        /// Each editor gets its own menu built with the current palette; ApplyTheme disposes it and
        /// builds a new one when the look changes.
        /// </summary>
        ContextMenuStrip BuildEditorMenu()
        {
            ContextMenuStrip contextMenu = new ContextMenuStrip { Renderer = new AppRenderer(palette), BackColor = palette.Surface, ForeColor = palette.Fore, Font = Font };
            contextMenu.Items.Add("Отменить", null, delegate { WithEditor(e => { if (e.CanUndo) e.Undo(); }); });
            contextMenu.Items.Add("Повторить", null, delegate { WithEditor(e => { if (e.CanRedo) e.Redo(); }); });
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add("Вырезать", null, delegate { WithEditor(e => e.Cut()); });
            contextMenu.Items.Add("Копировать", null, delegate { WithEditor(e => e.Copy()); });
            contextMenu.Items.Add("Вставить", null, delegate { WithEditor(e => e.PastePlain()); });
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add("Выделить всё", null, delegate { WithEditor(e => e.SelectAll()); });
            return contextMenu;
        }

        /// <summary>
        /// Reapplies colors, icons and editor settings to every part of the window. It reads
        /// wrapMenu, wrapButton, linesMenu and restoreMenu, so it can run only after BuildMenus and
        /// BuildToolbar.
        /// </summary>
        void ApplyTheme()
        {
            // The palette is always created in its dark variant.
            palette = Palette.Create(true);
            BackColor = palette.Surface;
            ForeColor = palette.Fore;
            foreach (ToolStrip strip in new ToolStrip[] { menu, toolbar, status })
            {
                strip.Font = Font;
                strip.BackColor = palette.Surface;
                strip.ForeColor = palette.Fore;
                strip.Renderer = new AppRenderer(palette);
                ApplyMenuColors(strip.Items);
            }
            foreach (ToolStripItem item in toolbar.Items)
            {
                if (item.Tag is string)
                {
                    // The previous image is disposed only after the new one is assigned, so the
                    // button never refers to a disposed image.
                    Image previous = item.Image;
                    item.Image = Art.Symbol((string)item.Tag, palette.Accent);
                    if (previous != null) previous.Dispose();
                }
            }
            foreach (Document doc in documents)
            {
                // Loading keeps changes made while applying preferences to the editor from
                // counting as user edits.
                doc.Loading = true;
                doc.Page.BackColor = palette.Canvas;
                doc.Surface.Apply(preferences, palette);
                if (doc.Editor.ContextMenuStrip != null) doc.Editor.ContextMenuStrip.Dispose();
                doc.Editor.ContextMenuStrip = BuildEditorMenu();
                doc.Loading = false;
            }
            findBar.Apply(palette);
            wrapMenu.Checked = wrapButton.Checked = preferences.WordWrap;
            linesMenu.Checked = preferences.LineNumbers;
            restoreMenu.Checked = preferences.RestoreSession;
            tabs.Invalidate();
            RefreshTitle();
            RefreshPosition();
        }

        /// <summary>
        /// Walks the whole item tree, recursing into every drop-down, because child menus do not
        /// take the colors of their parent.
        /// </summary>
        void ApplyMenuColors(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                item.Font = Font;
                item.ForeColor = palette.Fore;
                item.BackColor = palette.Surface;
                ToolStripDropDownItem dropDown = item as ToolStripDropDownItem;
                if (dropDown != null)
                {
                    dropDown.DropDown.Font = Font;
                    dropDown.DropDown.BackColor = palette.Surface;
                    dropDown.DropDown.ForeColor = palette.Fore;
                    dropDown.DropDown.Renderer = new AppRenderer(palette);
                    ApplyMenuColors(dropDown.DropDownItems);
                }
            }
        }

        /// <summary>
        /// Owner-draws one tab: background, an accent bar when selected, the name with a dot when
        /// dirty, and a close cross.
        /// </summary>
        void DrawTab(object sender, DrawItemEventArgs e)
        {
            // Drawing can be requested for indices that no longer exist while tabs are being
            // removed.
            if (e.Index < 0 || e.Index >= tabs.TabCount) return;
            Document doc = (Document)tabs.TabPages[e.Index].Tag;
            bool selected = tabs.SelectedIndex == e.Index;
            Rectangle bounds = tabs.GetTabRect(e.Index);
            using (SolidBrush brush = new SolidBrush(selected ? palette.Canvas : palette.Surface)) e.Graphics.FillRectangle(brush, bounds);
            if (selected)
                using (Pen accent = new Pen(palette.Accent, 3f)) e.Graphics.DrawLine(accent, bounds.Left + 1, bounds.Top + 1, bounds.Right - 1, bounds.Top + 1);
            // The text rectangle stops 43 pixels before the right edge, so long names end in an
            // ellipsis before reaching the cross.
            TextRenderer.DrawText(e.Graphics, (doc.Dirty ? "●  " : "") + doc.Name, Font, new Rectangle(bounds.X + 13, bounds.Y + 3, bounds.Width - 43, bounds.Height - 4), selected ? palette.Fore : palette.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            using (Pen cross = new Pen(palette.Muted, 1.4f))
            {
                // The cross is 6 pixels wide, centered 18 pixels from the right edge and inside
                // the 28-pixel strip that the MouseDown handler treats as the close button.
                int x = bounds.Right - 18;
                int y = bounds.Top + bounds.Height / 2;
                e.Graphics.DrawLine(cross, x - 3, y - 3, x + 3, y + 3);
                e.Graphics.DrawLine(cross, x + 3, y - 3, x - 3, y + 3);
            }
        }

        /// <summary>
        /// Recomputes the dirty flag from scratch against the saved text, encoding and line ending,
        /// so typing a character and deleting it again makes the document clean. Revision goes up
        /// on every call, which forces a fresh snapshot at the next periodic write.
        /// </summary>
        void MarkChanged(Document doc)
        {
            doc.Revision++;
            doc.Dirty = doc.Editor.Text != doc.SavedText || doc.EncodingName != doc.SavedEncoding || doc.NewLine != doc.SavedNewLine;
            doc.Page.Text = (doc.Dirty ? "● " : "") + doc.Name;
            sessionPending = true;
            RefreshTitle();
            ScheduleStats();
            tabs.Invalidate();
        }

        void RefreshTitle()
        {
            Document doc = ActiveDocument;
            // The window title gets a dot prefix for unsaved documents, matching the dot on the
            // tab.
            Text = doc == null ? "Лист — текстовый редактор" : (doc.Dirty ? "● " : "") + doc.Name + " — Лист";
            if (doc == null) return;
            // A storage error replaces the path in the status bar, and the full message is shown
            // in its tooltip.
            pathStatus.Text = storageError == null ? (doc.Path ?? "Новый документ • Ctrl+S для сохранения") : "Черновики: ошибка записи";
            pathStatus.ToolTipText = storageError ?? doc.Path ?? "Настройки и восстановление — в папке Data рядом с программой";
            doc.Page.ToolTipText = doc.Path ?? "Документ ещё не сохранён";
            encodingStatus.Text = doc.EncodingName;
            newlineStatus.Text = doc.NewLine;
        }

        /// <summary>
        /// Restarting the timer makes repeated calls collapse into one; when typing every 100 ms,
        /// the count runs once, 250 ms after the last keystroke.
        /// </summary>
        void ScheduleStats()
        {
            statsTimer.Stop();
            statsTimer.Start();
        }

        /// <summary>
        /// Counts words as maximal runs of letters, digits or underscores, so "foo-bar baz_1" gives
        /// 3; the character count is the number of UTF-16 units, including line breaks.
        /// </summary>
        void RefreshStats()
        {
            Document doc = ActiveDocument;
            if (doc == null) return;
            string text = doc.Editor.Text;
            int words = 0;
            bool inWord = false;
            for (int i = 0; i < text.Length; i++)
            {
                bool wordChar = char.IsLetterOrDigit(text[i]) || text[i] == '_';
                if (wordChar && !inWord) words++;
                inWord = wordChar;
            }
            statsText = words.ToString("N0") + " слов · " + text.Length.ToString("N0") + " знаков";
            countStatus.Text = statsText;
            RefreshPosition();
        }

        void RefreshPosition()
        {
            Document doc = ActiveDocument;
            if (doc == null) return;
            PlainTextBox editor = doc.Editor;
            string text = editor.Text;
            // Clamps the caret so the loop cannot index past the end of the text.
            int caret = Math.Min(editor.SelectionStart, text.Length);
            int line = 1, lineStart = 0;
            for (int i = 0; i < caret; i++)
                if (text[i] == '\n') { line++; lineStart = i + 1; }
            positionStatus.Text = "Стр " + line + ", стлб " + (caret - lineStart + 1) + (editor.SelectionLength > 0 ? " · выделено " + editor.SelectionLength : "");
            undoButton.Enabled = editor.CanUndo;
            redoButton.Enabled = editor.CanRedo;
            zoomStatus.Text = Math.Round(editor.ZoomFactor * 100f) + "%";
        }

        /// <summary>
        /// ApplyTheme pushes the changed preference to every editor surface and updates both check
        /// marks.
        /// </summary>
        void ToggleWrap()
        {
            preferences.WordWrap = !preferences.WordWrap;
            ApplyTheme();
            SavePreferences();
        }

        void Zoom(float amount) { SetZoom(preferences.Zoom + amount); }

        /// <summary>
        /// Clamps to 0.5–3 and rounds to two decimals, so repeated steps do not drift: 1.2 plus 0.1
        /// in float arithmetic becomes exactly 1.3, and stepping up from 3 stays at 3.
        /// </summary>
        void SetZoom(float value)
        {
            preferences.Zoom = (float)Math.Round(Math.Max(.5, Math.Min(3f, value)), 2);
            foreach (Document doc in documents)
            {
                doc.Editor.ZoomFactor = preferences.Zoom;
                doc.Surface.Invalidate(true);
            }
            RefreshPosition();
            SavePreferences();
        }

        /// <summary>
        /// A cancelled dialog changes nothing; on OK, the new font reaches every editor through
        /// ApplyTheme.
        /// </summary>
        void ChooseFont()
        {
            using (DarkFontDialog dialog = new DarkFontDialog(preferences.FontName, preferences.FontSize))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                preferences.FontName = dialog.SelectedFontName;
                preferences.FontSize = dialog.SelectedSize;
                ApplyTheme();
                SavePreferences();
            }
        }

        /// <summary>
        /// Runs an action on the active editor, then returns focus to the editor and schedules a
        /// stats refresh; without an active document it does nothing.
        /// </summary>
        void WithEditor(Action<PlainTextBox> action)
        {
            if (ActiveDocument == null) return;
            action(ActiveDocument.Editor);
            ActiveDocument.Editor.Focus();
            ScheduleStats();
        }

        /// <summary>
        /// Replaces the selection with its transformed text and selects the result; when nothing is
        /// selected and no selection is required, the whole text is used. The new selection length
        /// follows the result, so converting one tab to four spaces grows it by 3.
        /// </summary>
        void TransformText(Func<string, string> transform, bool requireSelection)
        {
            WithEditor(e =>
            {
                if (e.SelectionLength == 0 && requireSelection)
                {
                    DarkMessage.Show(this, "Сначала выделите текст для преобразования.", "Лист");
                    return;
                }
                if (e.SelectionLength == 0) e.SelectAll();
                string result = transform(e.SelectedText);
                int start = e.SelectionStart;
                e.SelectedText = result;
                e.Select(start, result.Length);
            });
        }

        /// <summary>
        /// Duplicates the selection right after itself, or, without a selection, copies the caret's
        /// line below it.
        /// </summary>
        void DuplicateLine()
        {
            WithEditor(e =>
            {
                if (e.SelectionLength > 0)
                {
                    string selected = e.SelectedText;
                    // Moving the caret to the end of the selection and inserting there puts the
                    // copy after the original and leaves the caret after the copy.
                    e.SelectionStart += e.SelectionLength;
                    e.SelectionLength = 0;
                    e.SelectedText = selected;
                    return;
                }
                string text = e.Text;
                int caret = e.SelectionStart;
                // The check for caret 0 avoids searching backward from index -1.
                int lineStart = caret == 0 ? 0 : text.LastIndexOf('\n', caret - 1) + 1;
                int lineEnd = text.IndexOf('\n', caret);
                // On the last line, which has no trailing newline, the copy is appended with a
                // newline in front; for "a\nbc" with the caret at 3, the result is "a\nbc\nbc".
                if (lineEnd < 0)
                {
                    e.Select(text.Length, 0);
                    e.SelectedText = "\n" + text.Substring(lineStart);
                    return;
                }
                // Otherwise the copy includes its newline and is inserted right after the current
                // line's newline, so it becomes the next line.
                e.Select(lineEnd + 1, 0);
                e.SelectedText = text.Substring(lineStart, lineEnd - lineStart + 1);
            });
        }

        /// <summary>
        /// Asks for a line number between 1 and the number of lines, then moves the caret to the
        /// start of that line.
        /// </summary>
        void GoToLine()
        {
            Document doc = ActiveDocument;
            if (doc == null) return;
            string text = doc.Editor.Text;
            int lineCount = 1 + text.Count(c => c == '\n');
            using (DarkForm dialog = new DarkForm { Text = "Перейти к строке", ClientSize = new Size(420, 184), FormBorderStyle = FormBorderStyle.FixedDialog, Font = Font })
            {
                Label label = new Label { Text = "Номер строки (1–" + lineCount + ")", AutoSize = true, Location = new Point(22, 18) };
                // Limiting Maximum to lineCount ensures the offset loop below always finds enough
                // newlines.
                NumericUpDown number = new NumericUpDown { Minimum = 1, Maximum = lineCount, Value = 1, Location = new Point(24, 56), Width = 372, AccessibleName = "Номер строки" };
                Button go = DarkForm.Button("Перейти", DialogResult.OK);
                go.Location = new Point(256, 115);
                Button cancel = DarkForm.Button("Отмена", DialogResult.Cancel);
                cancel.Location = new Point(102, 115);
                dialog.Controls.AddRange(new Control[] { label, number, go, cancel });
                dialog.AcceptButton = go;
                dialog.CancelButton = cancel;
                DarkForm.Style(dialog);
                dialog.Shown += delegate { number.Focus(); number.Select(0, number.Text.Length); };
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                int offset = 0;
                for (int line = 1; line < number.Value; line++) offset = text.IndexOf('\n', offset) + 1;
                doc.Editor.Select(offset, 0);
                doc.Editor.ScrollToCaret();
                doc.Editor.Focus();
            }
        }

        void ShowHelp()
        {
            DarkMessage.Show(this, "Ctrl+N — новый документ\nCtrl+O — открыть файлы\nCtrl+S — сохранить\nCtrl+Shift+S — сохранить как\nCtrl+Alt+S — сохранить все\nCtrl+W — закрыть вкладку\nCtrl+Tab / Ctrl+Shift+Tab — сменить вкладку\n\nCtrl+Z / Ctrl+Y — отменить / повторить\nCtrl+X / C / V / A — вырезать / копировать / вставить / всё\nCtrl+D — дублировать строку или выделение\nF5 — вставить дату и время\n\nCtrl+F / Ctrl+H — поиск / замена\nEnter / Shift+Enter — следующее / предыдущее совпадение\nF3 / Shift+F3 — продолжить поиск\nCtrl+G — перейти к строке\nEsc — закрыть поиск\n\nAlt+Z — перенос строк\nCtrl+плюс / минус / 0 — масштаб\nCtrl+P — печать\nCtrl+Shift+P — просмотр печати\n\nФайлы можно перетащить в окно или на EXE.\nСредняя кнопка мыши на вкладке — закрыть.", "Горячие клавиши — Лист", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Handles keys before the focused control sees them: Escape closes the find bar, Ctrl+Tab
        /// cycles tabs, numpad plus and minus zoom, and Ctrl+Shift+Z is another redo.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape && findBar.Visible) { HideFind(); return true; }
            if (keyData == (Keys.Control | Keys.Tab) || keyData == (Keys.Control | Keys.Shift | Keys.Tab))
            {
                // Adding TabCount before the modulo keeps the index non-negative; with 3 tabs and
                // index 0, Ctrl+Shift+Tab gives (0 - 1 + 3) % 3 = 2.
                if (tabs.TabCount > 0) tabs.SelectedIndex = (tabs.SelectedIndex + (keyData.HasFlag(Keys.Shift) ? -1 : 1) + tabs.TabCount) % tabs.TabCount;
                return true;
            }
            if (keyData == (Keys.Control | Keys.Add)) { Zoom(.1f); return true; }
            if (keyData == (Keys.Control | Keys.Subtract)) { Zoom(-.1f); return true; }
            if (keyData == (Keys.Control | Keys.Shift | Keys.Z)) { WithEditor(e => { if (e.CanRedo) e.Redo(); }); return true; }
            // While the find bar has focus, clipboard and undo keys skip the base processing, so
            // the menu shortcuts that act on the editor do not run and the keys reach the find
            // bar's text box instead.
            if (findBar.ContainsFocus && (keyData == (Keys.Control | Keys.A) || keyData == (Keys.Control | Keys.C) || keyData == (Keys.Control | Keys.V) || keyData == (Keys.Control | Keys.X) || keyData == (Keys.Control | Keys.Z)))
                return false;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        void FileDragEnter(object sender, DragEventArgs e)
        {
            // Accepts only file drops, which both the form and each editor handle.
            e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        void FileDragDrop(object sender, DragEventArgs e)
        {
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            // Each dropped file goes through OpenPath, so existing tabs are reused and failures
            // are reported one by one.
            if (files != null) foreach (string file in files) OpenPath(file, null);
        }

        /// <summary>
        /// Wraps every menu and toolbar action, so an unexpected exception shows its message
        /// instead of reaching the application's unhandled exception path.
        /// </summary>
        void Safely(Action action)
        {
            try { action(); }
            catch (Exception ex) { DarkMessage.Show(this, ex.Message, "Лист — не удалось выполнить действие", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Called once from the Shown handler: it adds the right-aligned notice, starts hourly
        /// checks and runs one check immediately.
        /// </summary>
        void StartUpdates()
        {
            menu.Items.Add(updateNotice);
            updateNotice.Click += delegate
            {
                // While a download runs, clicking the notice cancels it; otherwise, the click
                // offers the release found earlier.
                if (updateDownload != null) { updateDownload.Cancel(); return; }
                ShowRelease();
            };
            updateTimer.Tick += delegate { CheckUpdates(false); };
            // On close, the timer and service are disposed and any running download is asked to
            // stop.
            FormClosed += delegate
            {
                updateTimer.Dispose();
                updates.Dispose();
                if (updateDownload != null) updateDownload.Cancel();
            };
            updateTimer.Start();
            CheckUpdates(false);
        }

        /// <summary>
        /// Checks for a newer release; automatic checks fail silently, while a manual check always
        /// reports the outcome. The flags prevent a check from overlapping another check, a
        /// download or an install.
        /// </summary>
        async void CheckUpdates(bool manual)
        {
            if (checkingUpdates || updateDownload != null || preparingUpdate) return;
            checkingUpdates = true;
            try
            {
                ListUpdateResult result = await updates.CheckAsync(manual);
                // The form may have been closed while the await was pending, so nothing is touched
                // after that.
                if (IsDisposed || Disposing) return;
                if (result.Release != null && result.Release.IsNewer)
                {
                    availableRelease = result.Release;
                    updateNotice.Text = "Доступна версия " + UpdateService.NormalizeVersion(availableRelease.version).ToString(3);
                    updateNotice.ForeColor = Palette.Create(true).Accent;
                    // The bold font is created only once, so repeated checks do not create new
                    // fonts.
                    if (!updateNotice.Font.Bold) updateNotice.Font = new Font(Font, FontStyle.Bold);
                    updateNotice.Visible = true;
                    if (manual) ShowRelease();
                }
                else if (manual)
                    DarkMessage.Show(this, result.Failed ? "Не удалось проверить обновления. Проверьте подключение к интернету и попробуйте позже.\n\nРедактор продолжает работать как обычно." : "У вас последняя версия Листа — " + UpdateService.DisplayVersion + ".", "Обновления — Лист");
            }
            finally { checkingUpdates = false; }
        }

        /// <summary>
        /// Offers the available release, downloads it with progress and cancellation, then saves
        /// everything and hands over to the installer before closing. Declining or cancelling any
        /// step, including a document's save prompt, leaves the program running, with the notice
        /// text restored in the finally block.
        /// </summary>
        async void ShowRelease()
        {
            if (availableRelease == null || updateDownload != null || preparingUpdate) return;
            ListRelease release = availableRelease;
            string notes = string.Join("\n", release.Notes("ru"));
            if (DarkMessage.Show(this, "Вышла новая версия Листа — " + release.version + ".\n\n" + notes + "\n\nСкачать и установить обновление?\nПеред перезапуском Лист предложит сохранить документы. Настройки сохранятся.", "Обновление Листа", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
            string stage = null;
            string previousNotice = updateNotice.Text;
            updateDownload = new CancellationTokenSource();
            updateNotice.Text = "Скачивание… 0% · отмена";
            try
            {
                // stage receives the downloaded package's folder; it is cleaned up in the finally
                // block unless the flow reaches the hand-over below.
                stage = await UpdateInstaller.DownloadAsync(release, new Progress<int>(ReportDownloadProgress), updateDownload.Token);
                if (IsDisposed || Disposing) return;
                // A cancel that arrives just as the download finishes still stops the flow here.
                updateDownload.Token.ThrowIfCancellationRequested();
                updateNotice.Text = "Обновление готово";
                if (DarkMessage.Show(this, "Обновление скачано, подпись проверена.\n\nСохранить изменённые документы и перезапустить Лист сейчас?\nЕсли отменить сохранение любого файла, установка не начнётся.", "Установить обновление", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
                // Each dirty document goes through the normal save; a cancelled or failed save
                // ends the flow before anything is installed.
                foreach (Document doc in documents.ToArray())
                    if (doc.Dirty && !SaveDocument(doc, false)) return;
                // The session has to be written successfully, so tabs can be restored after the
                // restart; otherwise, the flow stops with an error.
                if (!PersistSession(false)) throw new IOException("Не удалось сохранить состояние вкладок. Установка отменена.");
                SavePreferences();
                // From here on, OnClosing refuses to close and the form ignores input until the
                // worker has been prepared.
                preparingUpdate = true;
                Enabled = false;
                await UpdateInstaller.PrepareWorker(stage, release, documents.Where(d => d.Path != null).Select(d => d.Path).ToArray());
                // The marker file is written only after PrepareWorker has completed.
                File.WriteAllText(Path.Combine(stage, "go"), "install");
                // closing is set before Close, so OnClosing returns at once without a second round
                // of save prompts.
                closing = true;
                snapshotTimer.Stop();
                statsTimer.Stop();
                // Clearing stage keeps the finally block from deleting the files just handed to
                // the worker.
                stage = null;
                Close();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (!IsDisposed) DarkMessage.Show(this, "Обновление не установлено. Текущая программа и документы сохранены.\n\n" + ex.Message, "Обновление Листа", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                preparingUpdate = false;
                if (stage != null) UpdateInstaller.CleanupStage(stage);
                updateDownload.Dispose();
                updateDownload = null;
                // After Close has run, the form is disposed, so its controls are left alone.
                if (!IsDisposed)
                {
                    Enabled = true;
                    updateNotice.Text = previousNotice;
                }
            }
        }

        /// <summary>
        /// Progress reports that arrive after the flow has ended or after disposal are ignored, so
        /// they cannot overwrite the restored notice text.
        /// </summary>
        void ReportDownloadProgress(int value)
        {
            if (!IsDisposed && updateDownload != null) updateNotice.Text = "Скачивание… " + value + "% · отмена";
        }

        /// <summary>
        /// The settings are replaced only when the dialog returns OK.
        /// </summary>
        void PageSetup()
        {
            using (DarkPageSetup dialog = new DarkPageSetup(pageSettings))
                if (dialog.ShowDialog(this) == DialogResult.OK) pageSettings = dialog.Settings;
        }

        /// <summary>
        /// Builds a print job that paginates the text by measuring how many characters fit in each
        /// page's body area. offset and page are captured by the handlers and reset in BeginPrint,
        /// so rendering the same document again starts from the first page.
        /// </summary>
        PrintDocument CreatePrintDocument(string text, string title)
        {
            PrintDocument document = new PrintDocument { DocumentName = title, DefaultPageSettings = (PageSettings)pageSettings.Clone() };
            int offset = 0, page = 0;
            // Tabs become four spaces before measuring, so the measured text matches the drawn
            // text.
            string content = TextFiles.Normalize(text).Replace("\t", "    ");
            document.BeginPrint += delegate { offset = 0; page = 0; };
            document.PrintPage += delegate(object sender, PrintPageEventArgs e)
            {
                page++;
                RectangleF bounds = e.MarginBounds;
                // The body uses the editor font at its base size; editor zoom does not affect
                // printing.
                using (Font font = new Font(preferences.FontName, preferences.FontSize))
                using (Font small = new Font("Segoe UI", 8f))
                using (StringFormat format = new StringFormat(StringFormat.GenericTypographic))
                using (StringFormat header = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                {
                    // LineLimit makes MeasureString count only characters on lines that fit
                    // completely, so no line is cut in half at the bottom of a page.
                    format.FormatFlags |= StringFormatFlags.LineLimit;
                    format.Trimming = StringTrimming.None;
                    float headerHeight = 28f;
                    e.Graphics.DrawString(title, small, Brushes.DimGray, new RectangleF(bounds.X, bounds.Y, bounds.Width, headerHeight), header);
                    // A 28-unit header band is reserved at the top and 26 units at the bottom for
                    // the footer rule and page number.
                    RectangleF body = new RectangleF(bounds.X, bounds.Y + headerHeight, bounds.Width, bounds.Height - headerHeight - 26f);
                    // Margins that leave less than one line of body would never make progress, so
                    // printing stops with an error.
                    if (body.Width < 20f || body.Height < font.Height) throw new InvalidOperationException("Слишком большие поля страницы. Измените параметры страницы.");
                    // Empty text still yields one page, with only the header and footer.
                    if (offset < content.Length)
                    {
                        int chars, lines;
                        e.Graphics.MeasureString(content.Substring(offset), font, body.Size, format, out chars, out lines);
                        // If not even one character fits, further pages would repeat forever, so
                        // this is treated as an error.
                        if (chars <= 0) throw new InvalidOperationException("Текст не помещается на странице. Уменьшите шрифт или поля.");
                        // A page that would end between the two halves of a surrogate pair ends
                        // one character earlier, and the pair starts the next page.
                        if (offset + chars < content.Length && chars > 1 && char.IsHighSurrogate(content[offset + chars - 1])) chars--;
                        e.Graphics.DrawString(content.Substring(offset, chars), font, Brushes.Black, body, format);
                        offset += chars;
                    }
                    e.Graphics.DrawLine(Pens.LightGray, bounds.Left, bounds.Bottom - 20f, bounds.Right, bounds.Bottom - 20f);
                    header.Alignment = StringAlignment.Far;
                    e.Graphics.DrawString("Лист · " + page, small, Brushes.DimGray, new RectangleF(bounds.X, bounds.Bottom - 14f, bounds.Width, 18f), header);
                    // Requests another page while unprinted text remains.
                    e.HasMorePages = offset < content.Length;
                }
            };
            return document;
        }

        void PreviewPrint()
        {
            Document doc = ActiveDocument;
            if (doc == null) return;
            // The preview's print button calls Print through Safely, which builds a fresh print
            // document rather than reusing this one.
            using (PrintDocument document = CreatePrintDocument(doc.Editor.Text, doc.Name))
            using (DarkPreview preview = new DarkPreview(document, () => Safely(Print)))
                preview.ShowDialog(this);
        }

        /// <summary>
        /// Asks for a printer and number of copies, then prints without the default progress
        /// dialog; for a printer whose name contains "PDF", a file name is asked first.
        /// </summary>
        void Print()
        {
            Document doc = ActiveDocument;
            if (doc == null) return;
            using (PrintDocument document = CreatePrintDocument(doc.Editor.Text, doc.Name))
            using (DarkPrintChoice choice = new DarkPrintChoice(document.PrinterSettings.PrinterName))
            {
                if (choice.ShowDialog(this) != DialogResult.OK) return;
                document.PrinterSettings.PrinterName = choice.PrinterName;
                document.PrinterSettings.Copies = choice.Copies;
                // Print-to-file is used only for printers with "PDF" in their name; cancelling the
                // file dialog cancels the print.
                if (choice.PrinterName.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    using (SaveFileDialog dialog = new SaveFileDialog { Filter = "Документ PDF (*.pdf)|*.pdf", DefaultExt = "pdf", AddExtension = true, FileName = Path.GetFileNameWithoutExtension(doc.Name) + ".pdf", Title = "Сохранить PDF" })
                    {
                        if (dialog.ShowDialog(this) != DialogResult.OK) return;
                        document.PrinterSettings.PrintToFile = true;
                        document.PrinterSettings.PrintFileName = dialog.FileName;
                    }
                }
                // StandardPrintController sends pages without showing the status dialog that the
                // default controller shows.
                document.PrintController = new StandardPrintController();
                document.Print();
            }
        }

        /// <summary>
        /// Shows the find bar and selects its query, first filling it from the editor selection
        /// when that selection is between 1 and 249 characters and on a single line.
        /// </summary>
        void ShowFind(bool replace)
        {
            Document doc = ActiveDocument;
            if (doc != null && doc.Editor.SelectionLength > 0 && doc.Editor.SelectionLength < 250 && !doc.Editor.SelectedText.Contains("\n"))
                findBar.Query.Text = doc.Editor.SelectedText;
            findBar.Visible = true;
            findBar.Query.Focus();
            findBar.Query.SelectAll();
        }

        void HideFind()
        {
            findBar.Visible = false;
            // Focus goes back to the editor so typing continues where it left off.
            if (ActiveDocument != null) ActiveDocument.Editor.Focus();
        }

        /// <summary>
        /// Builds the pattern from the query and options; an invalid expression throws
        /// ArgumentException, which Find and Replace turn into a status message.
        /// </summary>
        Regex CurrentPattern()
        {
            return SearchEngine.Build(findBar.Query.Text, findBar.MatchCase.Checked, findBar.WholeWord.Checked, findBar.RegexMode.Checked);
        }

        /// <summary>
        /// Selects the next or previous match relative to the current selection and wraps around
        /// the end of the text, reporting the outcome in the find bar. An empty query opens the
        /// find bar instead.
        /// </summary>
        void Find(bool previous)
        {
            Document doc = ActiveDocument;
            if (doc == null) return;
            if (string.IsNullOrEmpty(findBar.Query.Text)) { ShowFind(false); return; }
            try
            {
                Regex pattern = CurrentPattern();
                PlainTextBox editor = doc.Editor;
                string text = editor.Text;
                Match found = null;
                bool wrapped = false;
                // Going backward scans all matches and keeps the last one that starts before the
                // selection; if there is none, it wraps to the last match in the text.
                if (previous)
                {
                    Match last = null;
                    foreach (Match match in pattern.Matches(text))
                    {
                        last = match;
                        if (match.Index < editor.SelectionStart) found = match;
                    }
                    if (found == null)
                    {
                        found = last;
                        wrapped = found != null;
                    }
                }
                else
                {
                    // Searching forward starts at the end of the selection, so the currently
                    // selected match is skipped.
                    int start = editor.SelectionStart + editor.SelectionLength;
                    // After a zero-length match, the caret sits where it was found; starting one
                    // character later keeps "find next" from selecting the same empty match again.
                    if (editor.SelectionLength == 0 && lastZeroIndex == editor.SelectionStart && lastZeroDocument == doc.Id) start++;
                    // The one-step skip can reach one past the end of the text, where Regex.Match
                    // would throw, so that case goes straight to wrapping.
                    if (start <= text.Length)
                    {
                        Match next = pattern.Match(text, start);
                        if (next.Success) found = next;
                    }
                    if (found == null)
                    {
                        // With nothing after the start point, the search wraps to the first match
                        // in the text.
                        Match first = pattern.Match(text);
                        if (first.Success) { found = first; wrapped = true; }
                    }
                }
                if (found == null)
                {
                    findBar.Result.Text = "Не найдено";
                    lastZeroIndex = -1;
                    return;
                }
                editor.Select(found.Index, found.Length);
                editor.ScrollToCaret();
                lastZeroIndex = found.Length == 0 ? found.Index : -1;
                lastZeroDocument = doc.Id;
                findBar.Result.Text = (wrapped ? "По кругу · " : "") + "Найдено";
                // The editor gets focus only when the find bar is hidden (F3 searches), so typing
                // in an open find bar is not interrupted.
                if (!findBar.Visible) editor.Focus();
            }
            catch (RegexMatchTimeoutException) { findBar.Result.Text = "Слишком сложный поиск"; }
            catch (ArgumentException) { findBar.Result.Text = "Ошибка выражения"; }
        }

        /// <summary>
        /// Replaces all matches at once, or replaces the current match and moves to the next one. A
        /// single replace only happens when the selection is exactly a match; otherwise it just
        /// finds the next match.
        /// </summary>
        void Replace(bool all)
        {
            Document doc = ActiveDocument;
            if (doc == null) return;
            if (string.IsNullOrEmpty(findBar.Query.Text)) { findBar.Query.Focus(); return; }
            try
            {
                Regex pattern = CurrentPattern();
                PlainTextBox editor = doc.Editor;
                if (all)
                {
                    int count;
                    // SearchEngine.ReplaceAll returns the new text and the number of replacements;
                    // the editor is changed only when that number is positive.
                    string result = SearchEngine.ReplaceAll(editor.Text, pattern, findBar.Replacement.Text, findBar.RegexMode.Checked, out count);
                    if (count > 0)
                    {
                        int caret = editor.SelectionStart;
                        editor.SelectAll();
                        editor.SelectedText = result;
                        // The caret returns to its old offset, clamped in case the text became
                        // shorter.
                        editor.Select(Math.Min(caret, editor.TextLength), 0);
                    }
                    findBar.Result.Text = "Замен: " + count;
                    lastZeroIndex = -1;
                }
                else
                {
                    // Matching from the selection start and comparing index and length checks that
                    // the selected text is itself a match under the current options.
                    Match match = pattern.Match(editor.Text, editor.SelectionStart);
                    if (match.Success && match.Index == editor.SelectionStart && match.Length == editor.SelectionLength)
                    {
                        int index = match.Index;
                        // In regex mode, substitutions like $1 are expanded against the match;
                        // otherwise the replacement is inserted literally.
                        string replacement = findBar.RegexMode.Checked ? match.Result(findBar.Replacement.Text) : findBar.Replacement.Text;
                        editor.SelectedText = replacement;
                        // After replacing an empty match, the caret moves one character past the
                        // insertion, so the Find below does not match the same spot again.
                        if (match.Length == 0) editor.Select(Math.Min(editor.TextLength, index + replacement.Length + 1), 0);
                        lastZeroIndex = -1;
                    }
                    // Always advances to the next match, so pressing Replace repeatedly walks
                    // through the document.
                    Find(false);
                }
            }
            catch (RegexMatchTimeoutException) { findBar.Result.Text = "Слишком сложный поиск"; }
            catch (ArgumentException) { findBar.Result.Text = "Ошибка выражения"; }
        }
    }
}
