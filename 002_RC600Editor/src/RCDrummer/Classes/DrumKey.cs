/*
 * Holds one drum hit for MIDI output: a name plus channel, note number, velocity and a duration in
 * ticks, each of which raises PropertyChanged when set. The parameterized constructor also builds
 * an NAudio NoteOnEvent at absolute time 0 from those values, while the parameterless one leaves
 * NoteEvent null.
 */
using System.ComponentModel;
using NAudio.Midi;

namespace RC600_Editor.RCDrummer.Classes
{
    public class DrumKey : INotifyPropertyChanged
    {
        private string name;
        private int channel;
        private int noteNumber;
        private int velocity;
        /// <summary>
        /// Used when no duration is given; the constructor's optional parameter has the same
        /// default, 24.
        /// </summary>
        private int duration = 24; // Default duration in ticks, can be adjusted as needed
        private NoteOnEvent noteEvent;

        public DrumKey()
        {
        }

        public DrumKey(string name, int channel, int noteNumber, int velocity, int duration = 24)
        {
            Name = name;
            Channel = channel;
            NoteNumber = noteNumber;
            Velocity = velocity;
            Duration = duration;
            // Built once from the values just assigned. Later changes to Channel, NoteNumber,
            // Velocity or Duration do not rebuild it, so NoteEvent has to be replaced through its
            // setter to stay in step.
            noteEvent = new NoteOnEvent(0, Channel, NoteNumber, Velocity, Duration);
        }

        public string Name
        {
            get { return name; }
            set { name = value; OnPropertyChanged("Name"); }
        }

        public int Channel
        {
            get { return channel; }
            set { channel = value; OnPropertyChanged("Channel"); }
        }

        public int NoteNumber
        {
            get { return noteNumber; }
            set { noteNumber = value; OnPropertyChanged("NoteNumber"); }
        }

        public int Velocity
        {
            get { return velocity; }
            set { velocity = value; OnPropertyChanged("Velocity"); }
        }

        public int Duration
        {
            get { return duration; }
            set { duration = value; OnPropertyChanged("Duration"); }
        }

        public NoteOnEvent NoteEvent
        {
            get { return noteEvent; }
            set { noteEvent = value; OnPropertyChanged("NoteEvent"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
