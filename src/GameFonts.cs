/*
 * Remembers the game folder between runs, lets the user pick it in a dialog, and installs an
 * edited MFT font into the game's VPK archive by overwriting a fixed byte range in place.
 * AppSettings keeps the path in one text file, and GamePathDialog edits it. GameFontInstaller maps
 * a font name to its offset and length, finds the archive under the chosen folder, and does the
 * replacement. Install reads the current font, rebuilds the edit to the same byte count, checks
 * the protected slots, writes a timestamped backup, then writes and verifies. If the write or the
 * verification throws, it puts the old bytes back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace DisciplesMftEditor
{
    /// <summary>
    /// Stores the game folder as the whole content of one UTF-8 text file under the user's local
    /// application data folder.
    /// </summary>
    internal static class AppSettings
    {
        private static readonly string DirectoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Disciples2MftEditor");
        private static readonly string FilePath = Path.Combine(DirectoryPath, "settings.txt");

        /// <summary>
        /// Returns an empty string, never null, when the file is missing or cannot be read, so
        /// callers only need to test for empty.
        /// </summary>
        public static string LoadGamePath()
        {
            try
            {
                return File.Exists(FilePath) ? File.ReadAllText(FilePath, Encoding.UTF8).Trim() : "";
            }
            catch { return ""; }
        }

        public static void SaveGamePath(string path)
        {
            // The folder may not exist on the first save, and File.WriteAllText does not create
            // it, so it is created first.
            Directory.CreateDirectory(DirectoryPath);
            // A null path is saved as an empty file, which LoadGamePath reads back as an empty
            // string.
            File.WriteAllText(FilePath, path ?? "", Encoding.UTF8);
        }
    }

    /// <summary>
    /// Modal dialog for entering or browsing to the game folder. The caller reads GamePath after
    /// ShowDialog returns OK.
    /// </summary>
    internal sealed class GamePathDialog : Form
    {
        private readonly TextBox pathBox;

        /// <summary>
        /// Strips surrounding spaces and then quotes, so a pasted path such as "C:\Games\X" comes
        /// back without the quote marks.
        /// </summary>
        public string GamePath { get { return pathBox.Text.Trim().Trim('"'); } }

        public GamePathDialog(string currentPath)
        {
            Text = "Налаштування шляху до гри";
            Width = 700;
            Height = 190;
            MinimumSize = new Size(540, 190);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.FromArgb(27, 38, 31);
            ForeColor = Color.White;

            // A single column with three auto-sized rows: the prompt, the path row and the button
            // row.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), RowCount = 3 };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(layout);

            layout.Controls.Add(new Label
            {
                Text = "Вкажіть папку, де встановлено Disciples II Rise of the Elves:",
                AutoSize = true,
                ForeColor = Color.White
            }, 0, 0);

            var pickRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false, Margin = new Padding(0, 10, 0, 10) };
            pathBox = new TextBox { Text = currentPath ?? "", Width = 540 };
            var browse = MakeDialogButton("Огляд…");
            browse.Click += delegate
            {
                using (var dialog = new FolderBrowserDialog())
                {
                    dialog.Description = "Оберіть папку гри Disciples II";
                    // Pre-selects the typed folder only if it exists; otherwise the folder browser
                    // opens at its default location.
                    if (Directory.Exists(pathBox.Text)) dialog.SelectedPath = pathBox.Text;
                    if (dialog.ShowDialog(this) == DialogResult.OK) pathBox.Text = dialog.SelectedPath;
                }
            };
            pickRow.Controls.Add(pathBox);
            pickRow.Controls.Add(browse);
            layout.Controls.Add(pickRow, 0, 1);

            // With right-to-left flow, the first control added (Save) ends up rightmost and Cancel
            // sits to its left.
            var actions = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
            var save = MakeDialogButton("Зберегти");
            // Setting DialogResult on the buttons makes a click close the modal form with that
            // result, without a Click handler.
            save.DialogResult = DialogResult.OK;
            var cancel = MakeDialogButton("Скасувати");
            cancel.DialogResult = DialogResult.Cancel;
            actions.Controls.Add(save);
            actions.Controls.Add(cancel);
            layout.Controls.Add(actions, 0, 2);

            // Enter triggers Save and Escape triggers Cancel.
            AcceptButton = save;
            CancelButton = cancel;
        }

        private Button MakeDialogButton(string text)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                Padding = new Padding(8, 3, 8, 3),
                BackColor = Color.FromArgb(48, 66, 55),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
        }
    }

    /// <summary>
    /// Where one named font lives inside the archive: the byte offset of its MFT data and its exact
    /// length in bytes.
    /// </summary>
    internal sealed class FontSpec
    {
        public string Name;
        public long Offset;
        public int Length;

        public FontSpec(string name, long offset, int length)
        {
            Name = name;
            Offset = offset;
            Length = length;
        }
    }

    internal static class GameFontInstaller
    {
        /// <summary>
        /// Lookups ignore case, so "Small" and "small" resolve to the same entry. Each replacement
        /// must fit exactly into its Length bytes at Offset.
        /// </summary>
        private static readonly Dictionary<string, FontSpec> Specs = new Dictionary<string, FontSpec>(StringComparer.OrdinalIgnoreCase)
        {
            { "large", new FontSpec("large", 66370783, 9982) },
            { "medbold", new FontSpec("medbold", 66380765, 8839) },
            { "medium", new FontSpec("medium", 66389604, 9616) },
            { "normal", new FontSpec("normal", 93010420, 8240) },
            { "small", new FontSpec("small", 93018660, 7832) },
            { "vlarge", new FontSpec("vlarge", 93026492, 13713) }
        };
        /// <summary>
        /// Slots whose glyphs must be identical in the current and the replacement font before
        /// Install writes anything. These are exactly the slots left out of the size-padding list
        /// in MftDocument, so padding alone never changes them.
        /// </summary>
        private static readonly int[] ProtectedSlots = { 0x03, 0x09, 0x0A, 0x0D };

        public static bool IsGameRunning()
        {
            // ProcessName can throw for a process that exits during the scan. The empty catch
            // skips that process, and finally disposes every Process object either way.
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    var name = process.ProcessName.ToLowerInvariant();
                    if (name == "discipl2" || name == "disciples2") return true;
                }
                catch { }
                finally { process.Dispose(); }
            }
            return false;
        }

        /// <summary>
        /// Accepts a bare font name, a name followed by "_" and a suffix, or either of those
        /// prefixed with "current_". For example, "Current_MedBold_v2.mft" becomes
        /// "current_medbold_v2", which starts with "current_medbold_" and gives "medbold". Returns
        /// null when nothing matches, including for names like "largefont" that lack the
        /// underscore.
        /// </summary>
        public static string DetectFontName(string sourceName)
        {
            var lower = Path.GetFileNameWithoutExtension(sourceName ?? "").ToLowerInvariant();
            foreach (var fontName in Specs.Keys)
            {
                if (lower == fontName || lower.StartsWith(fontName + "_") ||
                    lower == "current_" + fontName || lower.StartsWith("current_" + fontName + "_"))
                {
                    return fontName;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first existing archive path, trying the vpks subfolder before the folder
        /// itself, or null if neither exists.
        /// </summary>
        public static string FindArchive(string selectedPath)
        {
            if (string.IsNullOrWhiteSpace(selectedPath)) return null;
            var root = Path.GetFullPath(selectedPath.Trim().Trim('"'));
            var candidates = new[] { Path.Combine(root, "vpks", "depot_1633_000.vpk"), Path.Combine(root, "depot_1633_000.vpk") };
            return candidates.FirstOrDefault(File.Exists);
        }

        public static string Install(MftDocument edited, string fontName, string gamePath, bool skipRunningCheck)
        {
            // Pass skipRunningCheck only when the caller has already checked for the running game
            // itself.
            if (!skipRunningCheck && IsGameRunning()) throw new InvalidOperationException("Гра зараз запущена. Закрийте її перед заміною шрифту.");
            FontSpec spec;
            if (!Specs.TryGetValue(fontName ?? "", out spec)) throw new InvalidOperationException("Не вдалося визначити тип шрифту. Назвіть файл small.mft, normal.mft, medium.mft, medbold.mft, large.mft або vlarge.mft.");
            var archive = FindArchive(gamePath);
            if (archive == null) throw new FileNotFoundException("У вибраній папці не знайдено vpks\\depot_1633_000.vpk. Перевірте шлях до гри.");

            // Reads the current bytes first. They serve as the source for the slot comparison, the
            // backup content and the rollback data.
            var original = new byte[spec.Length];
            // FileShare.ReadWrite lets the read succeed even if another program has the archive
            // open for writing.
            using (var stream = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // An archive too short to contain the range means the fixed offsets do not apply
                // to this file.
                if (stream.Length < spec.Offset + spec.Length) throw new InvalidDataException("Ігровий VPK має невідому версію або пошкоджений.");
                stream.Position = spec.Offset;
                if (stream.Read(original, 0, original.Length) != original.Length) throw new EndOfStreamException("Не вдалося прочитати активний шрифт із VPK.");
            }

            // Parsing the bytes read from the archive throws if they are not a well-formed MFT,
            // which stops the install before any write.
            var oldDocument = MftDocument.LoadBytes(original, fontName + ".mft");
            // BuildToSize pads the unused slots so the output is exactly spec.Length bytes. This
            // way, the overwrite leaves every other byte of the archive where it was.
            var replacement = edited.BuildToSize(spec.Length);
            var replacementDocument = MftDocument.LoadBytes(replacement, fontName + ".mft");
            // Compares each protected slot field by field. A single changed pixel or metric
            // cancels the install.
            foreach (int slot in ProtectedSlots)
            {
                if (!GlyphEquals(oldDocument.Glyphs[slot], replacementDocument.Glyphs[slot])) throw new InvalidOperationException("Керівний слот " + slot.ToString("X2") + " відрізняється від активного шрифту. Встановлення скасовано.");
            }

            var directory = Path.GetDirectoryName(archive);
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // Each install gets its own folder named with the font and the local time to the
            // second, next to the archive.
            var backupDirectory = Path.Combine(directory, "ua_font_backups", fontName + "_" + stamp);
            Directory.CreateDirectory(backupDirectory);
            File.WriteAllBytes(Path.Combine(backupDirectory, fontName + ".mft"), original);
            // The info file records the archive path, offset, length and the SHA-256 of the bytes
            // before and after, which is enough to locate and check the range when restoring from
            // the backup by hand.
            File.WriteAllText(Path.Combine(backupDirectory, "restore_info.txt"), "Архів: " + archive + Environment.NewLine + "Шрифт: " + fontName + Environment.NewLine + "Зміщення: " + spec.Offset + Environment.NewLine + "Довжина: " + spec.Length + Environment.NewLine + "SHA-256 до: " + Hash(original) + Environment.NewLine + "SHA-256 після: " + Hash(replacement) + Environment.NewLine, Encoding.UTF8);

            try
            {
                // FileShare.Read lets other readers keep the archive open during the write but
                // refuses other writers.
                using (var stream = new FileStream(archive, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    stream.Position = spec.Offset;
                    stream.Write(replacement, 0, replacement.Length);
                    stream.Flush();
                }
                var verify = new byte[spec.Length];
                using (var stream = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    stream.Position = spec.Offset;
                    // Reads the range back and requires a byte-for-byte match with what was
                    // written.
                    if (stream.Read(verify, 0, verify.Length) != verify.Length || !verify.SequenceEqual(replacement)) throw new IOException("Перевірка запису не пройдена.");
                }
                // A final parse of the written bytes; a parse failure also goes to the rollback
                // below.
                MftDocument.LoadBytes(verify, fontName + ".mft");
            }
            catch
            {
                // Writes the saved original bytes back over the same range, then rethrows the
                // first error.
                using (var stream = new FileStream(archive, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    stream.Position = spec.Offset;
                    stream.Write(original, 0, original.Length);
                    stream.Flush();
                }
                throw;
            }
            return backupDirectory;
        }

        private static bool GlyphEquals(Glyph a, Glyph b)
        {
            // Equal only when the unknown byte, all four metrics and every bitmap byte match.
            return a.Unknown == b.Unknown && a.Width == b.Width && a.Height == b.Height && a.Advance == b.Advance && a.BytesPerRow == b.BytesPerRow && a.Bitmap.SequenceEqual(b.Bitmap);
        }

        private static string Hash(byte[] bytes)
        {
            // Gives 64 lowercase hex characters, with no separators.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }
}
