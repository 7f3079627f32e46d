/*
 * Holds one named group of sections, tracks which section is selected and tells bound listeners
 * when the section list should be shown. Sections are created through GetOrAddSection, keyed by
 * section name, and each new one records this group's key and display name. Collection changes on
 * whichever Sections collection is current raise ShowSectionList, and selecting a section marks it
 * selected and clears the flag on every other section.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace RC600_Editor.Classes
{
    /// <summary>
    /// Represents a section group within RC600 Editor
    /// </summary>
    public class RcValueSectionGroup : INotifyPropertyChanged
    {
        private string _description;
        private bool _isSelected = true;
        private bool _isVisible = true;
        private string _name;
        private int _order;
        private ObservableCollection<RcValueSection> _sections = new ObservableCollection<RcValueSection>();
        private RcValueSection _selectedSection;

        public RcValueSectionGroup()
        {
            // Hooks the initial collection so adding or removing sections re-raises
            // ShowSectionList; the Sections setter moves this handler to any replacement
            // collection.
            _sections.CollectionChanged += SectionsOnCollectionChanged;
        }

        /// <summary>
        /// The description of the section group
        /// </summary>
        public string Description { get => _description; set { _description = value; OnPropertyChanged(); } }

        /// <summary>
        /// The selected state of this group
        /// </summary>
        public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(); } }

        /// <summary>
        /// The visible state of this group
        /// </summary>
        public bool IsVisible { get => _isVisible; set { _isVisible = value; OnPropertyChanged(); } }

        /// <summary>
        /// The last exception in this group
        /// </summary>
        public Exception LastException { get; set; }

        /// <summary>
        /// The name of the node (Mixer, Output, Tempo, SysParam, etc.)
        /// </summary>
        public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }

        /// <summary>
        /// The order value
        /// </summary>
        public int Order { get => _order; set { _order = value; OnPropertyChanged(); } }

        public ObservableCollection<RcValueSection> Sections
        {
            get => _sections; set
            {
                // Unhooks the old collection first so changes to it no longer notify this group
                // after it is replaced.
                if (_sections != null)
                    _sections.CollectionChanged -= SectionsOnCollectionChanged;

                _sections = value;

                if (_sections != null)
                    _sections.CollectionChanged += SectionsOnCollectionChanged;

                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowSectionList));
            }
        }
        public RcValueSection SelectedSection
        {
            get
            {
                // Reading the selection has a side effect: with no selection and at least one
                // section, the first section is assigned through the setter, which raises
                // PropertyChanged and updates every section's IsSelected flag.
                if (_selectedSection == null && Sections.Count > 0)
                    SelectedSection = Sections[0];
                return _selectedSection;
            }
            set
            {
                // Null is ignored here, so clearing the selection has to go through
                // SetSelectedSectionNull.
                if (value == null)
                    return;
                _selectedSection = value;
                OnPropertyChanged();
                UpdateSelected();
            }
        }

        public void SetSelectedSectionNull()
        {
            if (_selectedSection == null)
                return;
            // Clears the flag on the old section and the field without raising PropertyChanged;
            // the next read of SelectedSection picks the first section again if any exist.
            _selectedSection.IsSelected = false;
            _selectedSection = null;
        }
        private void SectionsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(ShowSectionList));
        }

        /// <summary>
        /// Determines if we should show the section list or not (depends on how many sections exist in the group)
        /// </summary>
        public bool ShowSectionList => Sections.Count > 1;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Matches only on section name, so a second call with the same section name but a
        /// different node name returns the existing section unchanged.
        /// </summary>
        internal RcValueSection GetOrAddSection(string sectionName, string nodeName, int? order)
        {
            if (Sections.Any(e => e.SectionName == sectionName))
                return Sections.FirstOrDefault(e => e.SectionName == sectionName);

            // The group key and display name are copied at creation, so renaming this group later
            // does not update sections already made.
            var newValue = new RcValueSection { Name = nodeName, SectionName = sectionName, SectionGroupKey= this.SectionGroupKey, SectionGroupDisplayName = this.Name };
            // Without an explicit order the new section goes last: with 3 existing sections it
            // gets Order 3.
            newValue.Order = order ?? Sections.Count;
            var thisSection = newValue;
            Sections.Add(thisSection);
            return thisSection;
        }

        /// <summary>
        /// Falls back to an empty string so keys built from it never contain the text null.
        /// </summary>
        public string SectionGroupKey { get { return Name ?? "";  } }

        public void OnPropertyChanged([CallerMemberName] string name = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public override string ToString()
        {
            return Name ?? base.ToString();
        }

        private void UpdateSelected()
        {
            try
            {
                // The field is already set before this runs, so reading SelectedSection here does
                // not trigger the getter's default selection; any exception is kept in
                // LastException instead of being thrown.
                foreach (var value in Sections)
                    value.IsSelected = value == SelectedSection;
            }
            catch (Exception e)
            {
                LastException = e;
            }
        }
    }
}
