using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace RC600_Editor.Classes
{
    /// <summary>
    /// A section of a section group, holding the values shown together in one view. Key, display
    /// name and value groups are derived here; selection is driven by the owning group.
    /// </summary>
    public class RcValueSection : INotifyPropertyChanged
    {
        private bool _canCopyPaste;

        private string _copyPasteScope;

        private string _description;

        private string _displayName;

        private bool _hasNotificationText;
        private bool _isSelected;
        private string _name;
        private string _notificationText;

        private string _notificationTooltipText;

        private int _order;

        private string _sectionName;

        private RcValue _selectedValue;

        private bool _isTrackSection;


        /// <summary>
        /// If the section can be copied or pasted
        /// </summary>
        public bool CanCopyPaste
        {
            get => _canCopyPaste; set
            {
                _canCopyPaste = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The copy paste scope of the section
        /// </summary>
        public string CopyPasteScope
        {
            get => _copyPasteScope; set
            {
                _copyPasteScope = value;
                OnPropertyChanged();
            }
        }

        public bool IsTrackSection { get => _isTrackSection; set { _isTrackSection = value; OnPropertyChanged(); } }

        /// <summary>
        /// The description of the section
        /// </summary>
        public string Description { get => _description; set { _description = value; OnPropertyChanged(); } }

        /// <summary>
        /// The display name of the section
        /// </summary>
        public string DisplayName { get => _displayName ?? _sectionName; set { _displayName = value; OnPropertyChanged(); } }

        /// <summary>
        /// If the section has notification text
        /// </summary>
        public bool HasNotificationText { get => _hasNotificationText; set { _hasNotificationText = value; OnPropertyChanged(); } }

        /// <summary>
        /// If the section is currently selected
        /// </summary>
        public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(); } }

        private bool _isVisible = true;



        /// <summary>
        /// If the section is visible
        /// </summary>
        public bool IsVisible { get => _isVisible; set { _isVisible = value; OnPropertyChanged(); } }

        /// <summary>
        /// The name of the node
        /// </summary>
        public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }

        /// <summary>
        /// The notification text
        /// </summary>
        public string NotificationText { get => _notificationText; set { _notificationText = value; OnPropertyChanged(); } }

        /// <summary>
        /// The tool tip text (hover over)
        /// </summary>
        public string NotificationTooltipText { get => _notificationTooltipText; set { _notificationTooltipText = value; OnPropertyChanged(); } }

        /// <summary>
        /// The order value of this section. Used to sort the sections in the UI
        /// </summary>
        public int Order { get => _order; set { _order = value; OnPropertyChanged(); } }

        /// <summary>
        /// The section name of the section (e.g. Basic, Advanced, ...)
        /// </summary>
        public string SectionName { get => _sectionName; set { _sectionName = value; OnPropertyChanged(); } }

        /// <summary>
        /// Values holds only the currently visible values, while AllValues holds every value ever
        /// added, visible or not.
        /// </summary>
        private ObservableCollection<RcValue> _values = new ObservableCollection<RcValue>();

        /// <summary>
        /// Unlike the other properties, this one raises no change notification.
        /// </summary>
        public int TrackNumber { get; set; }

        /// <summary>
        /// The WAV file (if any) associated with this section
        /// </summary>
        public WavFile WavFile { get => _wavFile; set { _wavFile = value; OnPropertyChanged(); } }

        public List<RcValue> AllValues { get; set; } = new List<RcValue>();

        /// <summary>
        /// The currently selected value in this section
        /// </summary>
        public RcValue SelectedValue
        {
            get => _selectedValue; set
            {
                _selectedValue = value;

                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The values in this section
        /// </summary>
        public ObservableCollection<RcValue> Values
        { get => _values; set { _values = value; OnPropertyChanged(); } }

        /// <summary>
        /// Adds/Removes a value from the section
        /// </summary>
        /// <param name="value"></param>
        public void AddValue(RcValue value)
        {
            // AddValue is also the way to refresh a value after its IsVisible changes: calling it
            // again adds or removes the value from Values without duplicating it in AllValues.
            try
            {
                if (!AllValues.Contains(value))
                    AllValues.Add(value);

                // A null value passes the AllValues check and is added there, then throws here on
                // IsVisible; the exception is caught and kept in LastException.
                if (!Values.Contains(value) && value.IsVisible)
                    Values.Add(value);

                if (Values.Contains(value) && !value.IsVisible)
                    Values.Remove(value);
            }
            catch (Exception e)
            {
                // Errors are swallowed so a bad value does not break loading; inspect
                // LastException to see the most recent failure.
                LastException = e;
            }
        }


        /// <summary>
        /// Only the latest failure is kept; each new one overwrites the last.
        /// </summary>
        internal Exception LastException;

        public void RemoveValue(RcValue value)
        {
            try
            {
                // Removes from both lists, so the value disappears whether or not it was visible.
                if(AllValues.Contains(value))
                    AllValues.Remove(value);
                if (Values.Contains(value))
                    Values.Remove(value);
            }
            catch (Exception e)
            {
                LastException = e;
            }
        }

        private List<RcValueGroup> _valueGroups = new List<RcValueGroup>();
        private WavFile _wavFile;

        /// <summary>
        /// This will get the value group or add one if it doesn't exist
        /// </summary>
        /// <param name="name"></param>
        /// <param name="order"></param>
        internal RcValueGroup GetOrAddValueGroup(string name, int? order)
        {
            // Groups are matched by Name, so a second call with the same name returns the first
            // group and ignores the order argument.
            var existing = _valueGroups.FirstOrDefault(e => e.Name == name);
            if (existing != null)
                return existing;

            // The -1 passed here is always overwritten on the next line.
            var newValue = new RcValueGroup(name, -1, new List<RcValue>());
            // A null order appends the group after the existing ones: with three groups present
            // the new group gets Order 3.
            newValue.Order = order ?? _valueGroups.Count;

            var thisGroup = newValue;
            _valueGroups.Add(thisGroup);

            return thisGroup;
        }

        /// <summary>
        /// Returns true if the value group exists
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool HasValueGroup(string name)
        {
            // Uses the same Name match as GetOrAddValueGroup.
            var exists =_valueGroups.Any(e => e.Name == name);
            return exists;
        }

        /// <summary>
        /// The value groups within this section.
        /// </summary>
        public List<RcValueGroup> ValueGroups { get => _valueGroups; set { _valueGroups = value; OnPropertyChanged(); } }

        /// <summary>
        /// SectionGroupKey is set by the owning group at creation, so a section made elsewhere
        /// gives a key starting with an empty segment, e.g. "|Node|Basic".
        /// </summary>
        public string SectionKey => $"{SectionGroupKey}|{Name}|{SectionName}";

        public string SectionGroupKey { get; internal set; }
        public string SectionGroupDisplayName { get; internal set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged([CallerMemberName] string name = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public override string ToString()
        {
            // Falls back to the type name when no section name is set.
            return SectionName ?? base.ToString();
        }
    }
}
