/*
 * Shows a rhythm track part as a bar ruler, one note strip per instrument row and a play head
 * line. The view follows its BindingContext part and resizes and redraws the ruler and line on
 * each part change. Each templated row gets its row through the attached Row property, which links
 * a refresh handler to that row and to its part. Taps on a strip turn the x position into a tick
 * snapped to the slot size, then remove the note at that tick or add one.
 */
using RC600_Editor.RCDrummer.Classes;
using System.ComponentModel;

namespace RC600_Editor.RCDrummer.Views;

public partial class DrumGridView : ContentView
{
    // instrument row template: visibility follows the row, the row itself is handed on as parameter
    private static void BindInstrumentRow(BindableObject target, BindableProperty rowProperty) {
        target.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(RcInstrumentRow.IsVisible)));
        // SelfPath binds the row object itself, so setting it runs OnRowChanged for this row view.
        target.SetBinding(rowProperty, new Binding(Binding.SelfPath));
    }
}

/// <summary>
/// The part's instrument rows: each row's cell above a strip of its notes (DrumTrackDrawable), a bar
/// ruler on top and the play head line over all of them. A bar is the part's BarWidth wide; a tap on
/// a strip adds a note at the slot under it, or removes the note there.
/// </summary>
public partial class DrumGridView
{
    /// <summary>The row a templated row view shows (see BindInstrumentRow).</summary>
    public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached(
        "Row", typeof(RcInstrumentRow), typeof(DrumGridView), null, propertyChanged: OnRowChanged);

    /// <summary>
    /// The ruler draws no playback line because PlaybackLineView draws it over all rows.
    /// </summary>
    private readonly DrumTrackDrawable _ruler = new() { IsPlayHeadView = true, ShowPlaybackLine = false };
    private readonly PlaybackLineDrawable _playbackLine = new();
    private RcRhythmTrackPart? _part;

    public DrumGridView()
    {
        InitializeComponent();
        RulerView.Drawable = _ruler;
        PlaybackLineView.Drawable = _playbackLine;
        BindableLayout.SetItemTemplate(RowsLayout, new DataTemplate(() =>
        {
            var notesView = new GraphicsView { AutomationId = "NotesView", Drawable = new DrumTrackDrawable { EditMode = true }, HeightRequest = 28, HorizontalOptions = LayoutOptions.Start };
            var tap = new TapGestureRecognizer();
            tap.Tapped += NotesView_Tapped;
            notesView.GestureRecognizers.Add(tap);
            var row = new VerticalStackLayout { Children = { new InstrumentRowCellView(), notesView } };
            BindInstrumentRow(row, RowProperty);
            return row;
        }));
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        // Unsubscribing from the previous part stops a part that is no longer shown from moving
        // the ruler and line.
        if (_part != null) _part.PropertyChanged -= Part_PropertyChanged;
        _part = BindingContext as RcRhythmTrackPart;
        if (_part != null) _part.PropertyChanged += Part_PropertyChanged;
        // A null property name stands for all properties, so the new part is shown at once.
        Part_PropertyChanged(_part, new PropertyChangedEventArgs(null));
    }

    private void Part_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_part == null) return;
        RulerView.WidthRequest = Show(_ruler, _part);
        _playbackLine.Visible = _part.IsPlaying;
        // Ticks past the first shown bar are scaled to pixels: TicksPerBar 1920, BarWidth 200,
        // BarWindowFrom 3, PlayHeadPosition 4320 gives (4320-3840)*200/1920 = 50. Math.Max keeps a
        // zero TicksPerBar from dividing by zero.
        _playbackLine.X = (float)((_part.PlayHeadPosition - (_part.BarWindowFrom - 1) * _part.TicksPerBar) * _part.BarWidth / Math.Max(1, _part.TicksPerBar));
        RulerView.Invalidate();
        PlaybackLineView.Invalidate();
    }

    /// <summary>Sets the drawable to the part's grid and bar window; returns the strip's width.</summary>
    private static double Show(DrumTrackDrawable drawable, RcRhythmTrackPart part)
    {
        drawable.GridMode = part.GridMode;
        drawable.NumberOfBars = part.Bars;
        drawable.BarWindowFrom = part.BarWindowFrom;
        drawable.MaxRenderBars = part.MaxRenderBars;
        // Bars 8, BarWindowFrom 3 and MaxRenderBars 4 give min(6, 4) = 4 bars wide; a window past
        // the last bar still gets one bar.
        return Math.Max(1, Math.Min(part.Bars - part.BarWindowFrom + 1, part.MaxRenderBars)) * part.BarWidth;
    }

    private static void OnRowChanged(BindableObject bindable, object oldValue, object newValue)
    {
        // Children[1] is the notes view because the template puts the cell first.
        var notesView = (GraphicsView)((Layout)bindable).Children[1];
        var drawable = (DrumTrackDrawable)notesView.Drawable;
        void Refresh(object? sender, EventArgs e)
        {
            // Reads the current row when the event fires and does nothing while it has no part.
            if (bindable.GetValue(RowProperty) is not RcInstrumentRow { Part: { } part } row) return;
            drawable.Notes = row.Notes;
            drawable.NoteFillColor = row.CategoryColor;
            notesView.WidthRequest = Show(drawable, part);
            notesView.Invalidate();
        }
        if (oldValue is RcInstrumentRow oldRow)
        {
            // Unsubscribing needs the same delegate instance, so the handler is kept on the notes
            // view.
            oldRow.PropertyChanged -= (PropertyChangedEventHandler)notesView.GetValue(RefreshProperty);
            oldRow.Part.PropertyChanged -= (PropertyChangedEventHandler)notesView.GetValue(RefreshProperty);
        }
        if (newValue is RcInstrumentRow newRow)
        {
            PropertyChangedEventHandler handler = Refresh;
            notesView.SetValue(RefreshProperty, handler);
            newRow.PropertyChanged += handler;
            newRow.Part.PropertyChanged += handler;
            Refresh(null, EventArgs.Empty);
        }
    }

    private static readonly BindableProperty RefreshProperty = BindableProperty.CreateAttached(
        "Refresh", typeof(PropertyChangedEventHandler), typeof(DrumGridView), null);

    private static void NotesView_Tapped(object? sender, TappedEventArgs e)
    {
        if (sender is not GraphicsView notesView || notesView.Parent?.GetValue(RowProperty) is not RcInstrumentRow { Part: { } part } row
            || e.GetPosition(notesView) is not { } point) return;
        // BarWidth 200, TicksPerBar 1920, BarWindowFrom 2 and x 110 give 1920 + 1056 = 2976; with
        // TicksPerSlot 120 the next line snaps it down to 2880.
        long tick = (part.BarWindowFrom - 1L) * part.TicksPerBar + (long)(point.X * part.TicksPerBar / part.BarWidth);
        tick -= tick % part.TicksPerSlot;
        // Taps before the first bar or past the part's last bar are ignored.
        if (tick < 0 || tick >= (long)part.Bars * part.TicksPerBar) return;
        if (row.Notes.FirstOrDefault(n => n.PlayPosition == tick) is { } note)
        {
            row.Notes.Remove(note);
            return;
        }
        // Tick 2880 with TicksPerBar 1920 and TicksPerBeat 480 gives bar 2, beat 3 and tick 0
        // within the beat.
        row.Notes.Add(new RcMidiNote(row.InstrumentNote, row.Velocity, 0, tick,
            (int)(tick / part.TicksPerBar) + 1, (int)(tick % part.TicksPerBar / part.TicksPerBeat) + 1, (int)(tick % part.TicksPerBeat)));
    }
}
