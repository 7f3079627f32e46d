/*
 * Models one editable parameter of a memory or system file as a bindable view model. It maps an
 * integer value to display text through RcValueDef.ValuePairs, and steps the value by list index
 * through Up/Down commands. It tracks dirtiness against the loaded InitialValue and offers revert
 * and factory-default reset. Definitions with exactly two entries act as a checkbox. When
 * IsSystemControlled is on, the value mirrors a counterpart RcValue in the connected drive's
 * system file in both directions. Broadcast changes go out through WeakReferenceMessenger and note
 * edits go to NoteUpdated. Both are debounced by one shared one-second dispatcher timer, and
 * Unhook detaches it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Input;
using Microsoft.Maui.Dispatching;
using RC600_Editor.Services;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Controls;
using Command = Microsoft.Maui.Controls.Command;

namespace RC600_Editor.Classes
{
    public class RcValue : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Row height while visible; IsVisible switches ItemHeight between this and 0.
        /// </summary>
        private const int VisibleItemHeight = 40;
        private bool _canCopyPaste;
        private string _copyPasteScope;
        private List<string> _displayValues;
        private string _groupDisplayName;
        private string _groupName;
        private int _groupOrder;
        private string _initialNoteValue;
        private bool _isBasketValue;
        private bool _isDirty;
        private int? _factoryDefaultValue;
        private bool _isNote;
        private bool _isReadOnly;
        private bool _isSystemControlled;
        private bool _isSystem;
        private string _note;
        private string _sectionDisplayName;
        private string _selectedDisplayValue;
        private bool _isStandard = true;
        private readonly TimeSpan _timerInterval = TimeSpan.FromMilliseconds(1000);
        private IDispatcherTimer _timer;
        private RcValueDef _valueDef;
        private RcValueGroup _valueGroup;
        private List<int> _values;
        private bool _isVisible = true;
        private int _itemHeight = VisibleItemHeight;
        /// <summary>
        /// -1 marks "no value yet"; it lets the constructor's first Value assignment pass the
        /// change check, and the ValueIndex getter skips its lookup while -1.
        /// </summary>
        private int _value = -1;
        private int _valueIndex = -1;
        private int _displayValuesCount;
        private bool _isChecked;
        private bool _isCheckable;
        private RcValue _systemRcValue;
        public Exception LastException;
        private bool _canResetToDefault;
        public bool IsFirstBroadcast { get; set; } = true;
        public int MinValueIndex { get; set; } = 0;
        public string ValueDefLookupPrefix { get; internal set; } = "";

        /// <summary>
        /// Commands are created first because the setters below call RaiseCanExecute on them.
        /// </summary>
        public RcValue(string memoryName, string displayName, string name, string parentNodeName, string rootNodeName, int value,
            RcValueDef valueDef, string valueType, int? defaultValue = null)
        {
            IndexUpCommand = new Command(IndexUp, () => CanIndexUp);
            IndexDownCommand = new Command(IndexDown, () => CanIndexDown);
            RevertCommand = new Command(Revert, () => true);
            ResetToDefaultCommand = new Command(ResetToDefault, () => true);

            InitialValue = value;
            _factoryDefaultValue = defaultValue;

            // Only values above MaxValue are handled here. A "default" def or a "dynamic" type
            // gets a synthetic three-entry def centred on the value; anything else falls back to
            // the def's DefaultValue. For value 120 with max 100 and type dynamic, the def becomes
            // {119, 120, 121}.
            if (InitialValue > valueDef.MaxValue)
            {
                if (valueDef.Name.Equals("default", StringComparison.OrdinalIgnoreCase) ||
                    valueType.Equals("dynamic", StringComparison.OrdinalIgnoreCase))
                    valueDef = CreateSingleValueValueDef(displayName, InitialValue);
                else
                    InitialValue = valueDef.DefaultValue;
            }

            MemoryName = memoryName;
            ValueDef = valueDef;
            ValueType = valueType;
            DisplayName = displayName;
            Name = name;
            ParentNodeName = parentNodeName;
            RootNodeName = rootNodeName;
            // Value is assigned before IsNote is set, because the Value setter ignores input once
            // IsNote is true; note entries still receive their initial value this way.
            Value = InitialValue;
            IsSystem = memoryName.Equals("SYSTEM1", StringComparison.OrdinalIgnoreCase) ||
                       memoryName.Equals("SYSTEM2", StringComparison.OrdinalIgnoreCase);
            if (valueDef.Name == "Unknown") IsReadOnly = true;
            // Clears any dirty flag raised while the initial assignments ran.
            IsDirty = false;

            if (valueType.Equals("Note", StringComparison.Ordinal))
            {
                IsNote = true;
                IsStandard = false;
            }

            // Exactly two value pairs make the entry checkable; checked means the value equals
            // MaxValue.
            _isCheckable = ValueDef.ValuePairs != null && ValueDef.ValuePairs.Count == 2;

            if (_isCheckable)
            {
                IsChecked = Value == ValueDef.MaxValue;
            }

            RaiseCanExecute();
        }

        private void RaiseCanExecute()
        {
            (IndexUpCommand as Command)?.ChangeCanExecute();
            (IndexDownCommand as Command)?.ChangeCanExecute();
        }

        public string BroadcastArgument { get; internal set; }
        public string BroadcastKey { get; internal set; }
        public bool BroadcastOnChange { get; internal set; }

        public bool CanCopyPaste
        {
            get => _canCopyPaste;
            set
            {
                _canCopyPaste = value;
                OnPropertyChanged("CanCopyPaste");
            }
        }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Ignored for non-checkable entries and for no-op changes. Otherwise the value is
                // forced to MaxValue or MinValue, and the Value setter then finds _isChecked
                // already consistent.
                if (!_isCheckable || _isChecked == value) return;

                _isChecked = value;

                if (_isChecked && _value != ValueDef.MaxValue)
                {
                    Value = ValueDef.MaxValue;
                }
                else if (!_isChecked && _value != ValueDef.MinValue)
                {
                    Value = ValueDef.MinValue;
                }

                OnPropertyChanged("IsChecked");
            }
        }

        public string Comment { get; internal set; }

        public bool CanResetToDefault
        {
            get => _canResetToDefault;
            set
            {
                _canResetToDefault = value;
                OnPropertyChanged("CanResetToDefault");
            }
        }

        public string ResetToDefaultTooltipText
        {
            get
            {
                // Describes the factory default through the current def, so a missing key shows
                // "undefined".
                if (_factoryDefaultValue.HasValue)
                {
                    return $"Reset to factory default: {GetDisplayValue(_factoryDefaultValue.Value)}";
                }
                return "Reset to factory default (not available)";
            }
        }

        public string CopyPasteScope
        {
            get => _copyPasteScope;
            set
            {
                _copyPasteScope = value;
                OnPropertyChanged("CopyPasteScope");
            }
        }

        public string DefaultDisplayValue => GetDisplayValue(_valueDef.DefaultValue);

        public string DisplayName { get; set; }

        public string DisplayValue => GetDisplayValue(_value);

        public List<string> DisplayValues
        {
            get
            {
                // Built lazily from the def's pair values in dictionary order, matching the order
                // of Values.
                if (_displayValues == null && _valueDef.ValuePairs != null)
                    _displayValues = _valueDef.ValuePairs.Values.ToList();

                return _displayValues;
            }
            set
            {
                _displayValues = value;
                OnPropertyChanged("DisplayValues");
            }
        }

        public int DisplayValuesCount
        {
            get
            {
                // Caches the first non-zero count of the _displayValues field. Later def changes
                // do not refresh it unless the setter is used.
                if (_displayValuesCount == 0)
                    _displayValuesCount = _displayValues.Count;

                return _displayValuesCount;
            }
            set
            {
                _displayValuesCount = value;
                OnPropertyChanged("DisplayValuesCount");
            }
        }

        public string GroupDisplayName
        {
            get => _groupDisplayName;
            set
            {
                _groupDisplayName = value;
                OnPropertyChanged("GroupDisplayName");
            }
        }

        public string SectionDisplayName
        {
            get => _sectionDisplayName;
            set
            {
                _sectionDisplayName = value;
                OnPropertyChanged("SectionDisplayName");
            }
        }

        public string SectionGroupDisplayName { get; private set; }

        public string GroupName
        {
            get => _groupName;
            set
            {
                _groupName = value;
                OnPropertyChanged("GroupName");
            }
        }

        public int GroupOrder
        {
            get => _groupOrder;
            set
            {
                _groupOrder = value;
                OnPropertyChanged("GroupOrder");
            }
        }

        public ICommand IndexDownCommand { get; private set; }
        public ICommand IndexUpCommand { get; private set; }

        public int InitialValue { get; }
        public bool IsBitwise { get; internal set; }

        public bool IsDirty
        {
            get => _isDirty;
            set
            {
                // Raises IsDirty only on an actual change.
                if (_isDirty != value)
                {
                    _isDirty = value;
                    OnPropertyChanged("IsDirty");
                }
            }
        }

        public bool IsBasketValue
        {
            get => _isBasketValue;
            set
            {
                _isBasketValue = value;
                OnPropertyChanged("IsBasketValue");
            }
        }

        public bool IsNote
        {
            get => _isNote;
            set
            {
                _isNote = value;
                OnPropertyChanged("IsNote");
            }
        }

        public bool IsReadOnly
        {
            get => _isReadOnly;
            set
            {
                _isReadOnly = value;
                OnPropertyChanged("IsReadOnly");
            }
        }

        public bool IsStandard
        {
            get => _isStandard;
            set
            {
                _isStandard = value;
                OnPropertyChanged("IsStandard");
            }
        }

        public bool IsSystem
        {
            get => _isSystem;
            set
            {
                _isSystem = value;
                OnPropertyChanged("IsSystem");
            }
        }

        public bool IsSystemControlled
        {
            get => _isSystemControlled;
            set
            {
                // Turning this on links to the system file value whose key is this Key with "mem|"
                // replaced by "sys|", and copies its value. If no drive system file or no match
                // exists, a warning is logged and the value stays local. Turning it off drops the
                // link and restores InitialValue.
                if (_isSystemControlled != value)
                {
                    _isSystemControlled = value;
                    OnPropertyChanged("IsSystemControlled");
                    if (_isSystemControlled)
                    {
                        if (CommonObjectService.ConnectedDrive.HasSystemFile && CommonObjectService.ConnectedDrive.SystemFile != null)
                        {
                            if (!CommonObjectService.ConnectedDrive.SystemFile.IsInitialized)
                            {
                            }

                            var systemKey = Key.Replace("mem|", "sys|");
                            var systemRcValue = CommonObjectService.ConnectedDrive.SystemFile.GetRcValueByKey(systemKey);
                            if (systemRcValue != null)
                            {
                                SystemRcValue = systemRcValue;
                                Value = systemRcValue.Value;
                            }
                            else
                            {
                                CommonObjectService.LogWarning($"System RcValue with key '{systemKey}' not found in System File");
                            }
                        }
                    }
                    else
                    {
                        SystemRcValue = null;
                        Value = InitialValue;
                    }
                }
            }
        }

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible != value)
                {
                    _isVisible = value;
                    OnPropertyChanged("IsVisible");
                    ItemHeight = _isVisible ? VisibleItemHeight : 0;
                }
            }
        }

        public int ItemHeight
        {
            get => _itemHeight;
            set
            {
                _itemHeight = value;
                OnPropertyChanged("ItemHeight");
            }
        }

        public RcValue SystemRcValue
        {
            get => _systemRcValue;
            set
            {
                // Moves the PropertyChanged subscription from the old counterpart to the new one,
                // so only one system value drives this entry.
                if (_systemRcValue != null)
                {
                    _systemRcValue.PropertyChanged -= SystemRcValueOnPropertyChanged;
                }

                _systemRcValue = value;

                if (_systemRcValue != null)
                {
                    _systemRcValue.PropertyChanged += SystemRcValueOnPropertyChanged;
                }
                OnPropertyChanged("SystemRcValue");
            }
        }

        private void SystemRcValueOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Mirrors counterpart changes. The Value setter pushes changes back only when they
            // differ, which stops the two objects echoing each other.
            if (IsSystemControlled && e.PropertyName == "Value")
            {
                Value = _systemRcValue.Value;
            }
        }

        public string Key
        {
            get
            {
                // Key includes the trimmed display name, while TechnicalKey uses only the node
                // path. Two entries on the same node can share a TechnicalKey but have different
                // Keys.
                return $"{RootNodeName}|{ParentNodeName}|{Name}|{DisplayName.Trim()}";
            }
        }

        public string TechnicalKey
        {
            get
            {
                return $"{RootNodeName}|{ParentNodeName}|{Name}";
            }
        }

        public string MaxDisplayValue => GetDisplayValue(_valueDef.MaxValue);
        public int MaxValue => _valueDef.MaxValue;
        public int MaxValueIndex => Values.Count - 1;

        public string MemoryName { get; set; }

        public string MinDisplayValue => GetDisplayValue(_valueDef.MinValue);
        public int MinValue => _valueDef.MinValue;
        public string Name { get; set; }

        public string Note
        {
            get => _note;
            set
            {
                // The first assignment only records the baseline note. Later, any value different
                // from that baseline sets noteChanged for good, and from then on every assignment
                // restarts the one-second timer. NoteUpdated therefore fires once, one second
                // after typing stops. Without a running Application no timer exists and
                // NoteUpdated never fires.
                if (_initialNoteValue == null)
                {
                    _initialNoteValue = value;
                    _note = value;
                }

                if (value != _initialNoteValue || noteChanged)
                {
                    _note = value;
                    noteChanged = true;

                    if (_timer == null)
                    {
                        if (Application.Current != null) _timer = Application.Current.Dispatcher.CreateTimer();
                        if (_timer != null)
                        {
                            _timer.Interval = _timerInterval;
                            _timer.Tick += TimerOnTick;
                        }
                    }

                    // ReSharper disable once UseNullPropagation
                    if (_timer != null)
                    {
                        _timer.Stop();
                        _timer.Start();
                    }
                }

                OnPropertyChanged("Note");
            }
        }

        public Action<RcValue> NoteUpdated { get; set; }

        public int Order { get; set; }

        public string ParentNodeName { get; set; }

        public ICommand RevertCommand { get; private set; }
        public ICommand ResetToDefaultCommand { get; private set; }

        public string RootNodeName { get; set; }

        public string SelectedDisplayValue
        {
            get => _selectedDisplayValue;
            set
            {
                // Null, unchanged text and note entries are ignored. Text is mapped to the first
                // matching index in DisplayValues; unmatched text gives -1, which the ValueIndex
                // setter ignores.
                if (_isNote) return;
                
                if (value != null && _selectedDisplayValue != value)
                {
                    _selectedDisplayValue = value;
                    OnPropertyChanged("SelectedDisplayValue");
                    if (_valueDef.ValuePairs != null) ValueIndex = DisplayValues.IndexOf(_selectedDisplayValue);
                }
            }
        }

        public string SystemKey { get; internal set; }
        public string Tag { get; internal set; }

        public int Value
        {
            get => _value;
            set
            {
                if (_isNote) return;
                
                if (_value != value)
                {
                    _value = value;

                    // An out-of-range value on a three-entry def regrows the synthetic def around
                    // it. For example, {119, 120, 121} receives 125 and becomes {124, 125, 126}.
                    // Other defs keep the value even though it has no display text.
                    if (_value < _valueDef.MinValue || _value > _valueDef.MaxValue)
                        if (_valueDef.ValuePairs.Count == 3)
                            ValueDef = CreateSingleValueValueDef(DisplayName, _value);

                    // Syncs the selection to the new value; the resulting ValueIndex assignment
                    // writes back the same number, so it does not recurse further.
                    SelectedDisplayValue = DisplayValue;
                    OnPropertyChanged("Value");
                    OnPropertyChanged("DisplayValue");

                    if (_isCheckable && _isChecked != (_value == ValueDef.MaxValue))
                    {
                        _isChecked = _value == ValueDef.MaxValue;
                        OnPropertyChanged("IsChecked");
                    }

                    if (BroadcastOnChange) BroadcastChange();
                }

                // These steps run even when the value is unchanged, so re-assigning the same value
                // still re-syncs the counterpart and refreshes dirty, reset and command state.
                if (IsSystemControlled && SystemRcValue != null)
                {
                    if (SystemRcValue.Value != _value)
                        SystemRcValue.Value = _value;
                }

                // While system-controlled, dirtiness is left as it was because the value comes
                // from the system file.
                if (!IsSystemControlled)
                    IsDirty = _value != InitialValue;

                CanResetToDefault = _factoryDefaultValue.HasValue && _value != _factoryDefaultValue.Value;
                RaiseCanExecute();
            }
        }

        public RcValueDef ValueDef
        {
            get => _valueDef;
            set
            {
                _valueDef = value;
                OnPropertyChanged("ValueDef");
                
                // Values and DisplayValues are rebuilt from the new def so index lookups match its
                // key order. The notifications below refresh every derived binding.
                Values = null;
                DisplayValues = null;
                
                Values = _valueDef.ValuePairs.Keys.ToList();
                DisplayValues = _valueDef.ValuePairs.Values.ToList();
                
                SelectedDisplayValue = DisplayValue;
                OnPropertyChanged("MinDisplayValue");
                OnPropertyChanged("MaxDisplayValue");
                OnPropertyChanged("DefaultDisplayValue");
                OnPropertyChanged("Value");
                OnPropertyChanged("DisplayValue");
                OnPropertyChanged("SelectedDisplayValue");
                OnPropertyChanged("MinValue");
                OnPropertyChanged("MaxValue");
                OnPropertyChanged("ValueIndex");
                OnPropertyChanged("MaxValueIndex");
                OnPropertyChanged("MaxValueIndex");
                OnPropertyChanged("Values");
                OnPropertyChanged("DisplayValues");
                OnPropertyChanged("IsDirty");
            }
        }

        public RcValueGroup ValueGroup
        {
            get => _valueGroup;
            set
            {
                _valueGroup = value;
                // A null group leaves the previous group name, display name and order in place.
                if (_valueGroup == null) return;
                GroupName = _valueGroup.Name;
                GroupDisplayName = _valueGroup.DisplayName;
                GroupOrder = _valueGroup.Order;
            }
        }

        public int ValueIndex
        {
            get
            {
                // Recomputed from Value on each read, so it follows changes made through Value;
                // the field keeps the last result for CanIndexDown and IndexUp/IndexDown.
                if (_value != -1 && _values != null) _valueIndex = _values.IndexOf(Value);
                return _valueIndex;
            }
            set
            {
                if (_isNote) return;
                
                // Ignores -1, unchanged indices and a missing list; otherwise the index selects
                // the value from Values.
                if (_valueIndex != value && value != -1 && _values != null)
                {
                    _valueIndex = value;
                    Value = _values[_valueIndex];
                    OnPropertyChanged("ValueIndex");
                }

                RaiseCanExecute();
            }
        }

        public List<int> Values
        {
            get
            {
                if (_values == null && _valueDef.ValuePairs != null) _values = _valueDef.ValuePairs.Keys.ToList();
                return _values;
            }
            set
            {
                _values = value;
                OnPropertyChanged("Values");
                RaiseCanExecute();
            }
        }

        private RcValueSection _valueSection;

        public RcValueSection ValueSection
        {
            get
            {
                return _valueSection;
            }
            set
            {
                _valueSection = value;
                if (_valueSection != null)
                {
                    SectionDisplayName = _valueSection.DisplayName;
                    SectionGroupDisplayName = _valueSection.SectionGroupDisplayName;
                }
            }
        }

        public string ValueType { get; internal set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public void BroadcastChange()
        {
            // The first broadcast is sent at once. Each later call restarts the shared one-second
            // timer, so a burst of changes sends only one message after the last.
            if (IsFirstBroadcast)
            {
                IsFirstBroadcast = false;
                SendChange();
                return;
            }

            if (_timer == null)
            {
                if (Application.Current != null) _timer = Application.Current.Dispatcher.CreateTimer();
                if (_timer != null)
                {
                    _timer.Interval = _timerInterval;
                    _timer.Tick += TimerOnTick;
                }
            }

            // ReSharper disable once UseNullPropagation
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Start();
            }
        }

        private void CallNoteUpdated()
        {
            NoteUpdated?.Invoke(this);
        }

        private bool CanIndexDown => !IsReadOnly && _valueIndex > 0;

        public bool CanIndexUp
        {
            get
            {
                if (_values == null) return false;
                return !IsReadOnly && _valueIndex < _values.Count - 1;
            }
        }

        private static RcValueDef CreateSingleValueValueDef(string displayName, int value)
        {
            // Keys value−1, value and value+1 with their numbers as labels, and value as the def's
            // default. For 120 that is {119:"119", 120:"120", 121:"121"}.
            var valuePairs = new Dictionary<int, string>
            {
                { value - 1, (value - 1).ToString() },
                { value, value.ToString() },
                { value + 1, (value + 1).ToString() }
            };

            var ret = new RcValueDef(displayName, valuePairs, value, null, null, false);

            return ret;
        }

        ~RcValue()
        {
            Unhook();
        }


        public void Dispose()
        {
            Unhook();
            GC.SuppressFinalize(this);
        }

        private string GetDisplayValue(int value)
        {
            // "undefined" covers both a def without pairs and a value with no pair.
            if (_valueDef.ValuePairs == null) return "undefined";

            var ret = "";

            if (_valueDef.ValuePairs.TryGetValue(value, out ret)) return ret;

            return "undefined";
        } 

        private void IndexDown()
        {
            // Both step commands clamp to the list bounds, so repeated presses at an end leave the
            // index where it is.
            ValueIndex = Math.Max(_valueIndex - 1, 0);
        }

        private void IndexUp()
        {
            ValueIndex = Math.Min(_valueIndex + 1, _values.Count - 1);
        }

        public void OnPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private void Revert()
        {
            Value = InitialValue;
        }

        private void ResetToDefault()
        {
            if (_factoryDefaultValue.HasValue)
            {
                // Does nothing when no factory default was supplied.
                Value = _factoryDefaultValue.Value;
            }
        }

        internal void SendChange()
        {
            // The payload carries this instance, its memory name and BroadcastKey, so receivers
            // can read the current value.
            var payload = new ValueBroadcastMessagePayload(this, MemoryName, BroadcastKey);
            WeakReferenceMessenger.Default.Send(new ValueBroadcastMessage(payload));
        }

        private void TimerOnTick(object sender, EventArgs e)
        {
            // One-shot tick: the timer is stopped first, then a note entry calls NoteUpdated and
            // any other entry broadcasts.
            _timer.Stop();
            if (IsNote) CallNoteUpdated();
            else
                SendChange();
        }

        private bool noteChanged;

        public void Unhook()
        {
            // Detaches the timer handler and clears NoteUpdated so pending ticks cause no
            // callbacks. Any exception is kept in LastException rather than thrown, since this
            // also runs from the finalizer.
            try
            {
                if (_timer != null)
                    _timer.Tick -= TimerOnTick;

                NoteUpdated = null;
            }
            catch (Exception e)
            {
                LastException = e;
            }
        }
    }
}
