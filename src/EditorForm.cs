/*
 * Runs the Windows Forms editor for MFT bitmap fonts. It loads a font into `document`, keeps an
 * untouched clone in `original`, and sends every edit from the slot list, the letter buttons, the
 * metric boxes and the `GlyphGrid` into the selected `Glyph`. After each edit `RefreshState`
 * compares all slots with the snapshot and shows the change count and serialized size. Saving
 * writes `document.Build` to disk, and installing hands the document to `GameFontInstaller` once
 * the game path has been checked. The `suppressEvents` flag stops the form's own control updates
 * from being handled as user edits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DisciplesMftEditor
{
    internal sealed class EditorForm : Form
    {
        /// <summary>
        /// Font being edited; null until a file opens, and most handlers return early while it is
        /// null.
        /// </summary>
        private MftDocument document;
        /// <summary>
        /// Snapshot cloned at load; used by `ChangedCount`, `ResetGlyph` and `ResetAll`, and never
        /// edited directly.
        /// </summary>
        private MftDocument original;
        /// <summary>
        /// Maps slot codes to the Ukrainian letter shown for them; filled by `BuildMappings` before
        /// the UI is built.
        /// </summary>
        private readonly Dictionary<int, string> slotChars = new Dictionary<int, string>();
        /// <summary>
        /// Slots whose pixels and metrics cannot be edited: `SelectSlot` disables the metric boxes
        /// and clear button for them, and `ShrinkDrawing` and `ClearGlyph` refuse them.
        /// </summary>
        private readonly HashSet<int> protectedSlots = new HashSet<int> { 0x03, 0x09, 0x0A, 0x0D };
        /// <summary>
        /// Starts at 0xC0, the slot of the first uppercase letter, which is also the slot
        /// `OpenFont` selects.
        /// </summary>
        private int selectedSlot = 0xC0;
        /// <summary>
        /// Set while the form writes control values itself, so the ValueChanged and
        /// SelectedIndexChanged handlers ignore those writes instead of resizing the glyph or
        /// reselecting.
        /// </summary>
        private bool suppressEvents;

        private Button openButton, saveButton, installButton, gamePathButton, resetAllButton, resetGlyphButton, clearButton;
        private CheckBox fixedSizeCheck;
        private CheckBox showRulersCheck;
        private ListBox slotList;
        private Label glyphTitle, statusLabel, sizeLabel, gamePathLabel;
        private NumericUpDown widthBox, heightBox, advanceBox, zoomBox;
        private TextBox bprBox, capacityBox;
        private GlyphGrid grid;
        private readonly List<Button> quickButtons = new List<Button>();
        private string gamePath;
        private const string DonationUrl = "https://support.example/jar/donate";
        private const string DeveloperUrl = "https://profile.example/developer";

        /// <summary>
        /// `BuildMappings` must run before `BuildUi` because the letter buttons are created from
        /// `slotChars`, and `PopulateSlots` must run after it because `slotList` is created there.
        /// Editing stays disabled until a font is opened.
        /// </summary>
        public EditorForm()
        {
            Text = "Disciples II — редактор MFT-шрифтів 1.7";
            Width = 1180; Height = 820;
            MinimumSize = new Size(850, 620);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.FromArgb(22, 29, 24);
            ForeColor = Color.White;
            gamePath = AppSettings.LoadGamePath();
            BuildMappings();
            BuildUi();
            PopulateSlots();
            UpdateGamePathLabel();
            UpdateEnabledState(false);
        }

        /// <summary>
        /// Uppercase letters take consecutive slots 0xC0 to 0xE0 (33 letters). Lowercase letters
        /// take the code at the same position in `codes`, which is not a contiguous range.
        /// </summary>
        private void BuildMappings()
        {
            const string uppercase = "АБВГҐДЕЄЖЗИІЇЙКЛМНОПРСТУФХЦЧШЩЬЮЯ";
            for (int i = 0; i < uppercase.Length; i++) slotChars[0xC0 + i] = uppercase[i].ToString();

            const string lowercase = "абвгґдеєжзиіїйклмнопрстуфхцчшщьюя";
            // Must stay in step with the lowercase string, one code per letter, and with the copy
            // of this array inside the ordering in `BuildUi`.
            int[] codes = { 0xE1,0xE2,0xE3,0xE4,0xE5,0xE6,0xE7,0xE8,0xE9,0xEA,0xEB,0x69,0xEC,0xED,0xEE,0xEF,0xF0,0xF1,0xF2,0xF3,0xF4,0xF5,0xF6,0xF7,0xF8,0x78,0xF9,0xFA,0xFB,0xFC,0xFD,0xFE,0xFF };
            for (int i = 0; i < lowercase.Length; i++) slotChars[codes[i]] = lowercase[i].ToString();
        }

        /// <summary>
        /// Shared factory for the dark flat buttons; the handler is attached here, so callers pass
        /// their action directly.
        /// </summary>
        private Button MakeButton(string text, EventHandler handler)
        {
            Button b = new Button { Text = text, AutoSize = true, Padding = new Padding(5,2,5,2), BackColor=Color.FromArgb(48,66,55), ForeColor=Color.White, FlatStyle=FlatStyle.Flat };
            b.FlatAppearance.BorderColor = Color.FromArgb(106,132,112);
            b.Click += handler;
            return b;
        }

        private Label Caption(string text)
        {
            return new Label { Text=text, AutoSize=true, ForeColor=Color.FromArgb(221,195,112), Font=new Font(Font, FontStyle.Bold) };
        }

        /// <summary>
        /// Opens the URL through the shell; if that fails, the error is shown in a message box
        /// instead of being thrown from the click.
        /// </summary>
        private LinkLabel MakeLink(string text, string url)
        {
            LinkLabel link = new LinkLabel { Text=text, AutoSize=true, LinkColor=Color.FromArgb(221,195,112), ActiveLinkColor=Color.White, VisitedLinkColor=Color.FromArgb(221,195,112), Margin=new Padding(12,9,3,3) };
            link.LinkClicked += delegate {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute=true }); }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Не вдалося відкрити посилання", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            };
            return link;
        }

        private void BuildUi()
        {
            // Three rows: toolbar (auto height), editing area (fills the rest) and status strip
            // (auto height).
            TableLayoutPanel root = new TableLayoutPanel { Dock=DockStyle.Fill, RowCount=3 };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Controls.Add(root);

            FlowLayoutPanel toolbar = new FlowLayoutPanel { Dock=DockStyle.Fill, AutoSize=true, Padding=new Padding(8), WrapContents=true };
            openButton = MakeButton("Відкрити MFT", delegate { OpenFont(); });
            saveButton = MakeButton("Зберегти копію", delegate { SaveFont(); });
            installButton = MakeButton("Встановити у гру", delegate { InstallToGame(); });
            gamePathButton = MakeButton("Шлях до гри…", delegate { ConfigureGamePath(); });
            resetAllButton = MakeButton("Скинути всі зміни", delegate { ResetAll(); });
            fixedSizeCheck = new CheckBox { Text="зберігати початковий розмір файлу", Checked=true, AutoSize=true, Margin=new Padding(12,9,3,3) };
            showRulersCheck = new CheckBox { Text="показувати лінійки", Checked=true, AutoSize=true, Margin=new Padding(12,9,3,3) };
            // Only forwards the checkbox to the grid; the grid exists by the time a user can
            // click.
            showRulersCheck.CheckedChanged += delegate { grid.RulersVisible = showRulersCheck.Checked; };
            Button support = MakeButton("Підтримати", delegate {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(DonationUrl) { UseShellExecute=true }); }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Не вдалося відкрити посилання", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            });
            toolbar.Controls.AddRange(new Control[] { openButton, saveButton, installButton, gamePathButton, resetAllButton, fixedSizeCheck, showRulersCheck, MakeLink("Розробник — Олесь Вербич", DeveloperUrl), support });
            root.Controls.Add(toolbar, 0, 0);

            SplitContainer split = new SplitContainer { Dock=DockStyle.Fill, SplitterDistance=345, BackColor=Color.FromArgb(62,78,66) };
            split.Panel1.BackColor = split.Panel2.BackColor = Color.FromArgb(27,38,31);
            root.Controls.Add(split, 0, 1);

            TableLayoutPanel left = new TableLayoutPanel { Dock=DockStyle.Fill, RowCount=4, Padding=new Padding(10) };
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            split.Panel1.Controls.Add(left);
            left.Controls.Add(Caption("УКРАЇНСЬКІ ЛІТЕРИ"), 0, 0);
            FlowLayoutPanel quickPanel = new FlowLayoutPanel { AutoSize=true, Dock=DockStyle.Top, WrapContents=true, Margin=new Padding(0,8,0,12) };
            left.Controls.Add(quickPanel, 0, 1);
            // Orders buttons as uppercase first, then lowercase in alphabet order. Keys 0xC0–0xE0
            // sort by their offset (0–32). Every other key sorts as 1000 plus its position in the
            // code array, so 0x69, at position 11, gets 1011 and lands between 0xEB (1010) and
            // 0xEC (1012).
            foreach (var item in slotChars.OrderBy(p => p.Key >= 0xC0 && p.Key <= 0xE0 ? p.Key - 0xC0 : 1000 + Array.IndexOf(new[]{0xE1,0xE2,0xE3,0xE4,0xE5,0xE6,0xE7,0xE8,0xE9,0xEA,0xEB,0x69,0xEC,0xED,0xEE,0xEF,0xF0,0xF1,0xF2,0xF3,0xF4,0xF5,0xF6,0xF7,0xF8,0x78,0xF9,0xFA,0xFB,0xFC,0xFD,0xFE,0xFF}, p.Key)))
            {
                string ch = item.Value;
                // The slot is read back from the button's Tag, so the handler does not depend on
                // the loop variable.
                Button q = MakeButton(ch, (sender, e)=>SelectSlot((int)((Button)sender).Tag));
                q.Tag = item.Key; q.Width=34; q.Height=31; q.Padding=new Padding(0);
                quickButtons.Add(q);
                quickPanel.Controls.Add(q);
            }
            left.Controls.Add(Caption("УСІ СЛОТИ 01–FF"), 0, 2);
            slotList = new ListBox { Dock=DockStyle.Fill, BackColor=Color.FromArgb(15,21,17), ForeColor=Color.White, BorderStyle=BorderStyle.FixedSingle };
            // Skipped while `SelectSlot` sets the index itself; otherwise it would call
            // `SelectSlot` again.
            slotList.SelectedIndexChanged += delegate { if(!suppressEvents && slotList.SelectedItem != null) SelectSlot(((SlotItem)slotList.SelectedItem).Slot); };
            left.Controls.Add(slotList, 0, 3);

            TableLayoutPanel right = new TableLayoutPanel { Dock=DockStyle.Fill, RowCount=4, Padding=new Padding(14) };
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            split.Panel2.Controls.Add(right);

            FlowLayoutPanel title = new FlowLayoutPanel { Dock=DockStyle.Fill, AutoSize=true };
            glyphTitle = new Label { AutoSize=true, Font=new Font("Segoe UI", 18F, FontStyle.Bold), ForeColor=Color.FromArgb(221,195,112), Margin=new Padding(0,5,40,5) };
            title.Controls.Add(glyphTitle);
            title.Controls.Add(new Label { Text="Масштаб", AutoSize=true, Margin=new Padding(0,10,5,0), ForeColor=Color.White });
            // Cell size in screen pixels per glyph pixel, applied straight to the grid.
            zoomBox = new NumericUpDown { Minimum=14, Maximum=48, Value=30, Width=60 };
            zoomBox.ValueChanged += delegate { grid.CellSize = (int)zoomBox.Value; };
            title.Controls.Add(zoomBox);
            right.Controls.Add(title, 0, 0);

            FlowLayoutPanel metrics = new FlowLayoutPanel { Dock=DockStyle.Fill, AutoSize=true, Padding=new Padding(0,8,0,8) };
            // Canvas width and height are limited to 1–128 and advance to 0–128. `SelectSlot` caps
            // loaded values at these maximums so assigning them does not throw.
            widthBox = Metric(metrics, "Ширина полотна", 1, 128);
            heightBox = Metric(metrics, "Висота полотна", 1, 128);
            advanceBox = Metric(metrics, "Крок символу", 0, 128);
            // Read-only, derived from the glyph: bytes per row, and that count times 8 as the
            // physical row width in pixels.
            bprBox = ReadOnlyMetric(metrics, "Байт на рядок");
            capacityBox = ReadOnlyMetric(metrics, "Фізична ширина");
            widthBox.ValueChanged += delegate { if(!suppressEvents) ChangeWidth(); };
            heightBox.ValueChanged += delegate { if(!suppressEvents) ChangeHeight(); };
            advanceBox.ValueChanged += delegate { if(!suppressEvents) ChangeAdvance(); };
            right.Controls.Add(metrics, 0, 1);

            Panel editor = new Panel { Dock=DockStyle.Fill, AutoScroll=true, BackColor=Color.FromArgb(10,15,11), Padding=new Padding(20) };
            grid = new GlyphGrid { Location=new Point(20,20) };
            // Every pixel edit in the grid recomputes the change count and size.
            grid.GlyphChanged += delegate { RefreshState(); };
            editor.Controls.Add(grid);
            right.Controls.Add(editor, 0, 2);

            FlowLayoutPanel bottom = new FlowLayoutPanel { Dock=DockStyle.Fill, AutoSize=true, Padding=new Padding(0,8,0,0) };
            resetGlyphButton = MakeButton("Скинути цей гліф", delegate { ResetGlyph(); });
            clearButton = MakeButton("Очистити пікселі", delegate { ClearGlyph(); });
            sizeLabel = new Label { AutoSize=true, Margin=new Padding(20,10,0,0), ForeColor=Color.FromArgb(190,203,192) };
            bottom.Controls.Add(resetGlyphButton); bottom.Controls.Add(clearButton);
            bottom.Controls.Add(MakeButton("Зменшити малюнок…", delegate { ShrinkDrawing(); }));
            bottom.Controls.Add(sizeLabel);
            right.Controls.Add(bottom, 0, 3);

            StatusStrip status = new StatusStrip { BackColor=Color.FromArgb(13,19,15) };
            statusLabel = new Label { Font=Font, Text="Відкрийте один із файлів .mft", ForeColor=Color.FromArgb(180,198,184), AutoSize=true };
            gamePathLabel = new Label { Font=Font, AutoSize=true, ForeColor=Color.FromArgb(150,168,153), Margin=new Padding(18,0,0,0) };
            // Under Mono a hosted label keeps the size it had when it was hosted, so it is fitted to
            // each new text; a longer text would be cut.
            EventHandler fit = delegate(object sender, EventArgs e) { ((Label)sender).Size = ((Label)sender).PreferredSize; };
            statusLabel.TextChanged += fit; gamePathLabel.TextChanged += fit;
            status.Items.Add(new ToolStripControlHost(statusLabel));
            status.Items.Add(new ToolStripControlHost(gamePathLabel));
            root.Controls.Add(status, 0, 2);
        }

        /// <summary>
        /// Builds a captioned NumericUpDown inside its own vertical panel on `parent`.
        /// `ShrinkDrawing` also uses it for its dialog fields.
        /// </summary>
        private NumericUpDown Metric(Control parent, string title, int min, int max)
        {
            FlowLayoutPanel p = new FlowLayoutPanel { FlowDirection=FlowDirection.TopDown, AutoSize=true, WrapContents=false, Margin=new Padding(0,0,14,0) };
            p.Controls.Add(new Label { Text=title, AutoSize=true, ForeColor=Color.FromArgb(190,203,192) });
            NumericUpDown n = new NumericUpDown { Minimum=min, Maximum=max, Width=82 };
            p.Controls.Add(n);
            parent.Controls.Add(p);
            return n;
        }

        private TextBox ReadOnlyMetric(Control parent, string title)
        {
            FlowLayoutPanel p = new FlowLayoutPanel { FlowDirection=FlowDirection.TopDown, AutoSize=true, WrapContents=false, Margin=new Padding(0,0,14,0) };
            p.Controls.Add(new Label { Text=title, AutoSize=true, ForeColor=Color.FromArgb(190,203,192) });
            TextBox t = new TextBox { ReadOnly=true, Width=82, BackColor=Color.FromArgb(34,43,37), ForeColor=Color.FromArgb(160,175,163) };
            p.Controls.Add(t);
            parent.Controls.Add(p);
            return t;
        }

        private void PopulateSlots()
        {
            // Adds slots 1–255 in order, so list index equals slot minus one; `SelectSlot` relies
            // on this. Slot 0 is not listed.
            for (int i = 1; i <= 0xFF; i++) slotList.Items.Add(new SlotItem { Slot=i, Text=i.ToString("X2") + (slotChars.ContainsKey(i) ? "  " + slotChars[i] : "") });
        }

        /// <summary>
        /// Open and game-path buttons stay enabled; the rest need a loaded document.
        /// </summary>
        private void UpdateEnabledState(bool enabled)
        {
            saveButton.Enabled = installButton.Enabled = resetAllButton.Enabled = resetGlyphButton.Enabled = clearButton.Enabled = showRulersCheck.Enabled = enabled;
            slotList.Enabled = widthBox.Enabled = heightBox.Enabled = advanceBox.Enabled = zoomBox.Enabled = enabled;
            foreach (Button b in quickButtons) b.Enabled = enabled;
        }

        private void OpenFont()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter="MFT-шрифти (*.mft)|*.mft|Усі файли (*.*)|*.*", Title="Відкрити MFT-шрифт", InitialDirectory=AppDomain.CurrentDomain.BaseDirectory })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return;
                // `original` is cloned straight after loading so later edits only touch
                // `document`. If `Load` throws, the previously loaded document stays in place.
                try { document = MftDocument.Load(dialog.FileName); original = document.Clone(); UpdateEnabledState(true); SelectSlot(0xC0); statusLabel.Text = document.SourceName + " успішно відкрито"; }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Помилка відкриття", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        private void ConfigureGamePath()
        {
            using (GamePathDialog dialog = new GamePathDialog(gamePath))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string archive;
                try
                {
                    // The folder counts as valid only if an archive is found; a null result and a
                    // thrown exception are reported separately.
                    archive = GameFontInstaller.FindArchive(dialog.GamePath);
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Помилка шляху", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                if (archive == null)
                {
                    MessageBox.Show("У цій папці не знайдено vpks\\depot_1633_000.vpk. Оберіть кореневу папку гри Disciples II Rise of the Elves.", "Шлях до гри не знайдено", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Stored as a full path and saved to settings, so it applies in later sessions.
                gamePath = System.IO.Path.GetFullPath(dialog.GamePath);
                AppSettings.SaveGamePath(gamePath);
                UpdateGamePathLabel();
                statusLabel.Text = "Шлях до гри збережено";
            }
        }

        private void UpdateGamePathLabel()
        {
            if (gamePathLabel == null) return;
            gamePathLabel.Text = String.IsNullOrWhiteSpace(gamePath) ? "Шлях до гри не задано" : "Гра: " + gamePath;
        }

        /// <summary>
        /// Checks run in order: loaded document, valid game path (offering the path dialog once),
        /// font name recognised from the source file name, game not running, and user confirmation.
        /// Only then does `Install` run; it returns the backup path that is shown to the user.
        /// </summary>
        private void InstallToGame()
        {
            if (document == null) return;
            if (!HasValidGamePath())
            {
                MessageBox.Show("Спочатку вкажіть шлях до встановленої гри.", "Потрібен шлях до гри", MessageBoxButtons.OK, MessageBoxIcon.Information);
                ConfigureGamePath();
                if (!HasValidGamePath()) return;
            }
            string target = GameFontInstaller.DetectFontName(document.SourceName);
            if (target == null)
            {
                MessageBox.Show("Не вдалося визначити тип шрифту за назвою файлу. Використайте назву small.mft, normal.mft, medium.mft, medbold.mft, large.mft або vlarge.mft.", "Невідома назва шрифту", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (GameFontInstaller.IsGameRunning())
            {
                MessageBox.Show("Гра зараз запущена. Закрийте її перед заміною шрифту.", "Гра запущена", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            DialogResult confirm = MessageBox.Show("Встановити " + target + ".mft у гру? Перед заміною буде автоматично створено резервну копію.", "Встановлення шрифту", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return;
            try
            {
                string backup = GameFontInstaller.Install(document, target, gamePath, false);
                statusLabel.Text = target + ".mft встановлено у гру";
                MessageBox.Show("Шрифт успішно встановлено.\n\nРезервна копія:\n" + backup, "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Помилка встановлення", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Any exception from the archive lookup counts as an invalid path, so callers never see
        /// it.
        /// </summary>
        private bool HasValidGamePath()
        {
            try { return !String.IsNullOrWhiteSpace(gamePath) && GameFontInstaller.FindArchive(gamePath) != null; }
            catch { return false; }
        }

        private void SaveFont()
        {
            if (document == null) return;
            using (SaveFileDialog dialog = new SaveFileDialog { Filter="MFT-шрифти (*.mft)|*.mft", Title="Зберегти копію MFT", InitialDirectory=AppDomain.CurrentDomain.BaseDirectory, FileName=System.IO.Path.GetFileNameWithoutExtension(document.SourceName)+"_edited.mft" })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return;
                try
                {
                    // The checkbox state is passed to `Build`; the status line reports the length
                    // actually written.
                    byte[] data = document.Build(fixedSizeCheck.Checked);
                    System.IO.File.WriteAllBytes(dialog.FileName, data);
                    statusLabel.Text = "Збережено " + System.IO.Path.GetFileName(dialog.FileName) + " · " + data.Length + " байт";
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Помилка збереження", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        /// <summary>
        /// Out-of-range slots are clamped to 1–255. Control values are written with
        /// `suppressEvents` set so they are not taken as edits. The metric boxes and clear button
        /// are disabled for protected slots, and the matching letter button is highlighted.
        /// </summary>
        private void SelectSlot(int slot)
        {
            if (document == null) return;
            selectedSlot = Math.Max(1, Math.Min(255, slot));
            Glyph g = document.Glyphs[selectedSlot];
            bool protect = protectedSlots.Contains(selectedSlot);
            suppressEvents = true;
            glyphTitle.Text = (slotChars.ContainsKey(selectedSlot) ? "Літера "+slotChars[selectedSlot] : "Слот") + " · " + selectedSlot.ToString("X2");
            widthBox.Value = Math.Min(widthBox.Maximum, g.Width); heightBox.Value = Math.Min(heightBox.Maximum, g.Height); advanceBox.Value = Math.Min(advanceBox.Maximum, g.Advance);
            bprBox.Text = g.BytesPerRow.ToString(); capacityBox.Text = (g.BytesPerRow*8)+" px";
            // Fires SelectedIndexChanged, which the flag above silences.
            slotList.SelectedIndex = selectedSlot-1;
            clearButton.Enabled = advanceBox.Enabled = heightBox.Enabled = widthBox.Enabled = !protect;
            grid.SetGlyph(g, protect);
            foreach (Button b in quickButtons) b.BackColor = ((int)b.Tag == selectedSlot) ? Color.FromArgb(93,173,111) : Color.FromArgb(48,66,55);
            suppressEvents = false;
            RefreshState();
        }

        /// <summary>
        /// Compares every field including `Unknown` and the full bitmap, so a glyph edited back to
        /// its old pixels counts as unchanged.
        /// </summary>
        private bool GlyphEqual(Glyph a, Glyph b)
        {
            return a.Unknown == b.Unknown && a.Width == b.Width && a.Height == b.Height && a.Advance == b.Advance && a.BytesPerRow == b.BytesPerRow && a.Bitmap.SequenceEqual(b.Bitmap);
        }

        /// <summary>
        /// Loops over all 255 slots on each call, which happens after every pixel edit.
        /// </summary>
        private int ChangedCount()
        {
            int count = 0;
            for (int i = 1; i <= 0xFF; i++) if (!GlyphEqual(document.Glyphs[i], original.Glyphs[i])) count++;
            return count;
        }

        private void RefreshState()
        {
            if (document == null) return;
            int size = document.SerializedSize();
            // Example: serialized size 5230 and original 5200 give "(+30)". A smaller file shows
            // the number's own minus sign, and equal sizes show the no-change note.
            int delta = size - document.OriginalLength;
            int changed = ChangedCount();
            sizeLabel.Text = "Змінено гліфів: " + changed + " · розмір: " + size + " байт" + (delta == 0 ? " (без змін)" : " ("+(delta>0?"+":"")+delta+")");
            statusLabel.Text = document.SourceName + " · " + document.OriginalLength + " байт · змін: " + changed;
        }

        /// <summary>
        /// Rows are packed most significant bit first. For x=10, y=3 with 2 bytes per row, the
        /// offset is 3*2+1=7 and the mask is 1&lt;&lt;5=0x20. Coordinates outside the stored rows,
        /// or past BytesPerRow*8, read as empty.
        /// </summary>
        private static bool GlyphPixel(Glyph g, int x, int y)
        {
            if (x < 0 || y < 0 || y >= g.Height || x >= g.BytesPerRow * 8) return false;
            int offset = y * g.BytesPerRow + x / 8;
            int bit = 1 << (7 - (x & 7));
            return (g.Bitmap[offset] & bit) != 0;
        }

        /// <summary>
        /// Scans the full physical row width, not only `Width`, so set padding bits beyond the old
        /// width also count as pixels that would be cut.
        /// </summary>
        private static bool HasPixelsOutside(Glyph g, int width, int height)
        {
            for (int y = 0; y < g.Height; y++)
                for (int x = 0; x < g.BytesPerRow * 8; x++)
                    if ((x >= width || y >= height) && GlyphPixel(g, x, y)) return true;
            return false;
        }

        /// <summary>
        /// Bytes per row are rounded up: width 13 gives 2 bytes, or 16 px of capacity. Only the
        /// overlap of old and new areas is copied; growth is filled with empty pixels and shrinking
        /// drops the rest. `checked` turns an overflowing buffer size into an OverflowException.
        /// </summary>
        internal static void ResizeGlyphCanvas(Glyph g, int width, int height)
        {
            int bpr = (width + 7) / 8;
            byte[] bitmap = new byte[checked(bpr * height)];
            int rows = Math.Min(g.Height, height);
            int columns = Math.Min(g.BytesPerRow * 8, width);
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < columns; x++)
                {
                    if (!GlyphPixel(g, x, y)) continue;
                    int off = y * bpr + x / 8;
                    bitmap[off] |= (byte)(1 << (7 - (x & 7)));
                }
            g.Width = width; g.Height = height; g.BytesPerRow = bpr; g.Bitmap = bitmap;
        }

        /// <summary>
        /// Squeezes the part of the drawing between its top row and `baseline` (0-based) into
        /// `targetHeight` rows that end on the baseline. Rows below the baseline and the canvas
        /// size are kept.
        /// </summary>
        internal static void ShrinkGlyphDrawing(Glyph g, int baseline, int targetHeight)
        {
            // If no pixel lies at or above the baseline, `top` stays at the baseline and the
            // source height is 1.
            int top = baseline;
            for (int y = 0; y <= baseline; y++)
            {
                for (int x = 0; x < g.Width; x++) if (GlyphPixel(g, x, y)) { top = Math.Min(top, y); break; }
            }
            int original = baseline - top + 1;
            // Checked after the scan; the scan is harmless for a bad baseline because `GlyphPixel`
            // returns false outside the canvas.
            if (baseline < 0 || baseline >= g.Height || targetHeight < 1 || targetHeight > original)
                throw new ArgumentException("Некоректна висота малюнка або базова лінія.");
            byte[] result = (byte[])g.Bitmap.Clone();
            // Rows 0 through the baseline are cleared first, because the shrunk drawing uses fewer
            // rows and old pixels above it would otherwise remain.
            Array.Clear(result, 0, (baseline + 1) * g.BytesPerRow);
            for (int target = 0; target < targetHeight; target++)
            {
                // Each target row takes the OR of source rows [start, end), with start rounded
                // down and end rounded up. Example: top 2, baseline 9 (8 rows), target 5: the
                // ranges are rows 2–3, 3–5, 5–6, 6–8 and 8–9. They overlap, so every source row
                // reaches at least one target row, and the results go to rows 5–9.
                int start = top + target * original / targetHeight;
                int end = top + ((target + 1) * original + targetHeight - 1) / targetHeight;
                for (int x = 0; x < g.Width; x++)
                {
                    bool pixel = false;
                    for (int y = start; y < end; y++) if (GlyphPixel(g, x, y)) { pixel = true; break; }
                    if (!pixel) continue;
                    int resultRow = baseline - targetHeight + 1 + target;
                    result[resultRow * g.BytesPerRow + x / 8] |= (byte)(1 << (7 - (x & 7)));
                }
            }
            g.Bitmap = result;
        }

        private void ShrinkDrawing()
        {
            if (document == null || protectedSlots.Contains(selectedSlot)) return;
            Glyph g = document.Glyphs[selectedSlot];
            // Finds the first and last rows with any pixel within `Width`; `bottom` stays -1 for
            // an empty glyph.
            int top = g.Height, bottom = -1;
            for (int y = 0; y < g.Height; y++)
                for (int x = 0; x < g.Width; x++) if (GlyphPixel(g, x,y)) { top=Math.Min(top,y); bottom=Math.Max(bottom,y); }
            if (bottom < 0) { MessageBox.Show("Цей гліф порожній."); return; }
            using (Form dialog = new Form())
            {
                dialog.Text = "Зменшити малюнок літери";
                dialog.Size = new Size(570, 300);
                dialog.StartPosition = FormStartPosition.CenterParent;
                FlowLayoutPanel panel = new FlowLayoutPanel { Dock=DockStyle.Fill, Padding=new Padding(16), FlowDirection=FlowDirection.TopDown, WrapContents=false };
                dialog.Controls.Add(panel);
                panel.Controls.Add(new Label { AutoSize=true, MaximumSize=new Size(510,0), Text="Зменшує висоту малюнка вибраного гліфа. Полотно та крок символу зберігаються. Базова лінія — рядок, на якому стоїть літера (нумерація від 1). Для ц, щ, у оберіть рядок над хвостиком: пікселі під ним залишаться на місці." });
                // The dialog counts rows from 1. The baseline defaults to the lowest drawn row,
                // and the target defaults to one row shorter than the drawing, but at least 1.
                NumericUpDown baseline = Metric(panel, "Рядок базової лінії", top+1, g.Height); baseline.Value=bottom+1;
                NumericUpDown target = Metric(panel, "Нова висота над базовою лінією, px", 1, bottom-top+1); target.Value=Math.Max(1,bottom-top);
                // Keeps the maximum equal to the drawing height for the chosen baseline: 1-based
                // baseline minus top equals 0-based baseline minus top plus one, the same limit
                // `ShrinkGlyphDrawing` checks.
                baseline.ValueChanged += delegate { target.Maximum = (int)baseline.Value - top; };
                Button button = new Button { Text="Застосувати", AutoSize=true, DialogResult=DialogResult.OK };
                panel.Controls.Add(button);
                dialog.AcceptButton = button;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Converts the 1-based baseline to 0-based. The glyph is then reselected to
                // refresh the grid and metric boxes.
                ShrinkGlyphDrawing(g, (int)baseline.Value - 1, (int)target.Value);
                SelectSlot(selectedSlot);
                statusLabel.Text = "Малюнок зменшено зі збереженням базової лінії. Перевірте штрихи у сітці.";
            }
        }

        /// <summary>
        /// Asks for confirmation only when pixels would actually be lost.
        /// </summary>
        private bool ConfirmResize(Glyph g, int width, int height)
        {
            if (!HasPixelsOutside(g, width, height)) return true;
            return MessageBox.Show("Пікселі поза новими межами буде обрізано. Продовжити?", "Зменшення полотна", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        private void ChangeWidth()
        {
            Glyph g = document.Glyphs[selectedSlot];
            int width = (int)widthBox.Value;
            if (width == g.Width) return;
            // On refusal the box is set back to the current width with events suppressed, so the
            // revert does not trigger this handler again.
            if (!ConfirmResize(g,width,g.Height)) { suppressEvents=true; widthBox.Value=g.Width; suppressEvents=false; return; }
            ResizeGlyphCanvas(g,width,g.Height);
            bprBox.Text = g.BytesPerRow.ToString(); capacityBox.Text=(g.BytesPerRow*8)+" px";
            // Metric boxes are not updated by `SelectSlot` here, so the derived byte and capacity
            // fields are refreshed by hand first.
            grid.SetGlyph(g,false); RefreshState();
        }

        private void ChangeAdvance()
        {
            // Advance changes only the stored value; the bitmap and canvas are untouched.
            document.Glyphs[selectedSlot].Advance = (int)advanceBox.Value;
            RefreshState();
        }

        private void ChangeHeight()
        {
            Glyph g = document.Glyphs[selectedSlot];
            int height = (int)heightBox.Value;
            if (height == g.Height) return;
            if (!ConfirmResize(g,g.Width,height)) { suppressEvents=true; heightBox.Value=g.Height; suppressEvents=false; return; }
            ResizeGlyphCanvas(g,g.Width,height);
            bprBox.Text = g.BytesPerRow.ToString(); capacityBox.Text=(g.BytesPerRow*8)+" px";
            grid.SetGlyph(g,false); RefreshState();
        }

        private void ResetGlyph()
        {
            if (document == null) return;
            // A clone is stored so later edits to this slot cannot change the snapshot.
            document.Glyphs[selectedSlot] = original.Glyphs[selectedSlot].Clone();
            SelectSlot(selectedSlot);
        }

        private void ClearGlyph()
        {
            if (document == null || protectedSlots.Contains(selectedSlot)) return;
            if (MessageBox.Show("Видалити всі пікселі вибраного гліфа?", "Підтвердження", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                // Zeroes the bitmap in place, keeping width, height and bytes per row; the grid is
                // then repainted.
                Array.Clear(document.Glyphs[selectedSlot].Bitmap, 0, document.Glyphs[selectedSlot].Bitmap.Length);
                grid.Invalidate(); RefreshState();
            }
        }

        private void ResetAll()
        {
            if (document == null) return;
            if (MessageBox.Show("Скинути всі зміни цього шрифту?", "Підтвердження", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            { document = original.Clone(); SelectSlot(selectedSlot); }
        }
    }
}
