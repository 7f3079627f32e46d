/*
 * Represents one memory file in a set list, with the values the list UI binds to. The constructor
 * reads the memory name, number and zero-based id from the file name, and the sibling WAVE and
 * DATA folders from the folder layout. It then wires the UI commands, loads the display name
 * through XmlHelper, and starts validation through RcFile. Save writes the edited name back by
 * replacing the NAME fragment in the file text. Delete hands the entry back to its owning
 * RcSetList. Drag flags and every settable property raise PropertyChanged, so bound views refresh.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Input;
using Microsoft.Maui.Controls;

namespace RC600_Editor.Classes
{
    public class RcSetListEntry : INotifyPropertyChanged, IRcFile
    {
        private string _fileName;
        private string _hardwareName;
        private bool _isBeingDragged;
        private bool _isBeingDraggedOver;
        private bool _isSelected;
        private int _memoryId;
        private string _memoryName;
        private string _memoryNumber;
        private string _name;
        private RcSetList _setList;
        private string _wavDir;
        private string _dataDir;

        public string DirectoryPath { get; private set; }
        public bool HasValidXml { get; set; } = false;
        public bool HadCorruptXml { get; set; } = false;

        public RcSetListEntry(RcSetList setList, string fileName)
        {
            SetList = setList;
            FileName = fileName;
            // An empty string, not null, is stored when the file has no parent directory.
            DirectoryPath = System.IO.Directory.GetParent(fileName)?.FullName ?? string.Empty;

            // Memory name is the first six characters plus characters 7–8 of the bare file name.
            // For "MEMORY012A.RC0" that is "MEMORY" + "12" = "MEMORY12", so MemoryNumber is "12"
            // and MemoryId is 11. A bare name shorter than nine characters, or a non-numeric
            // number part, throws here.
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
            MemoryName = fileNameWithoutExtension.Substring(0, 6) + fileNameWithoutExtension.Substring(7, 2);
            MemoryNumber = MemoryName.Substring(6, MemoryName.Length - 6);
            MemoryId = Convert.ToInt32(MemoryNumber) - 1;
            // WAVE and DATA are looked up beside the memory file's folder, under its grandparent;
            // without a grandparent both stay null.
            var parentOfMemoryDir = Directory.GetParent(fileName)?.Parent;
            if (parentOfMemoryDir != null)
            {
                WavDir = Path.Combine(parentOfMemoryDir.FullName, "WAVE");
                DataDir = Path.Combine(parentOfMemoryDir.FullName, "DATA");
            }

            InitCommands();
            GetName();

            // The validation call is not awaited, so the constructor can return before it
            // finishes.
            RcFile.ValidateMemoryFileAsync(this);
        }

        public bool IsMemoryFile => true;

        public void ReLoad()
        {
            GetName();
        }

        public ICommand DeleteCommand { get; set; }

        public string FileNameA
        {
            get
            {
                if (String.IsNullOrEmpty(_fileName)) return String.Empty;

                // Swaps the last five characters (one letter plus ".RC0") for "A.RC0", so
                // "MEMORY012B.RC0" becomes "MEMORY012A.RC0"; FileNameB does the same with "B".
                return _fileName[..^5] + "A.RC0";
            }
        }

        public string FileNameB
        {
            get
            {
                if (String.IsNullOrEmpty(_fileName)) return String.Empty;

                return _fileName[..^5] + "B.RC0";
            }
        }

        public ICommand ItemDragged { get; set; }
        public ICommand ItemDraggedOver { get; set; }
        public ICommand ItemDragLeave { get; set; }
        public ICommand ItemDropped { get; set; }

        public string MemoryNumber
        {
            get => _memoryNumber;
            set
            {
                _memoryNumber = value;
                OnPropertyChanged("MemoryNumber");
            }
        }

        public RcSetList SetList
        {
            get => _setList;
            set
            {
                _setList = value;
                OnPropertyChanged("SetList");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string FileName
        {
            get => _fileName;
            set
            {
                _fileName = value;
                OnPropertyChanged("FileName");
            }
        }

        public string HardwareName
        {
            get
            {
                // Loaded lazily on first read; GetHardwareName never returns blank, so the file is
                // read at most once until the setter clears it. The lazy fill raises no
                // PropertyChanged.
                if (String.IsNullOrWhiteSpace(_hardwareName)) _hardwareName = GetHardwareName();

                return _hardwareName;
            }
            set
            {
                _hardwareName = value;
                OnPropertyChanged("HardwareName");
            }
        }

        public bool IsBeingDragged
        {
            get => _isBeingDragged;
            set
            {
                _isBeingDragged = value;
                OnPropertyChanged("IsBeingDragged");
            }
        }

        public bool IsBeingDraggedOver
        {
            get => _isBeingDraggedOver;
            set
            {
                _isBeingDraggedOver = value;
                OnPropertyChanged("IsBeingDraggedOver");
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public int MemoryId
        {
            get => _memoryId;
            set
            {
                _memoryId = value;
                OnPropertyChanged("MemoryId");
            }
        }

        public string MemoryName
        {
            get => _memoryName;
            set
            {
                _memoryName = value;
                OnPropertyChanged("MemoryName");
            }
        }

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        public async Task Save()
        {
            var xml = await File.ReadAllTextAsync(FileName);
            // Only the NAME fragment text is edited, so the rest of the file keeps its exact
            // formatting.
            var currentNameFrag = XmlHelper.GetFragment(xml, "<NAME>", "</NAME>");
            var nameElement = XElement.Parse(currentNameFrag);
            // The name is padded with spaces to 16 characters, and each child element of NAME
            // receives the character code of one position. For "Intro", the first child gets 73
            // and positions 6–16 get 32. Characters beyond the number of child elements are not
            // written.
            var nameString = _name.PadRight(16);
            var chrIndex = 0;
            foreach (var el in nameElement.Elements())
            {
                var chr = nameString[chrIndex];
                el.Value = Convert.ToString((int)chr);
                chrIndex++;
            }

            var newNameFrag = nameElement.ToString();
            // String replace swaps every occurrence of the old fragment text, then the whole file
            // is rewritten in place.
            xml = xml.Replace(currentNameFrag, newNameFrag);
            await File.WriteAllTextAsync(FileName, xml);
        }

        public string DataDir
        {
            get => _dataDir;
            set
            {
                _dataDir = value;
                OnPropertyChanged("DataDir");
            }
        }

        public string WavDir
        {
            get => _wavDir;
            set
            {
                _wavDir = value;
                OnPropertyChanged("WavDir");
            }
        }

        private async Task Delete()
        {
            // Passes true to the set list's DeleteItem, which does the removal.
            await _setList.DeleteItem(this, true);
        }

        public string GetHardwareName()
        {
            var hardwareName = XmlHelper.GetHardwareName(_fileName);

            if (String.IsNullOrWhiteSpace(hardwareName)) hardwareName = "unknown";

            return hardwareName;
        }

        public void GetName()
        {
            var name = XmlHelper.GetName(_fileName);
            // Blank names become "unknown", and assigning Name raises PropertyChanged for bound
            // views.
            if (String.IsNullOrWhiteSpace(name)) name = "unknown";

            Name = name;
        }

        private void InitCommands()
        {
            // Drag commands only toggle the two flags; a drop clears IsBeingDragged but leaves
            // IsBeingDraggedOver as it is.
            DeleteCommand = new Command(async () => await Delete());

            ItemDragged = new Command(() => { IsBeingDragged = true; });

            ItemDraggedOver = new Command(() => { IsBeingDraggedOver = true; });

            ItemDragLeave = new Command(() => { IsBeingDraggedOver = false; });

            ItemDropped = new Command(() => { IsBeingDragged = false; });
        }

        public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = "")
        {
            // Every caller passes the property name explicitly, so CallerMemberName's default is
            // not relied on.
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
