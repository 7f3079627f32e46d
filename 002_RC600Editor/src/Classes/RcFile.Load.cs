using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RC600_Editor.Services;
using RC600_Editor.ViewModels;
using Path = System.IO.Path;

namespace RC600_Editor.Classes;

/// <summary>
/// Finds the system, rhythm, memory and editor files in a folder and, where several versions exist,
/// the one with the highest count.
/// </summary>
internal class RcFileVersionInfo
{
    public string? EditorFileName { get; set; }

    public bool HasEditorFile { get; set; }

    public List<string> ErrorFileNames { get; set; } = new List<string>();


    public string? SystemFileName { get; set; }

    public string? RhythmFileName { get; set; }

    public List<string>? MemoryFileNames { get; set; }

    /// <summary>
    /// With a search pattern, that pattern replaces both the system and rhythm patterns, and memory
    /// and editor files are not scanned.
    /// </summary>
    public void GetFileVersionInfo(string directoryPath, string? searchPattern = null)
    {
        ErrorFileNames.Clear();

        // Gather the candidate file lists using the specified patterns.
        var matchedSystemFileNames = Directory.EnumerateFiles(directoryPath, searchPattern ?? "SYST*.RC0").ToList();
        var rhythmFileNames = Directory.EnumerateFiles(directoryPath, searchPattern ?? "RHYTHM.RC0").ToList();
        if (rhythmFileNames.Count > 0)
        {
            RhythmFileName = rhythmFileNames.First();
        }


        // First pass: read the count and file details of the matched system files.
        var systemFileInfos = matchedSystemFileNames
            .AsParallel()
            .Select(GetCountDetails)
            .ToList();

        // Order the results by count (descending) then by file name (ascending)
        // and select the first file from this sorted list.
        var selectedSysFileInfo = systemFileInfos
            .OrderByDescending(t => t.Item1) // Item1 is our count
            .ThenBy(t => t.Item2)            // Item2 is the file name
            .FirstOrDefault();


        // SystemFileName takes the first file with the highest count, not the name-ordered pick
        // above, so among equal counts the choice follows the list order.
        if (selectedSysFileInfo is not null)
        {
            SystemFileName = systemFileInfos
                .MaxBy(t => t.Item1)
                ?.Item2;
        }

        if (searchPattern is null)
        {
            var matchedMemoryFileNames = Directory.EnumerateFiles(directoryPath, "MEMORY*.RC0").ToList();
            
            // Second pass: read the count and file details of all "MEMORY*.RC0" files.
            var tupleList = matchedMemoryFileNames
                .AsParallel()
                .Select(GetCountDetails)
                .ToList();


            // Keep, per memory, the file with the highest count.
            var tmpDictionary = new Dictionary<string, string>();
            // Ordering by memory key, then count and name descending means TryAdd keeps the
            // highest count for each memory. For example MEMORY001A with count 5 and MEMORY001B
            // with count 7 share the key MEMORY001, and the B file is kept.
            foreach (var t in tupleList.OrderBy(t => t.Item3).ThenByDescending(t => t.Item1)
                         .ThenByDescending(t => t.Item2))
            {
                var key = t.Item3;
                tmpDictionary.TryAdd(key, t.Item2);
            }

            MemoryFileNames = new List<string>();
            foreach (var kvp in tmpDictionary)
            {
                MemoryFileNames.Add(kvp.Value);
            }

            // Files whose count could not be read, including undersized memory files, are reported
            // as errors, but may still be chosen when they are a memory's only file.
            foreach (var t in tupleList.Where(t => t.Item1 == -1))
            {
                ErrorFileNames.Add(t.Item2);
            }

            EditorFileName = Path.Combine(directoryPath, "EDITOR.RCE");

            if (File.Exists(EditorFileName))
            {
                HasEditorFile = true;
            }
        }
    }

    /// <summary>
    /// Gets count (Item1), file name (Item2) and file name without extension and last character (Item3)
    /// </summary>
    /// <param name="fileName"></param>
    /// <returns></returns>
    public Tuple<int, string, string> GetCountDetails(string fileName)
    {
        var count = -1;
        var tmpFileNameNoExt = Path.GetFileNameWithoutExtension(fileName);
        // Drops the last character of the name, which separates versions of the same file so they
        // share one key.
        tmpFileNameNoExt = tmpFileNameNoExt[..^1];
        bool isMem = tmpFileNameNoExt.StartsWith("M");
        try
        {
            // Memory files under 262000 bytes get count -1 without being read.
            if (isMem && new FileInfo(fileName).Length < 262000L) return new Tuple<int, string, string>(-1, fileName, tmpFileNameNoExt);
            var xFile = File.ReadAllText(fileName);
            var rResult = XmlHelper.GetFragment(xFile, "<count>", "</count>");

            var stringValue = rResult.Replace("<count>", "").Replace("</count>", "");

            if (!string.IsNullOrEmpty(stringValue))
            {
                // The count is stored as hexadecimal text, so 1A reads as 26.
                count = int.Parse(stringValue, NumberStyles.HexNumber);
            }

            return new Tuple<int, string, string>(count, fileName, tmpFileNameNoExt);
        }
        catch
        {
            return new Tuple<int, string,  string>(count, fileName, tmpFileNameNoExt);
        }
    }
    
}
