using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DisciplesMftEditor.Tests
{
    /// <summary>One test for each job of the editor, run through the program's own code.</summary>
    public class JobTests
    {
        /// <summary>
        /// Calls the program's entry point with the given arguments, as the command line would; the
        /// self-test tests below read what it writes.
        /// </summary>
        private static void RunMain(params string[] args)
        {
            typeof(EditorForm).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        [Fact]
        public void StartShowsToolbarLettersSlotsAndGamePath()
        {
            using (EditorForm form = Window.Show(null))
            {
                // With no font open, the toolbar still holds 66 quick buttons.
                Assert.Equal(66, Window.Get<System.Collections.Generic.List<Button>>(form, "quickButtons").Count);
                ListBox slots = Window.Get<ListBox>(form, "slotList");
                // Slots 01 to FF make 255 items, so an item's index is its slot minus one: index
                // 0xBF is slot C0, shown with its letter А.
                Assert.Equal(255, slots.Items.Count);
                Assert.Equal("01", slots.Items[0].ToString());
                Assert.Equal("C0  А", slots.Items[0xBF].ToString());
                string saved = AppSettings.LoadGamePath();
                // The expected label follows whatever game path is already saved, so the test
                // holds with or without one.
                Assert.Equal(saved == "" ? "Шлях до гри не задано" : "Гра: " + saved, Window.Get<Label>(form, "gamePathLabel").Text);
                Assert.True(Window.Get<Button>(form, "openButton").Enabled);
                // Save stays off until a document is loaded.
                Assert.False(Window.Get<Button>(form, "saveButton").Enabled);
                // The toolbar wraps inside the window, and the status text is not cut.
                Assert.InRange(Window.Get<Button>(form, "openButton").Parent.Width, 1, form.ClientSize.Width);
                Label status = Window.Get<Label>(form, "statusLabel");
                Assert.Equal(status.PreferredSize, status.Size);
            }
        }

        [Fact]
        public void OpenFontShowsLetterAAndRefusesOtherFiles()
        {
            using (EditorForm form = Window.Show(StandIn.Font("normal")))
            {
                Assert.Equal(8240, Window.Get<MftDocument>(form, "document").OriginalLength);
                Assert.True(Window.Get<Button>(form, "saveButton").Enabled);
                Assert.Equal("Літера А · C0", Window.Get<Label>(form, "glyphTitle").Text);
                // Window.Show selected slot C0, which is list index 0xBF.
                Assert.Equal(0xBF, Window.Get<ListBox>(form, "slotList").SelectedIndex);
                Label status = Window.Get<Label>(form, "statusLabel");
                // The status names the file, its length and a change count that starts at zero.
                Assert.Equal("normal.mft · 8240 байт · змін: 0", status.Text);
                Assert.Equal(status.PreferredSize, status.Size);
            }
            // Text that is not a font must be refused on load with this exact message.
            string text = Path.GetTempFileName();
            File.WriteAllText(text, "not a font, just some words");
            Assert.Equal("Це не файл MFT.", Assert.Throws<InvalidDataException>(() => MftDocument.Load(text)).Message);
        }

        [Fact]
        public void PickGlyphByLetterAndSlotListLocksControlSlots()
        {
            using (EditorForm form = Window.Show(StandIn.Font("normal")))
            {
                Window.Get<System.Collections.Generic.List<Button>>(form, "quickButtons").Single(b => b.Text == "Ґ").PerformClick();
                Assert.Equal("Літера Ґ · C4", Window.Get<Label>(form, "glyphTitle").Text);
                Assert.Equal(10, Window.Get<NumericUpDown>(form, "widthBox").Value);
                Assert.Equal("2", Window.Get<TextBox>(form, "bprBox").Text);

                Window.Get<ListBox>(form, "slotList").SelectedIndex = 2;
                Assert.Equal("Слот · 03", Window.Get<Label>(form, "glyphTitle").Text);
                Assert.False(Window.Get<NumericUpDown>(form, "widthBox").Enabled);
                Assert.False(Window.Get<Button>(form, "clearButton").Enabled);
                byte[] before = (byte[])Window.Selected(form).Bitmap.Clone();
                // A click on the grid must leave the bitmap exactly as it was.
                Window.Click(Window.Get<GlyphGrid>(form, "grid"), MouseButtons.Left, 0, 0);
                Assert.Equal(before, Window.Selected(form).Bitmap);
            }
        }

        [Fact]
        public void DrawAndErasePixelsCountsChangedGlyphs()
        {
            using (EditorForm form = Window.Show(StandIn.Font("normal")))
            {
                GlyphGrid grid = Window.Get<GlyphGrid>(form, "grid");
                Label size = Window.Get<Label>(form, "sizeLabel");
                Window.Click(grid, MouseButtons.Left, 0, 0);
                Assert.Equal(0x80, Window.Selected(form).Bitmap[0]);
                // Drawing changes no size, so the length stays at 8240 and the note says
                // unchanged.
                Assert.StartsWith("Змінено гліфів: 1 · розмір: 8240 байт (без змін)", size.Text);
                // A second left click turns the pixel off again, so left toggles, while right only
                // erases: it leaves a blank pixel blank and clears a set one.
                Window.Click(grid, MouseButtons.Left, 0, 0);
                Assert.Equal(0, Window.Selected(form).Bitmap[0]);
                Window.Click(grid, MouseButtons.Right, 0, 0);
                Assert.Equal(0, Window.Selected(form).Bitmap[0]);
                Window.Click(grid, MouseButtons.Left, 0, 0);
                Window.Click(grid, MouseButtons.Right, 0, 0);
                Assert.Equal(0, Window.Selected(form).Bitmap[0]);
                // Once the bitmap matches the loaded one again, the count drops to zero, so it
                // counts glyphs that differ from the original, not edits made.
                Assert.StartsWith("Змінено гліфів: 0", size.Text);
                // A press on the ruler draws nothing.
                Window.Call(grid, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 40, 0));
                // x = 5 falls in the 30-pixel ruler band that Click steps past, so no cell is hit
                // and the count stays at zero.
                Assert.StartsWith("Змінено гліфів: 0", size.Text);
            }
        }

        [Fact]
        public void CanvasBoxesResizeTheGlyphAndShowTheSizeDelta()
        {
            using (EditorForm form = Window.Show(StandIn.Font("normal")))
            {
                // 17 pixels need 3 bytes a row, ceil(17 / 8), so the capacity grows to 24.
                Window.Get<NumericUpDown>(form, "widthBox").Value = 17;
                Assert.Equal("3", Window.Get<TextBox>(form, "bprBox").Text);
                Assert.Equal("24 px", Window.Get<TextBox>(form, "capacityBox").Text);
                Window.Get<NumericUpDown>(form, "heightBox").Value = 13;
                Window.Get<NumericUpDown>(form, "advanceBox").Value = 5;
                Glyph glyph = Window.Selected(form);
                Assert.Equal(new[] { 17, 13, 5, 3 }, new[] { glyph.Width, glyph.Height, glyph.Advance, glyph.BytesPerRow });
                // The glyph grows from 2 × 12 = 24 bytes to 3 × 13 = 39, so the font grows by 15,
                // to 8255.
                Assert.Contains("розмір: 8255 байт (+15)", Window.Get<Label>(form, "sizeLabel").Text);
            }
        }

        [Fact]
        public void ShrinkSqueezesInkAboveTheBaselineAndKeepsTheTail()
        {
            Glyph glyph = MftDocument.Load(StandIn.Font("normal")).Glyphs[0xC0];
            byte[] before = (byte[])glyph.Bitmap.Clone();
            // Ink runs from row 2 to the baseline, row 9; rows 10 and 11 hold the tail.
            EditorForm.ShrinkGlyphDrawing(glyph, 9, 4);
            // Shrinking keeps the canvas: size, advance and bytes per row stay as loaded.
            Assert.Equal(new[] { 10, 12, 11, 2 }, new[] { glyph.Width, glyph.Height, glyph.Advance, glyph.BytesPerRow });
            // Rows 0 to 5, bytes 0 to 11, end blank: the eight inked rows 2 to 9 are squeezed into
            // the four rows 6 to 9 that end at the baseline.
            Assert.All(Enumerable.Range(0, 12), i => Assert.Equal(0, glyph.Bitmap[i]));
            Assert.All(Enumerable.Range(6, 4), row => Assert.NotEqual(0, glyph.Bitmap[row * 2] | glyph.Bitmap[row * 2 + 1]));
            // Bytes from 20 on, rows 10 and 11, hold the tail below the baseline and must come
            // through unchanged.
            Assert.Equal(before.Skip(20), glyph.Bitmap.Skip(20));
        }

        [Fact]
        public void ClearResetGlyphAndResetAll()
        {
            using (EditorForm form = Window.Show(StandIn.Font("normal")))
            {
                GlyphGrid grid = Window.Get<GlyphGrid>(form, "grid");
                Label size = Window.Get<Label>(form, "sizeLabel");
                // Kept so it can be compared after each kind of reset.
                byte[] letterA = (byte[])Window.Selected(form).Bitmap.Clone();
                Window.Click(grid, MouseButtons.Left, 0, 0);
                // Resetting one glyph restores its loaded bitmap and takes it off the change
                // count.
                Window.Get<Button>(form, "resetGlyphButton").PerformClick();
                Assert.Equal(letterA, Window.Selected(form).Bitmap);
                Assert.StartsWith("Змінено гліфів: 0", size.Text);

                // Clear asks before wiping; the Yes answer lets it blank every byte of the
                // selected glyph.
                var asked = Window.Answering(() => Window.Get<Button>(form, "clearButton").PerformClick(), DialogResult.Yes);
                Assert.All(Window.Selected(form).Bitmap, value => Assert.Equal(0, value));
                Assert.StartsWith("Змінено гліфів: 1", size.Text);
                // Reset all also asks, and both boxes carry the same caption.
                asked.AddRange(Window.Answering(() => Window.Get<Button>(form, "resetAllButton").PerformClick(), DialogResult.Yes));
                Assert.Equal(new[] { "Підтвердження", "Підтвердження" }, asked);
                Assert.Equal(letterA, Window.Selected(form).Bitmap);
                Assert.StartsWith("Змінено гліфів: 0", size.Text);
            }
        }

        [Fact]
        public void ZoomAndRulersResizeTheGrid()
        {
            using (EditorForm form = Window.Show(StandIn.Font("normal")))
            {
                GlyphGrid grid = Window.Get<GlyphGrid>(form, "grid");
                // Zoom sets pixels per cell. The grid spans 16 columns (2 bytes a row of 8 bits
                // each) and 12 rows, plus the 30-pixel rulers on the top and left and one more
                // pixel.
                Window.Get<NumericUpDown>(form, "zoomBox").Value = 14;
                Assert.Equal(new Size(30 + 16 * 14 + 1, 30 + 12 * 14 + 1), grid.Size);
                // Hiding the rulers drops the 30-pixel band on both axes.
                Window.Get<CheckBox>(form, "showRulersCheck").Checked = false;
                Assert.Equal(new Size(16 * 14 + 1, 12 * 14 + 1), grid.Size);
            }
        }

        [Fact]
        public void SaveCopyKeepsTheLoadedLengthOrTheRealSize()
        {
            MftDocument document = MftDocument.Load(StandIn.Font("normal"));
            // Slot D7 goes from 2 × 12 = 24 bytes to 3 × 12 = 36, which is 12 more.
            EditorForm.ResizeGlyphCanvas(document.Glyphs[0xD7], 17, 12);
            // Keeping the loaded length still gives 8240 bytes; the stub gives its 27 spare slots
            // 4 blank bytes each for such growth, and that room covers these 12.
            byte[] kept = document.Build(true);
            Assert.Equal(8240, kept.Length);
            // Without keeping, the built length is the real serialized size, 8240 + 12 = 8252.
            Assert.Equal(document.SerializedSize(), document.Build(false).Length);
            Assert.Equal(8252, document.SerializedSize());
            string copy = Path.Combine(Path.GetTempPath(), "normal_edited.mft");
            // The kept-length copy still loads and holds the widened glyph.
            File.WriteAllBytes(copy, kept);
            Assert.Equal(17, MftDocument.Load(copy).Glyphs[0xD7].Width);
        }

        [Fact]
        public void GamePathIsFoundFromTheGameOrVpksFolderThenSavedAndShown()
        {
            string game = StandIn.NewGame();
            string archive = StandIn.Archive(game);
            // The archive is found whether the path names the game folder or its vpks folder.
            Assert.Equal(archive, GameFontInstaller.FindArchive(game));
            // A quoted path with a trailing space is still found.
            Assert.Equal(archive, GameFontInstaller.FindArchive("\"" + Path.Combine(game, "vpks") + "\" "));
            // A folder without vpks/depot_1633_000.vpk and a blank path both give null.
            Assert.Null(GameFontInstaller.FindArchive(StandIn.Fonts));
            Assert.Null(GameFontInstaller.FindArchive("  "));

            // The saved path is a real setting, so it is read first and put back in finally.
            string before = AppSettings.LoadGamePath();
            try
            {
                AppSettings.SaveGamePath(game);
                Assert.Equal(game, AppSettings.LoadGamePath());
                // A new window reads the saved path and shows it.
                using (EditorForm form = Window.Show(null))
                    Assert.Equal("Гра: " + game, Window.Get<Label>(form, "gamePathLabel").Text);
            }
            finally { AppSettings.SaveGamePath(before); }
        }

        [Fact]
        public void InstallWritesTheFontAtItsOffsetWithABackup()
        {
            string game = StandIn.NewGame();
            string archive = StandIn.Archive(game);
            // In the archive, medium sits at 66389604 for 9616 bytes. It comes right after medbold
            // (66380765 + 8839), which in turn follows large (66370783 + 9982).
            MftDocument document = MftDocument.Load(StandIn.Font("medium"));
            document.Glyphs[0xC0].Bitmap[0] = 0xFF;
            // A suffix after the name does not stop detection.
            string name = GameFontInstaller.DetectFontName("medium_edited.mft");
            Assert.Equal("medium", name);

            // Install returns the backup folder it made.
            string backup = GameFontInstaller.Install(document, name, game, false);

            // The backup equals the unedited font file, and its restore note records the offset.
            Assert.Equal(File.ReadAllBytes(StandIn.Font("medium")), File.ReadAllBytes(Path.Combine(backup, "medium.mft")));
            Assert.Contains("Зміщення: 66389604", File.ReadAllText(Path.Combine(backup, "restore_info.txt")));
            // Reading the same range back and parsing it shows that the edited byte landed at the
            // font's offset.
            MftDocument installed = MftDocument.LoadBytes(StandIn.Range(archive, 66389604, 9616), "medium.mft");
            Assert.Equal(0xFF, installed.Glyphs[0xC0].Bitmap[0]);
            // The two fonts just before it are untouched, so the write stayed inside its own
            // range.
            Assert.Equal(File.ReadAllBytes(StandIn.Font("medbold")), StandIn.Range(archive, 66380765, 8839));
            Assert.Equal(File.ReadAllBytes(StandIn.Font("large")), StandIn.Range(archive, 66370783, 9982));
        }

        [Fact]
        public void DeveloperLinkAndSupportButtonHandTheUrlOnOrSayWhyNot()
        {
            // Mono has no browser to hand the URL to here, so each click ends in the error box.
            using (EditorForm form = Window.Show(null))
            {
                // The toolbar is the open button's parent; it holds one link label and a button
                // with this caption.
                Control[] toolbar = Window.Get<Button>(form, "openButton").Parent.Controls.Cast<Control>().ToArray();
                LinkLabel link = toolbar.OfType<LinkLabel>().Single();
                // The link handler is called directly, since there is no mouse to click it.
                var captions = Window.Answering(() => Window.Call(link, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(link.Links[0])), DialogResult.OK);
                captions.AddRange(Window.Answering(() => toolbar.OfType<Button>().Single(b => b.Text == "Підтримати").PerformClick(), DialogResult.OK));
                Assert.Equal(new[] { "Не вдалося відкрити посилання", "Не вдалося відкрити посилання" }, captions);
            }
        }

        [Fact]
        public void SelfTestReportsEachFont()
        {
            string report = Path.GetTempFileName();
            RunMain("--self-test", StandIn.Fonts, report);
            Assert.Equal(new[] {
                "small.mft OK — 7832 bytes", "normal.mft OK — 8240 bytes", "medium.mft OK — 9616 bytes",
                "medbold.mft OK — 8839 bytes", "large.mft OK — 9982 bytes", "vlarge.mft OK — 13713 bytes" }, File.ReadAllLines(report));
        }

        [Fact]
        public void InstallerSelfTestInstallsEachFont()
        {
            string report = Path.GetTempFileName();
            // The installer self-test also takes a work folder, here a fresh path that does not
            // exist yet, and its lines come in name order.
            RunMain("--installer-self-test", StandIn.Fonts, Path.Combine(Path.GetTempPath(), "mft-tests", Guid.NewGuid().ToString("N")), report);
            Assert.Equal(new[] { "large", "medbold", "medium", "normal", "small", "vlarge" }.Select(n => n + ".mft INSTALL OK"), File.ReadAllLines(report));
        }

        [Fact]
        public void UiSelfTestSavesAPictureOfTheWindow()
        {
            string picture = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            // The UI self-test saves a picture of the window to the given path; its size must
            // equal that of a new editor window that has not been shown.
            RunMain("--ui-self-test", picture);
            using (var image = Image.FromFile(picture))
            using (var form = new EditorForm())
                Assert.Equal(form.Size, image.Size);
        }
    }
}
