/*
 * Builds a bindable collection of WAV entries for one folder. Refresh picks between two paths.
 * When the folder is the root of a connected drive with memories, GetConnectedDriveWavs groups
 * existing WAVs under one directory entry per memory. Otherwise it gives a flat recursive file
 * listing. Both paths build a fresh collection and assign it in one step, raising a single change
 * notification. Failures are stored in LastException rather than thrown, and FileManagers keeps
 * its previous contents.
 */
using RC600_Editor.Services;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace RC600_Editor.Classes
{
    public class WavDirectory : INotifyPropertyChanged
    {
        private string _rootDirectoryPath;
        private bool _isRcWavDirectory;

        /// <summary>
        /// This property holds the last exception that occurred during the refresh operation.
        /// </summary>
        public Exception LastException;
        /// <summary>
        /// Starts empty so bindings see a collection before the first Refresh.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<FileManager> fileManagers = [];
        public WavDirectory(string rootDirectoryPath, bool isRcWavDirectory = true)
        {
            _rootDirectoryPath = rootDirectoryPath;
            _isRcWavDirectory = isRcWavDirectory;

            // The command can always execute and runs Refresh synchronously on the calling thread.
            RefreshCommand = new Command(() => Refresh(), () => true);
        }

        /// <summary>
        /// Populates the FileManagers collection with WAV files found in the directory specified by RootDirectoryPath.
        /// If the directory is the root of the connected drive, the WAV files are grouped by memory location.
        /// Otherwise this method searches for WAV files recursively and updates the FileManagers collection with the results.
        /// If the directory does not exist or an error occurs, the error is stored in LastException.
        /// </summary>
        public void Refresh()
        {
            // A missing folder records the error and returns without touching FileManagers.
            if (!Directory.Exists(RootDirectoryPath))
            {
                LastException = new DirectoryNotFoundException($"Directory not found: {RootDirectoryPath}");
                return;
            }
            try
            {
                // All four conditions must hold for the grouped view. The root path comparison
                // uses exact, case-sensitive string equality, so the same folder written
                // differently falls through to the flat listing.
                if (CommonObjectService.ConnectedDrive != null &&
                    CommonObjectService.ViewModel.IsConnected &&
                    CommonObjectService.ConnectedDrive.RootFolderPath == RootDirectoryPath &&
                    CommonObjectService.ConnectedDrive.MemoryList.Any())
                {
                    GetConnectedDriveWavs();
                    return;
                }
                // Searches every subdirectory; an access or IO error throws here and is caught
                // below.
                var files = Directory.GetFiles(RootDirectoryPath, "*.wav", SearchOption.AllDirectories);
                // Filled in full before assignment, so listeners get one notification instead of
                // one per item.
                var list = new System.Collections.ObjectModel.ObservableCollection<FileManager>();
                foreach (var file in files)
                {
                    FileInfo fileInfo = new(file);
                    // Flat entries carry a FontImageSource icon, while grouped entries set only
                    // the Glyph string.
                    FileManager fileManager = new()
                    {
                        Path = file,
                        ItemName = fileInfo.Name,
                        ImageIcon = new FontImageSource
                        {
                            FontFamily = "FAL",
                            Glyph = "f478",
                            Size = 32,
                            Color = Colors.Black
                        }
                    };
                    list.Add(fileManager);
                }
                FileManagers = list;

            }
            catch (Exception ex)
            {
                LastException = ex;
            }
        }

        private void GetConnectedDriveWavs()
        {
            try
            {
                // Repeats the caller's checks so the method returns with no change if the drive
                // state does not match this directory.
                if (CommonObjectService.ConnectedDrive.MemoryList == null || CommonObjectService.ConnectedDrive.RootFolderPath != RootDirectoryPath || !CommonObjectService.ConnectedDrive.MemoryList.Any())
                {
                    return;
                }

                var list = new System.Collections.ObjectModel.ObservableCollection<FileManager>();
                foreach (var rcFile in CommonObjectService.ConnectedDrive.MemoryList)
                {
                    bool subHasItems = false;
                    // Called before reading rcFile.WavFiles below.
                    rcFile.GetWavs();
                    // The stored tempo is divided by ten, so a value of 1200 gives 120.0 BPM; each
                    // child entry copies the same tempo and measures.
                    var bpm = rcFile.GetMasterTempo() / 10d;
                    var masterMeasures = rcFile.GetMasterMeasures();
                    FileManager directoryManager = new()
                    {
                        Bpm = bpm,
                        MasterMeasures = masterMeasures,
                        IsDirectory = true,
                        ItemName = rcFile.Name,
                        Glyph = "\uF07B"
                    };
                    foreach (var wav in rcFile.WavFiles)
                    {
                        // Entries whose file is absent are skipped and do not count toward
                        // subHasItems.
                        if (!wav.Exists)
                        {
                            continue;
                        }
                        subHasItems = true;
                        FileInfo fileInfo = new(wav.FileLocation);
                        FileManager fileManager = new()
                        {
                            Bpm = bpm,
                            MasterMeasures = masterMeasures,

                            Path = wav.FileLocation,
                            ItemName = fileInfo.Name,
                            Glyph = "\uF478"
                        };
                        directoryManager.SubFiles.Add(fileManager);
                    }
                    // A memory with no existing WAV files is left out of the list entirely.
                    if (subHasItems)
                        list.Add(directoryManager);
                }
                // Assigned only after every memory is processed, so an exception partway leaves
                // the previous list in place.
                FileManagers = list;
            }
            catch (Exception ex)
            {
                LastException = ex;
            }
        }
        public bool IsRcWavDirectory
        {
            get => _isRcWavDirectory;
            set
            {
                // Raises the notification even when the value is unchanged, and does not trigger a
                // Refresh.
                _isRcWavDirectory = value;
                OnPropertyChanged(nameof(IsRcWavDirectory));
            }
        }

        public string RootDirectoryPath
        {
            get => _rootDirectoryPath;
            set
            {
                // Changing the path does not reload the files; Refresh or RefreshCommand must be
                // called afterwards.
                _rootDirectoryPath = value;
                OnPropertyChanged(nameof(RootDirectoryPath));
            }
        }
        /// <summary>
        /// This property holds the collection of FileManager objects representing WAV files in the directory.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<FileManager> FileManagers
        {
            get => fileManagers;
            set
            {
                fileManagers = value;
                OnPropertyChanged(nameof(FileManagers));
            }
        }

        public ICommand RefreshCommand { get; private set; }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// The setters pass names explicitly with nameof, and the CallerMemberName default applies
        /// only to calls made without an argument.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string name = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    }
}
