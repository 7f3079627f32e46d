/*
 * Pairs a drum note number with a display name and derives a category, its color and a brush from
 * the note through DrumCategoryHelper, raising PropertyChanged so listeners can refresh.
 */
using System.ComponentModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;

namespace RC600_Editor.RCDrummer.Classes
{
    public class RcDrumInstrument : INotifyPropertyChanged
    {
        private string _name;
        private int _note;

        public RcDrumInstrument()
        {
            this.Note = 0;
            this.Name = string.Empty;
        }

        public RcDrumInstrument(int note, string name)
        {
            this.Name = name;
            this.Note = note;
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; OnPropertyChanged("Name"); }
        }

        public int Note
        {
            get { return _note; }
            set 
            { 
                _note = value; 
                OnPropertyChanged("Note"); 
                // Category, CategoryColor and CategoryBrush have no backing fields and are
                // computed from Note on each read, so they are announced here; a Name change does
                // not affect them.
                OnPropertyChanged("Category");
                OnPropertyChanged("CategoryColor");
                OnPropertyChanged("CategoryBrush");
            }
        }

        public DrumCategory Category => DrumCategoryHelper.GetCategory(Note);
        public Color CategoryColor => DrumCategoryHelper.GetColor(Category);
        /// <summary>
        /// A new SolidColorBrush is created on every read.
        /// </summary>
        public Brush CategoryBrush => new SolidColorBrush(CategoryColor);

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public override string ToString() => Name;

    }
}
