/*
 * Renders one horizontal strip of a drum pattern editor in one of three modes: a playhead ruler
 * (IsPlayHeadView), a header with bar and beat labels (IsHeader), or a beat track with a slot grid
 * and notes. Draw first works out a window of bars from BarWindowFrom, NumberOfBars and
 * MaxRenderBars and a pixels-per-tick scale. It then shades the background by accent group or
 * alternate beat, and branches to the mode-specific drawing. Setting GridMode resyncs TicksPerBeat
 * and BeatsPerBar and clears the cached accent boundaries. Notes are read through a copy taken
 * under NotesLock, and any exception in Draw is logged rather than rethrown.
 */
using RC600_Editor.RCDrummer.Classes;
using RC600_Editor.Services;
using System.Collections.ObjectModel;

namespace RC600_Editor.RCDrummer.Views
{
    public class DrumTrackDrawable : IDrawable
    {
        // Drawing surface background color
        public Color BackgroundColor { get; set; } = Colors.Black;

        // Bar line color (strongest)
        public Color BarLineColor { get; set; } = Colors.White;

        // Major tick color
        public Color MajorTickColor { get; set; } = Colors.LightGray;

        // Minor tick color
        public Color MinorTickColor { get; set; } = Colors.Gray;

        public Color NoteFillColor { get; set; } = Colors.Cyan;
        public Color BottomSeparatorColor { get; set; } = Colors.LightGray;
        public Color VelocityValueColor { get; set; } = Colors.White;
        public Color PlaybackLineColor { get; set; } = Colors.LimeGreen;

        /// <summary>Colour of the vertical accent-group boundary lines.</summary>
        public Color AccentGroupLineColor { get; set; } = Color.FromRgba(255, 165, 0, 180);

        /// <summary>
        /// Whether to draw accent-group boundaries from the time signature's BarAccentPattern.
        /// </summary>
        public bool ShowAccentGroups { get; set; } = true;

        /// <summary>
        /// Draw never enumerates this collection directly; it copies it while holding NotesLock, so
        /// the lock only protects against changes made under that same lock.
        /// </summary>
        public ObservableCollection<RcMidiNote> Notes = new();
        internal readonly object NotesLock = new();
        /// <summary>
        /// TicksPerBeat and BeatsPerBar drive every tick-to-pixel calculation; if either is zero or
        /// negative, Draw stops after filling the background.
        /// </summary>
        public int TicksPerBeat = 96;
        public int BeatsPerBar = 4;
        /// <summary>
        /// A value of zero or less also makes Draw stop after the background fill.
        /// </summary>
        public int NumberOfBars = 4;          // Total number of bars in the pattern
        /// <summary>
        /// Clamped in Draw to a valid bar, but used unclamped for the "bars before/after" summary
        /// text.
        /// </summary>
        public int BarWindowFrom = 1;         // First bar of the visible window (1-based)
        public int GrooveLevel = 0;
        /// <summary>
        /// Caps the bars in one window; when NumberOfBars exceeds it, the ruler also drops the "Bar
        /// " label prefix.
        /// </summary>
        public int MaxRenderBars = 16;        // Maximum number of bars to draw at one time

        /// <summary>
        /// The canonical grid mode. When set, overrides TicksPerBeat and BeatsPerBar
        /// with values derived from the mode.
        /// </summary>
        public GridMode? GridMode
        {
            get => _gridMode;
            internal set
            {
                _gridMode = value;
                // Assigning null leaves TicksPerBeat, BeatsPerBar and the boundary cache as they
                // were; Draw then falls back to its default slot counts.
                if (_gridMode != null)
                {
                    // Keep the fields in sync for any code still reading them directly
                    TicksPerBeat = _gridMode.TicksPerBeat;
                    BeatsPerBar = _gridMode.TimeSignatureInfo.BeatsPerBar;
                    // The cached slot set depends on the mode's TimeSignatureInfo and
                    // TicksPerSlot, so a new mode must rebuild it.
                    _accentGroupBoundaries = null; // invalidate cached boundaries
                }
            }
        }
        private GridMode? _gridMode;
        /// <summary>
        /// Null means not yet computed; it is filled lazily by GetAccentGroupSlotBoundaries.
        /// </summary>
        private HashSet<int>? _accentGroupBoundaries;

        /// <summary>
        /// Moves each channel toward 1 by fraction f, keeping alpha; e.g. red 0.4 with f 0.25
        /// becomes 0.4 + 0.6 × 0.25 = 0.55.
        /// </summary>
        private static Color Lighten(Color c, float f) =>
            Color.FromRgba(c.Red + (1 - c.Red) * f, c.Green + (1 - c.Green) * f, c.Blue + (1 - c.Blue) * f, c.Alpha);
        /// <summary>
        /// Scales each channel toward 0 by fraction f, keeping alpha; e.g. 0.8 with f 0.25 becomes
        /// 0.6.
        /// </summary>
        private static Color Darken(Color c, float f) =>
            Color.FromRgba(c.Red * (1 - f), c.Green * (1 - f), c.Blue * (1 - f), c.Alpha);

        /// <summary>
        /// The playhead branch in Draw runs and returns before the header branch, so if both flags
        /// are set the ruler is drawn.
        /// </summary>
        public bool IsHeader { get; set; }
        public bool IsPlayHeadView { get; set; }
        public bool EditMode { get; set; }
        public bool ShowPlaybackLine { get; set; }
        public bool ShowVelocityOverlay { get; set; }
        public bool ShowVelocityValue { get; set; }
        public bool ShowBottomSeparator { get; set; }
        /// <summary>
        /// An absolute tick across the whole pattern; Draw subtracts the window's start tick before
        /// scaling it to pixels.
        /// </summary>
        public int PlaybackLinePosition;
        /// <summary>
        /// Notes are bottom-aligned, so this sets how far up from the strip's bottom edge they
        /// reach.
        /// </summary>
        public float NoteHeight = 24f;
        public int NoteValue;
        public int Velocity;
        public float BarWidth = 384f; // default: 4/4 at 96PPQ
        public float BottomSeparatorThickness = 2f;
        public float PlaybackLineThickness = 2f;
        /// <summary>
        /// Matched by reference, not by value, when deciding which note gets the yellow border.
        /// </summary>
        public RcMidiNote? SelectedNote;
        public Color SelectedBackgroundColor = Colors.DodgerBlue;
        /// <summary>
        /// SelectionFromBeat and SelectionToBeat are inclusive 1-based global beat numbers; a
        /// ToBeat of zero or less, or one below FromBeat, means nothing is selected.
        /// </summary>
        public int SelectionFromBeat;
        public int SelectionToBeat;

        /// <summary>
        /// Returns the slot indices that are accent group boundaries within a bar,
        /// derived from the time signature's BarAccentPattern.
        /// Returns empty if no accent grouping is configured.
        /// </summary>
        private HashSet<int> GetAccentGroupSlotBoundaries()
        {
            // The set is built once and reused on every redraw until the GridMode setter clears
            // it.
            if (_accentGroupBoundaries != null) return _accentGroupBoundaries;
            _accentGroupBoundaries = new HashSet<int>();

            var tsi = GridMode?.TimeSignatureInfo;
            // At least two groups are needed, because a single group has no boundary inside the
            // bar.
            if (tsi?.BarAccentPattern is not { Count: > 1 } pattern) return _accentGroupBoundaries;
            // If every group is one unit or shorter, no grouping is shown.
            if (!pattern.Any(p => p > 1)) return _accentGroupBoundaries; // no accents → no boundaries

            // Pattern entries count display units, so they are converted to ticks and then to grid
            // slots.
            int displayUnitTicks = tsi.DisplayUnitTicks;
            int ticksPerSlot = GridMode!.TicksPerSlot;

            int ticksSoFar = 0;
            // The last group is skipped because its end coincides with the bar line. Example:
            // pattern [3,2,2], 48 ticks per display unit, 6 ticks per slot gives boundaries after
            // 3 units (144 ticks, slot 24) and after 5 units (240 ticks, slot 40).
            for (int i = 0; i < pattern.Count - 1; i++)
            {
                ticksSoFar += pattern[i];
                int absoluteTick = ticksSoFar * displayUnitTicks;
                // Integer division floors, so a boundary falling between slots lands on the
                // earlier slot.
                int slotIndex = absoluteTick / ticksPerSlot;
                _accentGroupBoundaries.Add(slotIndex);
            }
            return _accentGroupBoundaries;
        }

        /// <summary>
        /// Fills the block with the given colour darkened by 25% and centres white text on it;
        /// Save/RestoreState keeps the caller's canvas settings intact.
        /// </summary>
        public static void DrawSummaryBlock(ICanvas canvas, RectF r, string txt, Color bg)
        {
            canvas.SaveState();
            canvas.FillColor = Darken(bg, 0.25f);
            canvas.FillRectangle(r);
            canvas.FontColor = Colors.White;
            canvas.DrawString(txt, r.X, r.Y, r.Width, r.Height, HorizontalAlignment.Center, VerticalAlignment.Center);
            canvas.RestoreState();
        }

        /// <summary>
        /// Draws a full-height vertical line with 6-pixel serifs at top and bottom that point into
        /// the visible window: right for a left bracket, left for a right one.
        /// </summary>
        public static void DrawWindowBracket(ICanvas canvas, float x, float height, bool left, Color color)
        {
            canvas.SaveState();
            canvas.StrokeColor = color;
            canvas.StrokeSize = 2;
            canvas.DrawLine(x, 0, x, height);
            if (left)
            {
                canvas.DrawLine(x, 0, x + 6, 0);
                canvas.DrawLine(x, height, x + 6, height);
            }
            else
            {
                canvas.DrawLine(x, 0, x - 6, 0);
                canvas.DrawLine(x, height, x - 6, height);
            }
            canvas.RestoreState();
        }

        /// <summary>
        /// The tick-to-pixel mapping is x = startOffset + (tick − absoluteStartTick) × tickW.
        /// startOffset is non-zero only in ruler view when earlier bars exist.
        /// </summary>
        public void Draw(ICanvas canvas, RectF rect)
        {
            try
            {
                // The background is filled before the validity checks, so an invalid configuration
                // still leaves a cleared strip.
                canvas.FillColor = BackgroundColor;
                canvas.FillRectangle(rect);

                if (!IsHeader && !IsPlayHeadView)
                {
                    // A 10% alpha tint of the note colour marks beat tracks apart from the ruler
                    // and header strips.
                    canvas.FillColor = NoteFillColor.WithAlpha(0.1f); // Set the fill color of note
                    canvas.FillRectangle(rect);
                }

                if (TicksPerBeat <= 0 || BeatsPerBar <= 0 || NumberOfBars <= 0) return;
                if (rect.Width <= 0 || rect.Height <= 0)
                {
                    CommonObjectService.LogWarning($"DrumTrackDrawable.Draw: invalid drawing rect {rect}");
                    return;
                }

                // Defaults when GridMode is null: 6 ticks per slot and 16 slots per beat (6 × 16 =
                // 96, matching the default TicksPerBeat), with major groups of 4 slots.
                int ticksPerSlot      = GridMode?.TicksPerSlot      ?? 6;
                int slotsPerBeat      = GridMode?.SlotsPerBeat      ?? 16;
                int slotsPerBar       = GridMode?.SlotsPerBar       ?? slotsPerBeat * BeatsPerBar;
                int slotsPerMajorGroup = GridMode?.SlotsPerMajorGroup ?? 4;
                int majorGroupsPerBeat = GridMode?.MajorGroupsPerBeat ?? 4;

                // ── Window geometry ────────────────────────────────────────────
                // BarWindowFrom is 1-based. Clamp to [0, NumberOfBars-1].
                int startBar = Math.Clamp(BarWindowFrom - 1, 0, NumberOfBars - 1);
                // Example: 20 bars, BarWindowFrom 9, MaxRenderBars 16 gives startBar 8 and
                // barsToDraw min(16, 12) = 12.
                int barsToDraw = Math.Min(MaxRenderBars, NumberOfBars - startBar);
                // absoluteStartTick = global tick offset of the first visible bar
                int absoluteStartTick = startBar * BeatsPerBar * TicksPerBeat;
                int windowTotalTicks = TicksPerBeat * BeatsPerBar * barsToDraw;

                bool hasBarsBefore = BarWindowFrom > 1;
                // Example: 20 bars starting at bar 1 with a cap of 16 gives 20 > 16, so the ruler
                // shows a trailing "17 to 20" block.
                bool hasBarsAfter = NumberOfBars > BarWindowFrom + MaxRenderBars - 1;
                // Each summary block takes 15% of the width, but only in ruler view; the other
                // views keep startOffset 0 and the full width.
                float summaryW = rect.Width * 0.15f;
                float startOffset = (IsPlayHeadView && hasBarsBefore) ? summaryW : 0;
                float endTrim    = (IsPlayHeadView && hasBarsAfter)  ? summaryW : 0;
                float drawWidth = rect.Width - startOffset - endTrim;

                // Example: 768 px across two 4/4 bars of 384 ticks gives 1 px per tick.
                float tickW = drawWidth / windowTotalTicks;

                // ── Accent group boundaries (slot indices from time signature) ─
                var accentBoundaries = ShowAccentGroups
                    ? GetAccentGroupSlotBoundaries()
                    : new HashSet<int>();
                bool hasAccentBounds = accentBoundaries.Count > 0;

                // ── Accent group background tint (bar + beat tracks only) ─────
                // Tints alternating groups within each bar for visual clarity.
                // Drawn before grid lines so lines show through.
                if (hasAccentBounds && !IsPlayHeadView && !IsHeader)
                {
                    var accentTint = Darken(BackgroundColor, 0.12f);
                    int displayUnitTicks = GridMode?.TimeSignatureInfo?.DisplayUnitTicks ?? 96;
                    var barAccentPattern = GridMode?.TimeSignatureInfo?.BarAccentPattern;

                    if (barAccentPattern is not null)
                    {
                        for (int i = 0; i < barsToDraw; i++)
                        {
                            // groupTickAccum counts display units, not ticks, despite its name; it
                            // is multiplied by displayUnitTicks for the x position.
                            int groupTickAccum = 0;
                            // Tinting starts with the second group and alternates, so with pattern
                            // [3,2,2] only the middle group is darkened.
                            bool tintGroup = false;
                            foreach (int units in barAccentPattern)
                            {
                                if (tintGroup)
                                {
                                    int groupTicks = units * displayUnitTicks;
                                    // x is the bar's start tick plus the accumulated units
                                    // converted to ticks, scaled by tickW and shifted by
                                    // startOffset.
                                    float groupStartX = startOffset + (i * TicksPerBeat * BeatsPerBar + groupTickAccum * displayUnitTicks) * tickW;
                                    float groupWidth = groupTicks * tickW;
                                    canvas.FillColor = accentTint;
                                    canvas.FillRectangle(groupStartX, rect.Top, groupWidth, rect.Height);
                                }
                                groupTickAccum += units;
                                tintGroup = !tintGroup;
                            }
                        }
                    }
                }
                else
                {
                    // ── Alternating beat shading ──────────────────────────────
                    float beatWidth = TicksPerBeat * tickW;
                    var beatTint = Darken(BackgroundColor, 0.15f);
                    // Parity uses the global beat index, so the shading stays in step when the
                    // window scrolls. Example: startBar 1 in 4/4 makes the first visible beat
                    // global 4 (unshaded) and the next one shaded.
                    int firstGlobalBeat = startBar * BeatsPerBar;
                    int visibleBeats = BeatsPerBar * barsToDraw;
                    for (int b = 0; b < visibleBeats; b++)
                    {
                        int globalBeat = firstGlobalBeat + b;
                        float beatX = startOffset + b * beatWidth;
                        if (globalBeat % 2 == 1)
                        {
                            canvas.FillColor = beatTint;
                            canvas.FillRectangle(beatX, rect.Top, beatWidth, rect.Height);
                        }
                    }
                }

                // ── Playhead ruler: bar numbers, summary blocks, play line ─────
                if (IsPlayHeadView)
                {
                    canvas.FontSize = 12;
                    canvas.FontColor = Colors.White;
                    float barTicks = TicksPerBeat * BeatsPerBar;
                    // With more bars than one window holds, labels are shortened to bare numbers
                    // to fit narrower bars.
                    string barPrefix = NumberOfBars > MaxRenderBars ? string.Empty : "Bar ";

                    if (hasBarsBefore)
                    {
                        // Summarises the hidden bars before the window, e.g. BarWindowFrom 9 gives
                        // "1 to 8".
                        string beforeText = $"1 to {BarWindowFrom - 1}";
                        var beforeRect = new RectF(0, 0, summaryW, rect.Height);
                        DrawSummaryBlock(canvas, beforeRect, beforeText, BackgroundColor);
                    }

                    for (int i = 0; i < barsToDraw; i++)
                    {
                        int barIndex = startBar + i;
                        // The label box is one bar wide and centred on the bar's middle tick.
                        float centerTick = i * barTicks + barTicks * 0.5f;
                        float cx = startOffset + centerTick * tickW;
                        float cy = rect.Height * 0.5f;
                        string barText = $"{barPrefix}{barIndex + 1}";
                        float labelW = barTicks * tickW;
                        float labelH = 20f;
                        canvas.DrawString(barText, cx - labelW / 2f, cy - labelH / 2f,
                            labelW, labelH,
                            HorizontalAlignment.Center, VerticalAlignment.Center);
                    }

                    if (hasBarsAfter)
                    {
                        string afterText = $"{BarWindowFrom + MaxRenderBars} to {NumberOfBars}";
                        var afterRect = new RectF(startOffset + drawWidth, 0, summaryW, rect.Height);
                        DrawSummaryBlock(canvas, afterRect, afterText, BackgroundColor);
                    }

                    if (hasBarsBefore) DrawWindowBracket(canvas, startOffset, rect.Height, true, BarLineColor);
                    if (hasBarsAfter) DrawWindowBracket(canvas, startOffset + drawWidth, rect.Height, false, BarLineColor);

                    if (ShowPlaybackLine)
                    {
                        // There is no range check; a position outside the window yields an x left
                        // of startOffset or beyond drawWidth.
                        int relativeTick = PlaybackLinePosition - absoluteStartTick;
                        float lineX = startOffset + relativeTick * tickW;
                        canvas.StrokeColor = PlaybackLineColor;
                        canvas.StrokeSize = PlaybackLineThickness;
                        canvas.DrawLine(lineX, 0, lineX, rect.Height);
                    }
                    // The ruler returns here, so it never draws the slot grid, notes or bottom
                    // separator.
                    return;
                }

                // ── Measure / beat header labels ───────────────────────────────
                if (IsHeader)
                {
                    // Filled before the labels, so a selected beat's label stays readable.
                    DrawSelectionBackground();
                    canvas.FontSize = 12;
                    canvas.FontColor = Colors.White;
                    float barStride = TicksPerBeat * BeatsPerBar;
                    for (int i = 0; i < barsToDraw; i++)
                    {
                        int barNum = startBar + i + 1; // 1-based for display
                        for (int b = 0; b < BeatsPerBar; b++)
                        {
                            // Centre tick of this beat within the bar
                            float centerTick = i * barStride + b * TicksPerBeat + TicksPerBeat * 0.5f;
                            // No startOffset is added because it is always 0 outside ruler view.
                            float cx = centerTick * tickW;
                            float cy = rect.Height * 0.5f;
                            string barLabel = $"Bar {barNum}";
                            string beatLabel = $"Beat {b + 1}";
                            // Width of one beat in canvas pixels
                            float labelW = TicksPerBeat * tickW;
                            float labelH = 28f; // two lines
                            // Bar label - upper line
                            canvas.DrawString(barLabel, cx - labelW / 2f, cy - 16f,
                                labelW, labelH,
                                HorizontalAlignment.Center, VerticalAlignment.Top);

                            // Beat label - lower line
                            canvas.DrawString(beatLabel, cx - labelW / 2f, cy - 4f,
                                labelW, labelH,
                                HorizontalAlignment.Center, VerticalAlignment.Top);
                        }
                    }

                    if (ShowBottomSeparator)
                    {
                        canvas.StrokeColor = BottomSeparatorColor;
                        canvas.StrokeSize = BottomSeparatorThickness;
                        // The line is inset by half its thickness so the whole stroke stays inside
                        // the strip.
                        canvas.DrawLine(0, rect.Height - BottomSeparatorThickness / 2f, rect.Width, rect.Height - BottomSeparatorThickness / 2f);
                    }
                    return;
                }

                // ── Beat track ─────────────────
                float barHeight = rect.Height;
                // Tick heights rank the grid levels: minor at a third, major group at half, and
                // beat and accent boundaries at three quarters of the height. Bar lines span the
                // full height.
                float minorTickHeight = rect.Height * 0.33f;
                float majorTickHeight = rect.Height * 0.5f;
                float accentTickHeight = rect.Height * 0.75f;

                int slotsInWindow = slotsPerBar * barsToDraw;
                // Example: 16 slots per beat in 4/4 gives 64 slots per bar; four bars give 256
                // slots across drawWidth.
                float slotWidth = drawWidth / slotsInWindow;

                // Filled before the grid lines and notes, so selected beats keep them visible.
                DrawSelectionBackground();

                // The loop variable counts slots, not ticks. The inclusive bound draws the closing
                // bar line at the right edge.
                for (int tick = 0; tick <= slotsInWindow; tick++)
                {
                    float x = startOffset + tick * slotWidth;
                    int inBarSlot = tick % slotsPerBar;

                    // Checks run in priority order: bar line, accent boundary, beat, major group,
                    // then minor slot. Each slot gets only the first matching style, so an accent
                    // boundary on a beat is drawn in the accent colour.
                    if (tick % slotsPerBar == 0)
                    {
                        // Bar boundary
                        canvas.StrokeColor = BarLineColor;
                        canvas.StrokeSize = 2;
                        canvas.DrawLine(x, 0, x, barHeight);
                    }
                    else if (hasAccentBounds && accentBoundaries.Contains(inBarSlot))
                    {
                        // Accent group boundary — stands out from major beat grid
                        canvas.StrokeColor = AccentGroupLineColor;
                        canvas.StrokeSize = 1.5f;
                        canvas.DrawLine(x, rect.Height, x, rect.Height - accentTickHeight);
                    }
                    else if (tick % slotsPerBeat == 0)
                    {
                        // Beat boundary
                        canvas.StrokeColor = MajorTickColor;
                        canvas.StrokeSize = 1.5f;
                        canvas.DrawLine(x, rect.Height, x, rect.Height - accentTickHeight);
                    }
                    else if (tick % slotsPerMajorGroup == 0)
                    {
                        // Major group
                        canvas.StrokeColor = MajorTickColor;
                        canvas.StrokeSize = 1;
                        canvas.DrawLine(x, rect.Height, x, rect.Height - majorTickHeight);
                    }
                    else
                    {
                        // Minor (sub-major) slot
                        canvas.StrokeColor = MinorTickColor;
                        canvas.StrokeSize = 1;
                        canvas.DrawLine(x, rect.Height, x, rect.Height - minorTickHeight);
                    }
                }

                // --- Draw notes ---
                float noteWidth = tickW * ticksPerSlot;
                // A note is drawn one slot wide; its velocity bar uses the right two thirds of
                // that width.
                float noteAnnoWidth = noteWidth * 0.6666667f;

                // Snapshot notes while holding the lock — ensures the list doesn't mutate during iteration
                List<RcMidiNote> notesSnapshot;
                // The copy is taken under the lock so another thread changing Notes cannot break
                // the loop below.
                lock (NotesLock)
                    notesSnapshot = Notes.ToList();

                // The window is half-open: a note exactly at absoluteEndTick belongs to the next
                // window.
                int absoluteEndTick = absoluteStartTick + windowTotalTicks;
                foreach (var note in notesSnapshot)
                {
                    if (note.PlayPosition < absoluteStartTick) continue;
                    if (note.PlayPosition >= absoluteEndTick) continue;
                    // The position is relative to the window start with no startOffset, which is 0
                    // in this view.
                    float noteX = (note.PlayPosition - absoluteStartTick) * tickW;
                    float noteY = rect.Height - NoteHeight;
                    var noteRect = new RectF(noteX, noteY, noteWidth, NoteHeight);

                    // Gradient fill
                    var gradient = new LinearGradientPaint
                    {
                        StartPoint = new PointF(noteRect.Left, noteRect.Center.Y),
                        EndPoint = new PointF(noteRect.Right, noteRect.Center.Y),
                        GradientStops =
                        [
                            new PaintGradientStop(0f, Darken(NoteFillColor, 0.2f)),
                            new PaintGradientStop(0.5f, Lighten(NoteFillColor, 0.25f)),
                            new PaintGradientStop(1f, Darken(NoteFillColor, 0.55f))
                        ]
                    };

                    // The gradient runs left to right, darker at both edges and lighter in the
                    // middle, with the right edge darkest.
                    canvas.SetFillPaint(gradient, noteRect);
                    canvas.FillRoundedRectangle(noteRect, 4);

                    // Highlight border for the selected note
                    if (SelectedNote != null && ReferenceEquals(note, SelectedNote))
                    {
                        // Save/RestoreState keeps the yellow stroke from leaking into later
                        // drawing.
                        canvas.SaveState();
                        canvas.StrokeColor = Colors.Yellow;
                        canvas.StrokeSize = 2;
                        canvas.DrawRoundedRectangle(noteRect, 4);
                        canvas.RestoreState();
                    }

                    // Draw veloctiy only in the edit mode
                    if (EditMode)
                    {
                        // Velocity bar height (up to 2/3 of note height)
                        float maxBarHeight = NoteHeight * 0.66f;
                        // Velocity is scaled against the MIDI maximum of 127 and clamped to at
                        // least 2 px, so velocity 0 still shows. Example: NoteHeight 24 gives a
                        // 15.84 max; velocity 64 gives about 7.98 px.
                        float barHeightLocal = Math.Clamp((note.Velocity / 127f) * maxBarHeight, 2f, maxBarHeight);

                        // The bar is anchored to the note's right and bottom edges and grows
                        // upward.
                        float barX = noteRect.Right - noteAnnoWidth;
                        float barY = noteRect.Bottom - barHeightLocal;

                        // Velocity bar
                        canvas.FillColor = Darken(NoteFillColor, 0.25f);
                        canvas.FillRectangle(barX, barY, noteAnnoWidth, barHeightLocal);

                        // Optional subtle handle line on top
                        canvas.SaveState();
                        canvas.StrokeColor = Lighten(NoteFillColor, 0.5f);
                        canvas.StrokeSize = 1;
                        canvas.DrawLine(barX, barY, barX, barY + barHeightLocal);
                        canvas.DrawLine(barX, barY + 1, barX + noteAnnoWidth, barY + 1);
                        canvas.RestoreState();
                    }

                    // Draw velocity value only in the edit mode
                    if (ShowVelocityValue && EditMode)
                    {
                        canvas.SaveState();
                        canvas.FontSize = 9;
                        canvas.FontColor = VelocityValueColor;
                        string valText = note.Velocity.ToString();
                        // The text sits 12 px below the note's top and is widened 2 px on each
                        // side so three-digit values are less likely to be clipped.
                        canvas.DrawString(valText,
                            noteRect.Left - 2, noteRect.Top + 12,
                            noteRect.Width + 4, 13,
                            HorizontalAlignment.Center, VerticalAlignment.Top);
                        canvas.RestoreState();
                    }
                }

                // Drawn last so it sits above the notes.
                if (ShowBottomSeparator)
                {
                    canvas.StrokeColor = BottomSeparatorColor;
                    canvas.StrokeSize = BottomSeparatorThickness;
                    canvas.DrawLine(0, rect.Height - BottomSeparatorThickness / 2f, rect.Width, rect.Height - BottomSeparatorThickness / 2f);
                }

                // Local helper — highlights the selected beats
                void DrawSelectionBackground()
                {
                    // Covers both "no selection" encodings: an end before the start, or an end of
                    // zero or less.
                    if (SelectionToBeat < SelectionFromBeat || SelectionToBeat <= 0) return;
                    // Despite the name, barStride here is the pixel width of one beat.
                    float barStride = TicksPerBeat * tickW;
                    int startGlobalBeat = startBar * BeatsPerBar;
                    int visibleBeats = BeatsPerBar * barsToDraw;
                    for (int b = 0; b < visibleBeats; b++)
                    {
                        // Converted to 1-based numbering to match the selection fields. Example:
                        // startBar 1 in 4/4 makes b = 0 global beat 5, so a selection of 5 to 6
                        // shades the first two visible beats.
                        int globalBeat = startGlobalBeat + b + 1;
                        if (globalBeat < SelectionFromBeat || globalBeat > SelectionToBeat) continue;
                        float beatX = startOffset + b * barStride;
                        canvas.FillColor = SelectedBackgroundColor;
                        canvas.FillRectangle(beatX, rect.Top, barStride, rect.Height);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the canvas keeps whatever was drawn
                // before the failure.
                CommonObjectService.LogError($"DrumTrackView:Draw", ex);
            }
        } // end Draw()
    } // end DrumTrackDrawable
}
