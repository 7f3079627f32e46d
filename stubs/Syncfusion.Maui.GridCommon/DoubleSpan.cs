// Stand-in for the Syncfusion.Maui.GridCommon package, which no registry here serves.
namespace Syncfusion.Maui.GridCommon.Utility
{
    /// <summary>
    /// A range of pixels from Start to End.
    /// </summary>
    public struct DoubleSpan
    {
        public DoubleSpan(double start, double end)
        {
            this.Start = start;
            this.End = end;
        }

        public double Start { get; set; }

        public double End { get; set; }
    }
}
