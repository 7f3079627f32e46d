using System.Xml.Linq;
using RC600_Editor.Services;

namespace RC600_Editor.Classes;

/// <summary>
/// The editor's own notes file beside the memories (DATA/EDITOR.RCE): a note for the drive (the
/// ROOT location), one LOCATION element per memory in memory order holding that memory's notes by
/// name, and the memory last opened. Every change is written to the file at once.
/// </summary>
public class RcEditorFile
{
    private const string Root = "ROOT";
    private const string Location = "LOCATION";
    private readonly string _fileName;
    private readonly XElement _editor;

    public RcEditorFile(string fileName)
    {
        _fileName = fileName;
        try
        {
            _editor = XElement.Load(fileName);
        }
        catch (Exception ex)
        {
            CommonObjectService.LogError($"Failed to read editor file {fileName}", ex);
            _editor = new XElement("editor");
        }
    }

    public int LastActiveMemory
    {
        get => (int?)_editor.Element(nameof(LastActiveMemory)) ?? 0;
        set
        {
            _editor.SetElementValue(nameof(LastActiveMemory), value);
            Save();
        }
    }

    /// <summary>
    /// The location is "ROOT" or a zero-based memory index.
    /// </summary>
    public string GetLocationNote(string location, string noteName = "NOTE") =>
        GetLocationElement(location).Element(noteName)?.Value ?? string.Empty;

    public void SetLocationNote(string location, string note, string noteName = "NOTE")
    {
        GetLocationElement(location).SetElementValue(noteName, note ?? string.Empty);
        Save();
    }

    /// <summary>
    /// Moves a memory's notes as ObservableCollection.Move moves the memory.
    /// </summary>
    public void MoveLocation(int oldIndex, int newIndex)
    {
        if (oldIndex == newIndex) return;
        GetLocationElement(Math.Max(oldIndex, newIndex).ToString());
        var locations = _editor.Elements(Location).ToList();
        var moved = locations[oldIndex];
        moved.Remove();
        locations.RemoveAt(oldIndex);
        if (newIndex < locations.Count) locations[newIndex].AddBeforeSelf(moved);
        else locations[^1].AddAfterSelf(moved);
        Save();
    }

    private XElement GetLocationElement(string location)
    {
        if (location == Root)
        {
            var root = _editor.Element(Root);
            if (root == null) _editor.Add(root = new XElement(Root));
            return root;
        }

        var index = int.Parse(location);
        var locations = _editor.Elements(Location).ToList();
        while (locations.Count <= index)
        {
            var element = new XElement(Location);
            _editor.Add(element);
            locations.Add(element);
        }

        return locations[index];
    }

    private void Save()
    {
        try
        {
            _editor.Save(_fileName);
        }
        catch (Exception ex)
        {
            CommonObjectService.LogError($"Failed to write editor file {_fileName}", ex);
        }
    }
}
