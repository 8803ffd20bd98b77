/*
 * Reads, copies and writes MFT font files made of a header prefix followed by 255 glyph records
 * for slots 1 to 255. LoadBytes checks the header and every record strictly and rejects leftover
 * bytes. Edits work on Glyph objects, and Build writes them back in the same layout. When the
 * output must keep a given byte count, Build first clones the document and resizes the zeroed
 * bitmaps of a fixed set of low slots until the total matches. The edited document itself is never
 * changed by building.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DisciplesMftEditor
{
    /// <summary>
    /// One glyph record: an uninterpreted leading byte, the drawn width, the height, the advance,
    /// the row stride in bytes, and Height * BytesPerRow bitmap bytes.
    /// </summary>
    internal sealed class Glyph
    {
        public byte Unknown;
        public int Width;
        public int Height;
        public int Advance;
        public int BytesPerRow;
        public byte[] Bitmap;

        /// <summary>
        /// The bitmap array is copied, so editing the clone never touches the source glyph.
        /// </summary>
        public Glyph Clone()
        {
            return new Glyph
            {
                Unknown = Unknown,
                Width = Width,
                Height = Height,
                Advance = Advance,
                BytesPerRow = BytesPerRow,
                Bitmap = (byte[])Bitmap.Clone()
            };
        }
    }

    internal sealed class MftDocument
    {
        /// <summary>
        /// All bytes before the first glyph record, kept verbatim and written back unchanged.
        /// </summary>
        public byte[] Prefix;
        /// <summary>
        /// Indexed by slot number. Index 0 is never filled, since records start at slot 1.
        /// </summary>
        public Glyph[] Glyphs;
        /// <summary>
        /// The byte count a size-preserving build must produce. Load sets it to the input length,
        /// and BuildToSize replaces it.
        /// </summary>
        public int OriginalLength;
        public string SourceName;

        public static MftDocument Load(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            return LoadBytes(data, Path.GetFileName(path));
        }

        public static MftDocument LoadBytes(byte[] data, string sourceName)
        {
            // Requires "MFT" followed by a zero byte and at least 32 bytes in total.
            if (data.Length < 32 || data[0] != (byte)'M' || data[1] != (byte)'F' || data[2] != (byte)'T' || data[3] != 0)
                throw new InvalidDataException("Це не файл MFT.");

            // A 32-bit length at offset 8 sets the size of the prefix. The checked cast throws
            // OverflowException for values above int.MaxValue. With a length of 0, the prefix is
            // 12 + 0 + 13 = 25 bytes.
            int previewLength = checked((int)BitConverter.ToUInt32(data, 8));
            int position = checked(12 + previewLength + 13);
            if (position >= data.Length) throw new InvalidDataException("Пошкоджений заголовок MFT.");

            var document = new MftDocument();
            document.Prefix = data.Take(position).ToArray();
            document.Glyphs = new Glyph[256];
            document.OriginalLength = data.Length;
            document.SourceName = sourceName;

            for (int slot = 1; slot <= 0xFF; slot++)
            {
                // Each record starts with a 17-byte header: one byte plus four 32-bit values.
                if (position + 17 > data.Length) throw new InvalidDataException("Обрізаний слот " + slot.ToString("X2"));
                var glyph = new Glyph();
                glyph.Unknown = data[position++];
                glyph.Width = checked((int)BitConverter.ToUInt32(data, position)); position += 4;
                glyph.Height = checked((int)BitConverter.ToUInt32(data, position)); position += 4;
                glyph.Advance = checked((int)BitConverter.ToUInt32(data, position)); position += 4;
                glyph.BytesPerRow = checked((int)BitConverter.ToUInt32(data, position)); position += 4;

                // Width must fit within the row's bits, and Height is limited to 1..128. The
                // padding code in RebalanceToOriginalSize keeps to these same limits.
                if (glyph.BytesPerRow <= 0 || glyph.Width <= 0 || glyph.Width > glyph.BytesPerRow * 8 || glyph.Height <= 0 || glyph.Height > 128)
                    throw new InvalidDataException("Некоректні метрики у слоті " + slot.ToString("X2"));
                int size = checked(glyph.Height * glyph.BytesPerRow);
                if (position + size > data.Length) throw new InvalidDataException("Обрізане зображення у слоті " + slot.ToString("X2"));
                glyph.Bitmap = new byte[size];
                Buffer.BlockCopy(data, position, glyph.Bitmap, 0, size);
                position += size;
                document.Glyphs[slot] = glyph;
            }
            // The glyph table must end exactly at the end of the data.
            if (position != data.Length) throw new InvalidDataException("Після таблиці гліфів залишилися зайві байти: " + (data.Length - position));
            return document;
        }

        /// <summary>
        /// Deep copy, so size padding can rewrite slots without changing the edited document.
        /// </summary>
        public MftDocument Clone()
        {
            var document = new MftDocument();
            document.Prefix = (byte[])Prefix.Clone();
            document.Glyphs = new Glyph[256];
            for (int slot = 1; slot <= 0xFF; slot++) document.Glyphs[slot] = Glyphs[slot].Clone();
            document.OriginalLength = OriginalLength;
            document.SourceName = SourceName;
            return document;
        }

        public int SerializedSize()
        {
            int size = Prefix.Length;
            // Each slot costs its 17-byte header plus Height * BytesPerRow bitmap bytes.
            for (int slot = 1; slot <= 0xFF; slot++) size = checked(size + 17 + Glyphs[slot].Height * Glyphs[slot].BytesPerRow);
            return size;
        }

        private static bool IsBlank(Glyph glyph)
        {
            for (int i = 0; i < glyph.Bitmap.Length; i++) if (glyph.Bitmap[i] != 0) return false;
            return true;
        }

        /// <summary>
        /// Makes the serialized size equal OriginalLength by replacing the listed slots with
        /// 1-pixel-wide, all-zero glyphs whose heights absorb the difference. Any content in those
        /// slots is lost in the copy.
        /// </summary>
        private void RebalanceToOriginalSize()
        {
            int[] unusedSlots = { 0x01, 0x02, 0x04, 0x05, 0x06, 0x07, 0x08, 0x0B, 0x0C, 0x0E, 0x0F, 0x10, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18, 0x19, 0x1A, 0x1B, 0x1C, 0x1D, 0x1E, 0x1F };
            var candidates = new List<Glyph>();
            int candidateBytes = 0;
            for (int i = 0; i < unusedSlots.Length; i++)
            {
                Glyph glyph = Glyphs[unusedSlots[i]];
                candidates.Add(glyph);
                candidateBytes += glyph.Bitmap.Length;
            }
            if (candidates.Count == 0) throw new InvalidOperationException("Немає порожніх службових слотів для вирівнювання розміру.");
            // Everything except the candidates' bitmap bytes is fixed, including their 17-byte
            // headers. What remains of OriginalLength is shared among their bitmaps.
            int fixedBytes = SerializedSize() - candidateBytes;
            int available = OriginalLength - fixedBytes;
            // Each candidate needs at least 1 byte (height 1) and can take at most 128, so 27
            // slots can absorb 27 to 3456 bytes.
            if (available < candidates.Count) throw new InvalidOperationException("Не вистачає порожніх службових байтів: потрібно звільнити ще " + (candidates.Count - available) + " байт.");
            if (available > candidates.Count * 128) throw new InvalidOperationException("Потрібно додати забагато службових байтів для формату MFT.");
            int remaining = available;
            for (int i = 0; i < candidates.Count; i++)
            {
                Glyph glyph = candidates[i];
                int reserveForLater = candidates.Count - i - 1;
                // Fills greedily up to 128 while leaving 1 byte for each later slot. For example,
                // 200 bytes over 27 slots gives 128, then 47, then 25 slots of 1.
                int height = Math.Min(128, remaining - reserveForLater);
                glyph.Width = 1;
                glyph.BytesPerRow = 1;
                glyph.Height = height;
                glyph.Bitmap = new byte[height];
                remaining -= height;
            }
            if (SerializedSize() != OriginalLength) throw new InvalidOperationException("Внутрішня помилка вирівнювання розміру MFT.");
        }

        public byte[] Build(bool preserveSize)
        {
            // Builds from a clone so padding never alters this document.
            var copy = Clone();
            if (preserveSize) copy.RebalanceToOriginalSize();
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                // BinaryWriter writes the uint fields little-endian, four bytes each, matching the
                // 17-byte record header.
                writer.Write(copy.Prefix);
                for (int slot = 1; slot <= 0xFF; slot++)
                {
                    Glyph glyph = copy.Glyphs[slot];
                    writer.Write(glyph.Unknown);
                    writer.Write((uint)glyph.Width);
                    writer.Write((uint)glyph.Height);
                    writer.Write((uint)glyph.Advance);
                    writer.Write((uint)glyph.BytesPerRow);
                    writer.Write(glyph.Bitmap);
                }
                byte[] result = stream.ToArray();
                if (preserveSize && result.Length != OriginalLength) throw new InvalidOperationException("Не вдалося зберегти початковий розмір файлу.");
                return result;
            }
        }

        /// <summary>
        /// Builds a size-preserving copy sized to targetLength instead of this document's own
        /// original length.
        /// </summary>
        public byte[] BuildToSize(int targetLength)
        {
            var copy = Clone();
            copy.OriginalLength = targetLength;
            return copy.Build(true);
        }
    }
}
