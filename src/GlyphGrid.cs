/*
 * Draws one glyph as an enlarged pixel grid, with optional numbered rulers, and lets the user
 * paint it with the mouse. The glyph's bitmap is read and modified directly through the Glyph
 * object passed to SetGlyph, so edits land in the caller's document as they happen. Pressing a
 * mouse button picks the value to paint: set or cleared. Moving with the button held paints that
 * value into every cell it crosses, and releasing the button ends the stroke. Each changed cell
 * raises GlyphChanged. The control resizes itself to fit the glyph whenever the glyph, cell size
 * or ruler setting changes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DisciplesMftEditor
{
    internal sealed class GlyphGrid : Control
    {
        private Glyph glyph;
        private bool locked;
        private bool drawing;
        private bool drawValue;
        private const int RulerSize = 30;
        /// <summary>
        /// Edge length in pixels of one drawn glyph pixel, kept between 12 and 48 by CellSize.
        /// </summary>
        private int cellSize = 30;
        private bool rulersVisible = true;

        public event EventHandler GlyphChanged;

        public GlyphGrid()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(11, 16, 12);
            Cursor = Cursors.Cross;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        public int CellSize
        {
            get { return cellSize; }
            // Values are clamped: 5 becomes 12 and 100 becomes 48. The control is then resized and
            // repainted.
            set { cellSize = Math.Max(12, Math.Min(48, value)); UpdateDimensions(); Invalidate(); }
        }

        public bool RulersVisible
        {
            get { return rulersVisible; }
            set { rulersVisible = value; UpdateDimensions(); Invalidate(); }
        }

        /// <summary>
        /// Grid cells start after the rulers when they are shown. Every pixel-to-cell conversion
        /// subtracts this offset.
        /// </summary>
        private int GridOffset { get { return rulersVisible ? RulerSize : 0; } }

        /// <summary>
        /// When isLocked is true, the glyph is shown but mouse editing is ignored.
        /// </summary>
        public void SetGlyph(Glyph value, bool isLocked)
        {
            glyph = value;
            locked = isLocked;
            UpdateDimensions();
            Invalidate();
        }

        private void UpdateDimensions()
        {
            if (glyph == null) { Size = new Size(200, 200); return; }
            // The width covers every bit in a row (BytesPerRow * 8), not just Width. The extra 1
            // leaves room for the last grid line. For example, BytesPerRow 2, Height 10, cells of
            // 30 with rulers gives 30 + 16*30 + 1 = 511 by 30 + 10*30 + 1 = 331.
            Size = new Size(GridOffset + glyph.BytesPerRow * 8 * cellSize + 1, GridOffset + glyph.Height * cellSize + 1);
        }

        /// <summary>
        /// Rows are stored one after another, BytesPerRow bytes each, with the leftmost pixel in
        /// the highest bit. Out-of-range coordinates read as unset.
        /// </summary>
        private static bool GetPixel(Glyph source, int x, int y)
        {
            if (source == null || x < 0 || y < 0 || y >= source.Height || x >= source.BytesPerRow * 8) return false;
            // For example, x = 10 selects byte y * BytesPerRow + 1 and mask 1 << (7 - 2) = 0x20.
            int index = y * source.BytesPerRow + x / 8;
            int mask = 1 << (7 - (x & 7));
            return (source.Bitmap[index] & mask) != 0;
        }

        /// <summary>
        /// Uses the same bit layout as GetPixel but does no bounds check, so callers must pass
        /// in-range coordinates.
        /// </summary>
        private void SetPixel(int x, int y, bool value)
        {
            int index = y * glyph.BytesPerRow + x / 8;
            int mask = 1 << (7 - (x & 7));
            if (value) glyph.Bitmap[index] = (byte)(glyph.Bitmap[index] | mask);
            else glyph.Bitmap[index] = (byte)(glyph.Bitmap[index] & ~mask);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (glyph == null) return;
            int columns = glyph.BytesPerRow * 8;
            using (var grid = new Pen(Color.FromArgb(140, 146, 140)))
            using (var activeBlank = new SolidBrush(Color.FromArgb(238, 232, 207)))
            using (var paddingBlank = new SolidBrush(Color.FromArgb(198, 198, 184)))
            using (var black = new SolidBrush(Color.FromArgb(15, 21, 16)))
            using (var rulerBack = new SolidBrush(Color.FromArgb(37, 51, 42)))
            using (var rulerText = new SolidBrush(Color.FromArgb(232, 218, 166)))
            using (var rulerFont = new Font("Segoe UI", cellSize < 20 ? 7 : 8, FontStyle.Bold))
            {
                int offset = GridOffset;
                if (rulersVisible)
                {
                    e.Graphics.FillRectangle(rulerBack, 0, 0, Width, RulerSize);
                    e.Graphics.FillRectangle(rulerBack, 0, 0, RulerSize, Height);
                    using (var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    {
                        // Rulers are numbered from 1, while cell coordinates start at 0.
                        for (int column = 0; column < columns; column++)
                            e.Graphics.DrawString((column + 1).ToString(), rulerFont, rulerText, new RectangleF(offset + column * cellSize, 0, cellSize, RulerSize), center);
                        for (int row = 0; row < glyph.Height; row++)
                            e.Graphics.DrawString((row + 1).ToString(), rulerFont, rulerText, new RectangleF(0, offset + row * cellSize, RulerSize, cellSize), center);
                    }
                }
                for (int y = 0; y < glyph.Height; y++)
                {
                    for (int x = 0; x < columns; x++)
                    {
                        var rect = new Rectangle(offset + x * cellSize, offset + y * cellSize, cellSize, cellSize);
                        bool value = GetPixel(glyph, x, y);
                        // Set pixels are dark. Unset pixels left of Width use the light colour,
                        // and the padding bits to the right use a greyer one. Padding cells are
                        // still editable.
                        e.Graphics.FillRectangle(value ? black : x < glyph.Width ? activeBlank : paddingBlank, rect);
                        e.Graphics.DrawRectangle(grid, rect);
                    }
                }
            }
        }

        private void PaintAt(Point point)
        {
            if (glyph == null || locked) return;
            // Integer division truncates toward zero, so a point a few pixels inside the ruler
            // would map to cell 0. The explicit check below rejects those points.
            int x = (point.X - GridOffset) / cellSize;
            int y = (point.Y - GridOffset) / cellSize;
            if (point.X < GridOffset || point.Y < GridOffset) return;
            if (x < 0 || y < 0 || x >= glyph.BytesPerRow * 8 || y >= glyph.Height) return;
            SetPixel(x, y, drawValue);
            // Repaints only the changed cell, one pixel wider and taller so its right and bottom
            // grid lines are redrawn.
            Invalidate(new Rectangle(GridOffset + x * cellSize, GridOffset + y * cellSize, cellSize + 1, cellSize + 1));
            // Raised for every painted cell during a drag, including cells that already had the
            // painted value.
            if (GlyphChanged != null) GlyphChanged(this, EventArgs.Empty);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (glyph == null || locked || e.X < GridOffset || e.Y < GridOffset) return;
            int x = (e.X - GridOffset) / cellSize;
            int y = (e.Y - GridOffset) / cellSize;
            if (x < 0 || y < 0 || x >= glyph.BytesPerRow * 8 || y >= glyph.Height) return;
            // A left click paints the opposite of the clicked pixel, so the stroke either all sets
            // or all clears. A right click always clears.
            drawValue = e.Button != MouseButtons.Right && !GetPixel(glyph, x, y);
            drawing = true;
            // Capturing the mouse keeps move and up events coming even when the pointer leaves the
            // control, so the stroke always ends on release.
            Capture = true;
            PaintAt(e.Location);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (drawing) PaintAt(e.Location);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            drawing = false;
            Capture = false;
        }
    }

    /// <summary>
    /// A slot number paired with display text. ToString returns Text so list controls show it
    /// directly.
    /// </summary>
    internal sealed class SlotItem
    {
        public int Slot;
        public string Text;
        public override string ToString() { return Text; }
    }
}
