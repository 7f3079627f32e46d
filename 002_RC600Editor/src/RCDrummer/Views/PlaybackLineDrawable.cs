namespace RC600_Editor.RCDrummer.Views
{
    /// <summary>
    /// A full-height vertical line drawn across all track views.
    /// </summary>
    public class PlaybackLineDrawable : IDrawable
    {
        /// <summary>X position of the line in canvas pixel coordinates.</summary>
        public float X { get; set; }

        /// <summary>Whether the line is visible. Set false to hide without destroying.</summary>
        public bool Visible { get; set; }

        /// <summary>Colour of the vertical line.</summary>
        public Color LineColor { get; set; } = Colors.LimeGreen;

        /// <summary>Thickness of the vertical line in pixels.</summary>
        public float LineThickness { get; set; } = 2f;

        public void Draw(ICanvas canvas, RectF rect)
        {
            // Hidden lines draw nothing, so X and colour can be set ahead of time and the line
            // shown later without a redraw of state.
            if (!Visible) return;
            canvas.StrokeColor = LineColor;
            canvas.StrokeSize  = LineThickness;
            // The line spans only the canvas height from the top; X is used as given with no
            // clamping to the rect width.
            canvas.DrawLine(X, 0, X, rect.Height);
        }
    }
}
