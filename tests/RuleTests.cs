using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DisciplesMftEditor.Tests
{
    /// <summary>The rules and refusals that the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void LoadRefusesATruncatedSlotAndTrailingBytes()
        {
            byte[] font = File.ReadAllBytes(StandIn.Font("small"));
            // Cutting 300 bytes off the end cuts into the last glyphs, and the message must start
            // with Обрізан.
            var truncated = Assert.Throws<InvalidDataException>(() => MftDocument.LoadBytes(font.Take(font.Length - 300).ToArray(), "small.mft"));
            Assert.StartsWith("Обрізан", truncated.Message);
            // Three extra zero bytes after slot FF are reported with their count.
            var trailing = Assert.Throws<InvalidDataException>(() => MftDocument.LoadBytes(font.Concat(new byte[3]).ToArray(), "small.mft"));
            Assert.EndsWith("зайві байти: 3", trailing.Message);
        }

        [Fact]
        public void KeepingTheLengthFailsWhenTheSpareSlotsCannotAbsorbTheGrowth()
        {
            MftDocument document = MftDocument.Load(StandIn.Font("small"));
            // The 27 spare slots hold 4 bytes each; widening one glyph by 10 rows of 16 bytes needs more.
            EditorForm.ResizeGlyphCanvas(document.Glyphs[0xC0], 128, 10);
            // Slot C0 goes from 10 bytes to 160, which is 150 more than the 108 spare bytes, so a
            // kept-length build throws.
            var error = Assert.Throws<InvalidOperationException>(() => document.Build(true));
            Assert.StartsWith("Не вистачає порожніх службових байтів", error.Message);
        }

        [Fact]
        public void CroppingTheCanvasAsksFirstAndNoKeepsTheGlyph()
        {
            using (EditorForm form = Window.Show(StandIn.Font("normal")))
            {
                byte[] before = (byte[])Window.Selected(form).Bitmap.Clone();
                NumericUpDown width = Window.Get<NumericUpDown>(form, "widthBox");
                // Width 4 is below the letter's 10 pixels, so the editor asks before cropping; No
                // sets the box back and leaves the bitmap as it was.
                var asked = Window.Answering(() => width.Value = 4, DialogResult.No);
                Assert.Equal(new[] { "Зменшення полотна" }, asked);
                Assert.Equal(10, width.Value);
                Assert.Equal(before, Window.Selected(form).Bitmap);
                // Yes crops to 4 pixels, which fit in 1 byte a row.
                Window.Answering(() => width.Value = 4, DialogResult.Yes);
                Assert.Equal(new[] { 4, 1 }, new[] { Window.Selected(form).Width, Window.Selected(form).BytesPerRow });
            }
        }

        [Fact]
        public void ShrinkRefusesAHeightAboveTheDrawingAndSaysWhenAGlyphIsEmpty()
        {
            Glyph glyph = MftDocument.Load(StandIn.Font("normal")).Glyphs[0xC0];
            Assert.Throws<ArgumentException>(() => EditorForm.ShrinkGlyphDrawing(glyph, 9, 9));
            using (EditorForm form = Window.Show(StandIn.Font("normal")))
            {
                Window.Call(form, "SelectSlot", 0x20);
                Assert.Equal(new[] { "" }, Window.Answering(() => Window.Call(form, "ShrinkDrawing"), DialogResult.OK));
            }
        }

        [Fact]
        public void FontNamesAreDetectedFromTheFileName()
        {
            // Matching ignores case.
            Assert.Equal("normal", GameFontInstaller.DetectFontName("NORMAL.MFT"));
            // A prefix before an underscore, and a suffix after one, are both allowed.
            Assert.Equal("large", GameFontInstaller.DetectFontName("current_large.mft"));
            Assert.Equal("vlarge", GameFontInstaller.DetectFontName(Path.Combine("fonts", "current_vlarge_v2.mft")));
            // The name must stand alone: glued letters, an empty part or a null name all give
            // null.
            Assert.Null(GameFontInstaller.DetectFontName("normalx.mft"));
            Assert.Null(GameFontInstaller.DetectFontName("current_.mft"));
            Assert.Null(GameFontInstaller.DetectFontName(null));
        }

        [Fact]
        public void InstallRefusesAndWritesNothing()
        {
            string game = StandIn.NewGame();
            string archive = StandIn.Archive(game);
            byte[] before = StandIn.Range(archive, 93010420, 8240);
            MftDocument changedControl = MftDocument.Load(StandIn.Font("normal"));
            // Changing control slot 0A's advance is refused, and the message names the slot.
            changedControl.Glyphs[0x0A].Advance++;
            Assert.Contains("Керівний слот 0A", Assert.Throws<InvalidOperationException>(() => GameFontInstaller.Install(changedControl, "normal", game, true)).Message);
            MftDocument document = MftDocument.Load(StandIn.Font("normal"));
            // A name missing from the font table is refused.
            Assert.Throws<InvalidOperationException>(() => GameFontInstaller.Install(document, "font", game, true));
            // The fonts folder has no archive, so the file is not found.
            Assert.Throws<FileNotFoundException>(() => GameFontInstaller.Install(document, "normal", StandIn.Fonts, true));

            // A process of the game's name stands for the running game.
            string runningGame = Path.Combine(Path.GetTempPath(), "mft-tests", Guid.NewGuid().ToString("N"), "discipl2");
            Directory.CreateDirectory(Path.GetDirectoryName(runningGame));
            // The copy of /bin/sleep is made executable with chmod, run for 30 seconds, and killed
            // in finally whatever the assertion gives.
            File.Copy("/bin/sleep", runningGame);
            using (Process process = Process.Start(new ProcessStartInfo("/bin/chmod", "+x " + runningGame) { UseShellExecute = false }))
                process.WaitForExit();
            using (Process process = Process.Start(new ProcessStartInfo(runningGame, "30") { UseShellExecute = false }))
            {
                try { Assert.StartsWith("Гра зараз запущена", Assert.Throws<InvalidOperationException>(() => GameFontInstaller.Install(document, "normal", game, false)).Message); }
                finally { process.Kill(); }
            }

            // None of the refusals above touched the normal font's range or made a backup folder.
            Assert.Equal(before, StandIn.Range(archive, 93010420, 8240));
            Assert.False(Directory.Exists(Path.Combine(game, "vpks", "ua_font_backups")));

            // Cutting the archive to 100 bytes past vlarge's offset leaves too little room for its
            // 13713 bytes, so the install fails on the data and still makes no backup.
            using (var stream = new FileStream(archive, FileMode.Open)) stream.SetLength(93026492L + 100);
            Assert.Throws<InvalidDataException>(() => GameFontInstaller.Install(MftDocument.Load(StandIn.Font("vlarge")), "vlarge", game, true));
            Assert.False(Directory.Exists(Path.Combine(game, "vpks", "ua_font_backups")));
        }
    }
}
