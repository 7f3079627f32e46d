global using static RC600_Editor.Classes.Interfaces;

namespace RC600_Editor.Classes
{
    /// <summary>
    /// Interfaces are nested in this class; the global using static above lets their users name
    /// them plainly (IRcFile).
    /// </summary>
    public class Interfaces
    {
        public interface IInvalidateLayout
        {
            void InvalidateLayout();
        }
        public interface IRcFile
        {
            string Name { get; set; }
            string MemoryName { get; set; }
            string HardwareName { get; set; }
            string FileName { get; set; }
            string WavDir { get; set; }
            int MemoryId { get; set; }
            bool IsBeingDragged { get; set; }
            bool IsBeingDraggedOver { get; set; }
            bool IsSelected { get; set; }
            Task Save();
        }

        public interface IUsbDriverHelper
        {
            void Connect();
            /// <summary>
            /// Implementations must use this spelling to satisfy the interface.
            /// </summary>
            void Diconnect();
            bool IsConnected { get; }
        }
    }
}
