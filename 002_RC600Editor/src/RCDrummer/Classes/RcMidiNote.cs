/*
 * Holds one drum note as pitch, velocity, duration and an absolute tick position, plus bar, beat
 * and tick coordinates. Each property set raises PropertyChanged so bound views refresh. Groove
 * offsets are layered onto the stored timing and velocity. Setting either offset first removes the
 * amount applied before and then applies the new one, so repeated sets do not pile up. ToByteArray
 * packs the note into the four-byte record that RcMidiFileGenerator concatenates when building a
 * track. Clone copies the groove state, including the velocity change that was actually applied.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RC600_Editor.RCDrummer.Classes
{
    public class RcMidiNote : INotifyPropertyChanged
    {
        private int note;
        private long playPosition;
        private int velocity;
        private int duration;
        private int barNumber;
        private int beatNumber;
        private int beatTicks;
        private bool _isSelected;
        private int _grooveTicksOffset;
        private int _grooveVelocityOffset;
        /// <summary>
        /// Velocity change the last groove set actually made after clamping, which can differ from
        /// _grooveVelocityOffset: velocity 120 with offset +20 clamps to 127, so 7 is stored here.
        /// </summary>
        private int _appliedVelocityOffset;

        public RcMidiNote(int note, int velocity, int duration, long playPosition, int barNumber, int beatNumber, int beatTicks)
        {
            Note = note;
            Velocity = velocity;
            // Negative durations are stored as their magnitude, e.g. -48 becomes 48; the Duration
            // setter itself does not do this.
            Duration = Math.Abs(duration);
            PlayPosition = playPosition;
            BarNumber = barNumber;
            BeatNumber = beatNumber;
            BeatTicks = beatTicks;
        }

        public RcMidiNote(int note, int velocity, int duration, long playPosition, int barNumber, int beatNumber, int beatTicks, int grooveTicksOffset, int grooveVelocityOffset)
        {
            Note = note;
            Velocity = velocity;
            Duration = Math.Abs(duration);
            PlayPosition = playPosition;
            BarNumber = barNumber;
            BeatNumber = beatNumber;
            BeatTicks = beatTicks;
            // Offsets are recorded but not added to the given timing or velocity; Clone relies on
            // this because it passes values that already include them.
            _grooveTicksOffset = grooveTicksOffset;
            _grooveVelocityOffset = grooveVelocityOffset;
            _appliedVelocityOffset = grooveVelocityOffset;
        }

        public byte[] ToByteArray()
        {
            var fullTrack = new byte[4];

            // Note and velocity take one byte each
            fullTrack[0] = (byte)Note;
            fullTrack[1] = (byte)Velocity;

            // Split the duration into two bytes (little-endian)
            var durationBytes = (ushort)Duration;
            fullTrack[2] = (byte)(durationBytes & 0xFF);          // Low byte
            fullTrack[3] = (byte)((durationBytes >> 8) & 0xFF);   // High byte

            return fullTrack;
        }

        public string InstrumentName
        {
            get
            {
                if (RcRhythmTrack.StaticNoteInstruments.TryGetValue(Note, out string name))
                    return name;
                // Falls back to a generic label, e.g. "Note 36", when the static instrument map
                // has no entry.
                return $"Note {Note}";
            }
        }

        public int Note
        {
            get => note;
            set
            {
                note = value;
                OnPropertyChanged();
            }
        }

        public long PlayPosition
        {
            get => playPosition;
            set
            {
                playPosition = value;
                OnPropertyChanged();
            }
        }

        public int Velocity
        {
            get => velocity;
            set
            {
                // Out-of-range values are clamped, e.g. 140 becomes 127 and -5 becomes 0.
                velocity = Math.Clamp(value, 0, 127);   // Clamp velocity to valid MIDI range
                OnPropertyChanged();
            }
        }

        public int Duration
        {
            get => duration;
            set
            {
                duration = value;
                OnPropertyChanged();
            }
        }

        public int BarNumber
        {
            get => barNumber;
            set
            {
                barNumber = value;
                OnPropertyChanged();
            }
        }

        public int BeatNumber
        {
            get => beatNumber;
            set
            {
                beatNumber = value;
                OnPropertyChanged();
            }
        }

        public int BeatTicks
        {
            get => beatTicks;
            set
            {
                beatTicks = value;
                OnPropertyChanged();
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        public int GrooveTicksOffset
        {
            get => _grooveTicksOffset;
            set
            {
                // undo previous offset before applying new one
                if (_grooveTicksOffset != 0)
                {
                    // Old offset is removed through the fields, so no notifications fire for the
                    // in-between state. E.g. play position 100 with offset 5 set to 3 goes back to
                    // 95, then ends at 98.
                    beatTicks -= _grooveTicksOffset;
                    playPosition -= _grooveTicksOffset;
                }

                _grooveTicksOffset = value;
                OnPropertyChanged();   // keep UI binding fresh

                // actively apply new offset to beat ticks and play position, we can't rely on bar being recalculated
                BeatTicks += _grooveTicksOffset;
                PlayPosition += _grooveTicksOffset;
            }
        }

        public int GrooveVelocityOffset
        {
            get => _grooveVelocityOffset;
            set
            {

                // undo previous offset before applying new one
                if (_appliedVelocityOffset != 0)
                {
                    // The change actually applied after clamping is removed, which gives back the
                    // original velocity.
                    velocity -= _appliedVelocityOffset;
                }

                _grooveVelocityOffset = value;
                OnPropertyChanged();   // keep UI binding fresh

                // actively apply new offset to velocity
                var newVelocity = Math.Clamp(velocity + _grooveVelocityOffset, 1, 127);
                _appliedVelocityOffset = newVelocity - velocity;
                Velocity = newVelocity;
            }
        }

        // Override ToString for debugging
        public override string ToString()
        {
            return $"N:{Note}, V:{Velocity}, D:{Duration}, PlayPosition: {PlayPosition}, Bar: {BarNumber}, Beat: {BeatNumber}, BeatTicks: {BeatTicks}";
        }

        // INotifyPropertyChanged event handler
        public event PropertyChangedEventHandler PropertyChanged;

        // Invokes the PropertyChanged event
        public void OnPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public RcMidiNote Clone()
        {
            var clone = new RcMidiNote(
                Note, Velocity, Duration, PlayPosition, BarNumber, BeatNumber, BeatTicks, GrooveTicksOffset, GrooveVelocityOffset);
            // Set after construction because the constructor assumes the full offset was applied,
            // which is wrong when clamping occurred.
            clone._appliedVelocityOffset = _appliedVelocityOffset;
            return clone;
        }

        internal int TotalBeatNumber(int timeSignatureBeats)
        {
            // Bars and beats are 1-based: bar 2, beat 3 with four beats per bar gives (2-1)*4+3 =
            // 7.
            return (BarNumber - 1) * timeSignatureBeats + BeatNumber;
        }
    }
}
