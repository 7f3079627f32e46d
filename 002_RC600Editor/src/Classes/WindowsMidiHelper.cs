using RC600_Editor.RCDrummer.Classes;
using System;
using System.Threading.Tasks;

namespace RC600_Editor.Classes
{
    /// <summary>
    /// MIDI helper for Windows; MIDI playback is not supported on this platform
    /// </summary>
    public static class WindowsMidiHelper
    {
        /// <summary>
        /// Checks if MIDI is available on this platform
        /// </summary>
        public static bool IsAvailable => false;

        /// <summary>
        /// Gets the device name (empty on Windows)
        /// </summary>
        public static string DeviceName => string.Empty;

        /// <summary>
        /// Gets the device ID (-1 on Windows)
        /// </summary>
        public static int DeviceId => -1;

        /// <summary>
        /// Last exception that occurred during MIDI operations
        /// </summary>
        public static Exception? LastException { get; set; }

        /// <summary>
        /// Sets the MIDI output device (no-op on Windows)
        /// </summary>
        public static async Task<bool> SetRhythmMidiDeviceAsync(int deviceId)
        {
            // Always reports failure, so callers cannot switch a device on this platform.
            return await Task.FromResult(false);
        }

        /// <summary>
        /// Plays a rhythm sequence as MIDI (no-op on Windows)
        /// </summary>
        /// <param name="rhythmTrack">The rhythm track containing notes to play</param>
        /// <returns>A completed task</returns>
        public static Task PlayRhythmAsync(RcRhythmTrack rhythmTrack) => Task.CompletedTask;

        /// <summary>
        /// Stops any currently playing MIDI (no-op on Windows)
        /// </summary>
        public static void StopMidi()
        {
        }
    }
}
