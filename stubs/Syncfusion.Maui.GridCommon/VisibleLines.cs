// Stand-in for the Syncfusion.Maui.GridCommon package, which no registry here serves.
using System;
using System.Collections.Generic;
using Syncfusion.Maui.GridCommon.Utility;

namespace Syncfusion.Maui.GridCommon.ScrollAxis
{
    /// <summary>
    /// A line shown in the view port: its index, its top relative to the view port and its size.
    /// </summary>
    public class VisibleLineInfo
    {
        public VisibleLineInfo(int lineIndex, double origin, double size, double clippedCornerExtent)
        {
            this.LineIndex = lineIndex;
            this.Origin = origin;
            this.Size = size;
            this.ClippedCornerExtent = clippedCornerExtent;
        }

        public int LineIndex { get; }

        public double Origin { get; }

        public double Size { get; }

        /// <summary>
        /// Gets the part of the line that lies past the end of the view port.
        /// </summary>
        public double ClippedCornerExtent { get; }

        public double Corner => this.Origin + this.Size;
    }

    /// <summary>
    /// The lines shown in a view port, in order.
    /// </summary>
    public class VisibleLinesCollection : List<VisibleLineInfo>
    {
        /// <summary>
        /// Computes the lines that a view port of the given size shows at the given scroll offset.
        /// </summary>
        public VisibleLinesCollection(LineSizeList lines, double scrollOffset, double viewSize)
        {
            double start = 0;
            for (int i = 0; i < lines.LineCount && start - scrollOffset < viewSize; i++)
            {
                double size = lines[i];
                double origin = start - scrollOffset;
                if (origin + size > 0 && size > 0)
                {
                    this.Add(new VisibleLineInfo(i, origin, size, Math.Max(0, origin + size - viewSize)));
                }

                start += size;
            }
        }

        public int FirstBodyVisibleIndex => 0;

        public int LastBodyVisibleIndex => Math.Max(0, this.Count - 1);

        public VisibleLineInfo? GetVisibleLineAtLineIndex(int lineIndex)
        {
            return this.Find(line => line.LineIndex == lineIndex);
        }
    }

    /// <summary>
    /// The sizes of a run of lines; lines that were never given a size have the default size.
    /// </summary>
    public class LineSizeList
    {
        private readonly List<double> sizes = new List<double>();

        private int suspendCount;

        public LineSizeList(double defaultLineSize)
        {
            this.DefaultLineSize = defaultLineSize;
        }

        /// <summary>
        /// Raised when sizes change and updates are not suspended.
        /// </summary>
        public event EventHandler? Changed;

        public double DefaultLineSize { get; set; }

        public int LineCount
        {
            get => this.sizes.Count;
            set
            {
                if (value < this.sizes.Count)
                {
                    this.sizes.RemoveRange(value, this.sizes.Count - value);
                }

                while (this.sizes.Count < value)
                {
                    this.sizes.Add(this.DefaultLineSize);
                }

                this.OnChanged();
            }
        }

        public double TotalExtent
        {
            get
            {
                double total = 0;
                foreach (var size in this.sizes)
                {
                    total += size;
                }

                return total;
            }
        }

        public double this[int index] => index >= 0 && index < this.sizes.Count ? this.sizes[index] : this.DefaultLineSize;

        /// <summary>
        /// Gets the distance from the first line to the top of the given line.
        /// </summary>
        public double GetCumulatedOrigin(int index)
        {
            double total = 0;
            for (int i = 0; i < index && i < this.sizes.Count; i++)
            {
                total += this.sizes[i];
            }

            return total;
        }

        public void SetRange(int from, int to, double size)
        {
            for (int i = Math.Max(0, from); i <= to && i < this.sizes.Count; i++)
            {
                this.sizes[i] = size;
            }

            this.OnChanged();
        }

        /// <summary>
        /// Gives every line the default size.
        /// </summary>
        public void ResetSizes()
        {
            this.SetRange(0, this.sizes.Count - 1, this.DefaultLineSize);
        }

        public void InsertLines(int index, int count)
        {
            index = Math.Clamp(index, 0, this.sizes.Count);
            for (int i = 0; i < count; i++)
            {
                this.sizes.Insert(index, this.DefaultLineSize);
            }

            this.OnChanged();
        }

        public void RemoveLines(int index, int count)
        {
            if (index < 0 || index >= this.sizes.Count)
            {
                return;
            }

            this.sizes.RemoveRange(index, Math.Min(count, this.sizes.Count - index));
            this.OnChanged();
        }

        public void SuspendUpdates()
        {
            this.suspendCount++;
        }

        public void ResumeUpdates()
        {
            if (this.suspendCount > 0 && --this.suspendCount == 0)
            {
                this.OnChanged();
            }
        }

        private void OnChanged()
        {
            if (this.suspendCount == 0)
            {
                this.Changed?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// A scrollable axis over a list of line sizes: it knows the view port size and the scroll
    /// offset, and from them which lines are shown where.
    /// </summary>
    public class LineScrollAxis
    {
        private VisibleLinesCollection? visibleLines;

        public LineScrollAxis(LineSizeList lines)
        {
            this.Lines = lines;
            this.Lines.Changed += (s, e) => this.visibleLines = null;
        }

        public LineSizeList Lines { get; }

        /// <summary>
        /// Gets or sets the scroll offset.
        /// </summary>
        public double Value
        {
            get => this.value;
            set
            {
                this.value = value;
                this.visibleLines = null;
            }
        }

        /// <summary>
        /// Gets or sets the size of the view port.
        /// </summary>
        public double RenderSize
        {
            get => this.renderSize;
            set
            {
                this.renderSize = value;
                this.visibleLines = null;
            }
        }

        public VisibleLineInfo? LastBodyVisibleLine
        {
            get
            {
                var lines = this.GetVisibleLines();
                return lines.Count > 0 ? lines[lines.LastBodyVisibleIndex] : null;
            }
        }

        private double value;

        private double renderSize;

        public VisibleLinesCollection GetVisibleLines()
        {
            return this.visibleLines ??= new VisibleLinesCollection(this.Lines, this.Value, this.RenderSize);
        }

        public VisibleLineInfo? GetVisibleLineAtLineIndex(int lineIndex)
        {
            return this.GetVisibleLines().GetVisibleLineAtLineIndex(lineIndex);
        }

        /// <summary>
        /// Gets the line under a point of the view port, or null.
        /// </summary>
        /// <param name="point">The distance from the top of the view port.</param>
        /// <param name="allowOutside">Whether a point past the last line gives the last line.</param>
        /// <param name="isRightToLeft">Not used on a vertical axis.</param>
        public VisibleLineInfo? GetVisibleLineAtPoint(double point, bool allowOutside, bool isRightToLeft)
        {
            var lines = this.GetVisibleLines();
            var line = lines.Find(l => point >= l.Origin && point < l.Corner);
            if (line == null && allowOutside && lines.Count > 0 && point >= lines[lines.Count - 1].Corner)
            {
                line = lines[lines.Count - 1];
            }

            return line;
        }

        /// <summary>
        /// Gets the part of the view port that the given lines cover.
        /// </summary>
        public DoubleSpan GetVisibleLinesClipPoints(int firstIndex, int lastIndex)
        {
            var first = this.GetVisibleLineAtLineIndex(firstIndex);
            var last = this.GetVisibleLineAtLineIndex(lastIndex);
            if (first == null || last == null)
            {
                return new DoubleSpan(0, 0);
            }

            return new DoubleSpan(Math.Max(0, first.Origin), Math.Min(this.RenderSize, last.Corner));
        }
    }
}
