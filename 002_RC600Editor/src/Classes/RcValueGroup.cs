using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RC600_Editor.Classes
{
    /// <summary>
    /// Represents a value group within RC600 Editor
    /// These exist inside a section and are used to sort the values up into groups for easier viewing
    /// </summary>
    public class RcValueGroup : INotifyPropertyChanged
    {
        /// <summary>
        /// A group of values inside a section; its display name is pushed down to each value it
        /// holds.
        /// </summary>
        private string _displayName;
        public RcValueGroup(string name, int order, List<RcValue> rcValues)
        {
            Name = name;
            Values = rcValues;
            DisplayName = name;
            Order = order;
        }


        public string DisplayName
        {
            get => _displayName; set
            {
                _displayName = value;
                OnPropertyChanged();
                // Setting the display name overwrites GroupDisplayName on every value currently in
                // the list; values added later do not get it until the name is set again.
                if (Values != null)
                    foreach (var rcValue in Values)
                    {
                        rcValue.GroupDisplayName = _displayName;
                    }
            }
        }

        public string Name { get; private set; }

        public int Order { get; set; }

        /// <summary>
        /// Values is a plain list, so additions raise no notifications.
        /// </summary>
        public List<RcValue> Values { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged([CallerMemberName] string name = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
