using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;

namespace RC600_Editor.Classes;

/// <summary>
/// A node of the WAV studio's file tree: a WAV file, or a memory holding its tracks' WAVs in
/// SubFiles, with the memory's tempo and length in bars.
/// </summary>
public class FileManager
{
    public string Path { get; set; }
    public string ItemName { get; set; }
    public ImageSource ImageIcon { get; set; }
    public string Glyph { get; set; }
    public double Bpm { get; set; }
    public int MasterMeasures { get; set; }
    public bool IsDirectory { get; set; }
    public ObservableCollection<FileManager> SubFiles { get; set; } = [];
}
