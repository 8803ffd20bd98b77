/*
 * Starts the font editor window, or runs one of three headless checks chosen by a command-line
 * flag. The first check shrinks a small test glyph, then resizes one glyph in each of six fonts
 * from a given folder and requires every rebuilt font to keep its original byte length and to load
 * again. The second writes those fonts at fixed offsets into a pack file under a scratch game
 * folder, then installs each one and checks that a backup copy exists. The third renders the
 * editor window to a PNG. The checks report failure by throwing.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DisciplesMftEditor {
    static class Program {
        [STAThread]
        static void Main(string[] args) {
            // Only args[0] picks the mode; a known flag with too few arguments falls through to
            // the normal editor launch.
            if (args.Length >= 3 && args[0] == "--self-test") {
                RunSelfTest(args[1], args[2]);
            } else if (args.Length >= 4 && args[0] == "--installer-self-test") {
                RunInstallerSelfTest(args[1], args[2], args[3]);
            } else if (args.Length >= 2 && args[0] == "--ui-self-test") {
                RunUiSelfTest(args[1]);
            } else {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new EditorForm());
            }
        }

        private static void RunSelfTest(string fontsDirectory, string reportPath) {
            // One byte per row, so 128 is the leftmost pixel: row 0 is empty, rows 1–5 hold a
            // vertical stroke, and rows 6 and 7 hold a descender.
            var shrinkProbe = new Glyph { Width = 8, Height = 8, Advance = 9, BytesPerRow = 1, Bitmap = new byte[] {
                0,
                128, 128, 128, 128, 128,
                64,
                32
            } };
            EditorForm.ShrinkGlyphDrawing(shrinkProbe, 5, 3);
            // The expected bitmap has the five-row stroke cut to rows 3–5, so it still ends on row
            // 5, while rows 6 and 7 and all the metrics stay unchanged.
            if (shrinkProbe.Height != 8 || shrinkProbe.Width != 8 || shrinkProbe.Advance != 9
                || !shrinkProbe.Bitmap.SequenceEqual(new byte[] { 0, 0, 0, 128, 128, 128, 64, 32 }))
                throw new Exception("Shrink failed to preserve baseline, descenders or metrics.");

            string[] names = { "small", "normal", "medium", "medbold", "large", "vlarge" };
            var lines = new System.Collections.Generic.List<string>();
            foreach (string name in names) {
                string path = Path.Combine(fontsDirectory, name + ".mft");
                MftDocument doc = MftDocument.Load(path);
                // Build(true) must give back exactly OriginalLength bytes, here and after each
                // edit below.
                byte[] roundTrip = doc.Build(true);
                if (roundTrip.Length != doc.OriginalLength)
                    throw new Exception(name + ": round-trip size mismatch");
                // Each edit works on its own clone, so doc stays unchanged for the next
                // comparison.
                MftDocument widened = doc.Clone();
                Glyph widenedGlyph = widened.Glyphs[215];
                int priorBytesPerRow = widenedGlyph.BytesPerRow;
                // One pixel wider than the current rows can hold: with 1 byte per row the width
                // becomes 9, which needs 2 bytes, so BytesPerRow has to grow.
                EditorForm.ResizeGlyphCanvas(widenedGlyph, priorBytesPerRow * 8 + 1, widenedGlyph.Height + 2);
                if (widenedGlyph.BytesPerRow <= priorBytesPerRow)
                    throw new Exception(name + ": width did not expand physical canvas");
                byte[] rebalanced = widened.Build(true);
                if (rebalanced.Length != doc.OriginalLength)
                    throw new Exception(name + ": rebalance size mismatch");
                MftDocument narrowed = doc.Clone();
                Glyph narrowedGlyph = narrowed.Glyphs[215];
                // Shrinks each dimension by one, clamped so neither drops below 1.
                EditorForm.ResizeGlyphCanvas(narrowedGlyph,
                    Math.Max(1, narrowedGlyph.Width - 1), Math.Max(1, narrowedGlyph.Height - 1));
                byte[] narrowedRebalance = narrowed.Build(true);
                if (narrowedRebalance.Length != doc.OriginalLength)
                    throw new Exception(name + ": smaller rebalance size mismatch");
                // Revalidate the modified font through the same loader used by the editor.
                string reloadPath = Path.GetTempFileName();
                // Load is called only so that an invalid result throws; the finally block removes
                // the temporary file even when it does.
                try {
                    File.WriteAllBytes(reloadPath, rebalanced);
                    MftDocument.Load(reloadPath);
                } finally {
                    File.Delete(reloadPath);
                }
                lines.Add(name + ".mft OK — " + doc.OriginalLength + " bytes");
            }
            File.WriteAllLines(reportPath, lines.ToArray(), System.Text.Encoding.UTF8);
        }

        private static void RunInstallerSelfTest(string fontsDirectory, string temporaryGame, string reportPath) {
            string packs = Path.Combine(temporaryGame, "vpks");
            Directory.CreateDirectory(packs);
            string pack = Path.Combine(packs, "depot_1633_000.vpk");
            string[] names = { "large", "medbold", "medium", "normal", "small", "vlarge" };
            // offsets and sizes line up index by index with names, and each font file must have
            // exactly the listed size.
            long[] offsets = { 66370783L, 66380765L, 66389604L, 93010420L, 93018660L, 93026492L };
            int[] sizes = { 9982, 8839, 9616, 8240, 7832, 13713 };
            using (FileStream stream = new FileStream(pack, FileMode.Create, FileAccess.ReadWrite, FileShare.None)) {
                // The offsets rise in order, so the last offset plus the last size is the end of
                // the furthest font, which makes the file just long enough.
                stream.SetLength(offsets[offsets.Length - 1] + sizes[sizes.Length - 1]);
                for (int index = 0; index < names.Length; index++) {
                    byte[] data = File.ReadAllBytes(Path.Combine(fontsDirectory, names[index] + ".mft"));
                    if (data.Length != sizes[index]) throw new Exception(names[index] + ": unexpected fixture size");
                    stream.Position = offsets[index];
                    stream.Write(data, 0, data.Length);
                }
            }
            var lines = new System.Collections.Generic.List<string>();
            foreach (string name in names) {
                MftDocument document = MftDocument.Load(Path.Combine(fontsDirectory, name + ".mft"));
                // Install returns a backup folder path, and the check requires that folder to hold
                // a copy of the font file.
                string backup = GameFontInstaller.Install(document, name, temporaryGame, true);
                if (!File.Exists(Path.Combine(backup, name + ".mft")))
                    throw new Exception(name + ": backup missing");
                lines.Add(name + ".mft INSTALL OK");
            }
            File.WriteAllLines(reportPath, lines.ToArray(), System.Text.Encoding.UTF8);
        }

        private static void RunUiSelfTest(string outputPath) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (EditorForm form = new EditorForm()) {
                // The bitmap takes the form's size before the form is shown, and the capture
                // covers the whole bitmap.
                using (Bitmap bitmap = new Bitmap(form.Width, form.Height)) {
                    form.Show();
                    // DoEvents handles pending layout and paint messages so the controls are drawn
                    // before the capture.
                    Application.DoEvents();
                    form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                    form.Hide();
                    bitmap.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
        }
    }
}
