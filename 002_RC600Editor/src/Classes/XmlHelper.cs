using RC600_Editor.Services;
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace RC600_Editor.Classes
{
    /// <summary>
    /// Works on the device's memory XML with plain string searches as well as LINQ to XML, so
    /// fragments need not be well-formed documents.
    /// </summary>
    static class XmlHelper
    {
        /// <summary>
        /// Parses an XML fragment and returns the first element with the given name.
        /// </summary>
        /// <param name="xmlFrag"></param>
        /// <param name="elementName"></param>
        /// <returns></returns>
        internal static XElement? GetElement(string xmlFrag, string elementName)
        {
            try
            {
                var root = XElement.Parse(xmlFrag);

                // Search all elements, excluding attributes

                var element = root.DescendantsAndSelf(elementName).FirstOrDefault();
                return element;
            }
            catch (XmlException ex)
            {
                Services.CommonObjectService.LogError($"Failed to parse XML fragment for element '{elementName}'", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns startString through endString inclusive, or an empty string if any search fails;
        /// matching ignores case, and startNode only sets where the search for startString begins.
        /// </summary>
        internal static string GetFragment(string xml, string startString, string endString, string? startNode = null)
        {
            int index;
            if (string.IsNullOrWhiteSpace(startNode))
            {
                // If no start node is specified, simply find the first occurrence of startString.
                index = xml.IndexOf(startString, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                // Find the start of the start node, then search for startString within that context.
                int nodeIndex = xml.IndexOf(startNode, StringComparison.OrdinalIgnoreCase);
                if (nodeIndex == -1)
                {
                    return string.Empty; // The specified start node was not found.
                }
                index = xml.IndexOf(startString, nodeIndex, StringComparison.OrdinalIgnoreCase);
            }

            if (index == -1)
            {
                return string.Empty; // The start string was not found.
            }

            // Get the substring starting at the found startString.
            string substring = xml[index..];

            // Find the first occurrence of endString in the substring.
            int endIndex = substring.IndexOf(endString, StringComparison.OrdinalIgnoreCase);
            if (endIndex == -1)
            {
                return string.Empty; // The end string was not found.
            }

            // Include the endString in the returned fragment.
            return substring[..(endIndex + endString.Length)];
        }

        internal static string? GetHardwareName(string sourceFileName)
        {
            try
            {
                var xml = File.ReadAllText(sourceFileName);
                // Extract the database element open tag
                var startDatabase = xml.IndexOf("<database ", StringComparison.OrdinalIgnoreCase);

                // If no database tag exists, startDatabase is -1 and the slice throws; the catch
                // then returns an empty string rather than null.
                var charCount = xml[startDatabase..].IndexOf(">", StringComparison.Ordinal) + 1;
                var dbTag = xml.Substring(startDatabase, charCount) + @"</database>";

                // Parse the database element
                var databaseElement = GetElement(dbTag, "database");

                // Null means the tag parsed but has no name attribute.
                return databaseElement != null ? databaseElement.Attributes("name").FirstOrDefault()?.Value : null;
            }
            catch (Exception ex)
            {
                CommonObjectService.LogError($"GetHardwareName failed for {sourceFileName}", ex);
                return string.Empty;
            }
        }
        /// <summary>
        /// Has no error handling, so a missing file, a missing mem tag or a non-numeric id throws
        /// to the caller.
        /// </summary>
        internal static int GetMemoryId(string sourceFileName)
        {
            var xml = File.ReadAllText(sourceFileName);
            // Extract the memory element open tag
            var startMemoryTag = xml.IndexOf("<mem ", StringComparison.OrdinalIgnoreCase);
            var memoryTagCharCount = xml[startMemoryTag..].IndexOf(">", StringComparison.Ordinal) + 1;
            var memoryTag = xml.Substring(startMemoryTag, memoryTagCharCount);
            // get the id by removing all characters except the integer value
            memoryTag = memoryTag.Replace("<mem id=\"", "").Replace("\"", "").Replace(">", "");
            var id = Convert.ToInt32(memoryTag);
            return id;
        }

        internal static string? GetName(string sourceFileName)
        {
            try
            {
                var xml = File.ReadAllText(sourceFileName);
                // The NAME element's children each hold a decimal character code that is turned
                // into one character, so children 72 and 105 give "Hi".
                var rhythmCards = GetElement(GetFragment(xml, "<NAME>", "</NAME>"), "NAME");
                string name = rhythmCards.Elements().Select(el => int.Parse(el.Value)).Aggregate(string.Empty, (current, asciiValue) => current + (char)asciiValue);
                return name.Trim();
                
            }
            catch (Exception ex)
            {
                CommonObjectService.LogError($"GetName failed for {sourceFileName}", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Replaces startString through endString inclusive with newContents; if any search fails
        /// the input comes back unchanged.
        /// </summary>
        internal static string ReplaceFragment(string xml, string startString, string endString, string? startNode, string newContents)
        {
            int index;
            if (string.IsNullOrWhiteSpace(startNode))
            {
                // If no start node is specified, find the first occurrence of startString.
                index = xml.IndexOf(startString, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                // Search for the start node, then locate startString within that context.
                int nodeIndex = xml.IndexOf(startNode, StringComparison.OrdinalIgnoreCase);
                if (nodeIndex == -1)
                {
                    return xml; // The specified start node was not found.
                }
                index = xml.IndexOf(startString, nodeIndex, StringComparison.OrdinalIgnoreCase);
            }

            if (index == -1)
            {
                return xml; // The start string was not found.
            }

            // The part of the XML before the replacement zone.
            string prefix = xml[..index];

            // The portion of the XML starting from the found startString.
            string fragment = xml[index..];

            // Find the first occurrence of endString within the fragment.
            int endIndex = fragment.IndexOf(endString, StringComparison.OrdinalIgnoreCase);
            if (endIndex == -1)
            {
                return xml; // The end string was not found.
            }

            // Skip over the content replaced, starting immediately after endString.
            string remainder = fragment[(endIndex + endString.Length)..];

            // The new XML: prefix + new content + remainder.
            return prefix + newContents + remainder;
        }
        /// <summary>
        /// Locates the A, B, C or D block by first skipping past the closing tag of the section
        /// that precedes it, which depends on whether rootNode is ifx or tfx.
        /// </summary>
        internal static string ReplaceABCDFragment(string xml, string startString, string endString, string? startNode, string newContents, string? rootNode)
        {
            int index;
            string endSectionNode = string.Empty;
            if (startNode == "A")
                endSectionNode = "</SETUP>";
            else if (startNode == "B" && rootNode == "ifx")
                endSectionNode = "</AD_REVERSE_REVERB>";
            else if (startNode == "C" && rootNode == "ifx")
                endSectionNode = "</BD_REVERSE_REVERB>";
            else if (startNode == "D" && rootNode == "ifx")
                endSectionNode = "</CD_REVERSE_REVERB>";
            else if (startNode == "B" && rootNode == "tfx")
                endSectionNode = "</AD_VINYL_FLICK>";
            else if (startNode == "C" && rootNode == "tfx")
                endSectionNode = "</BD_VINYL_FLICK>";
            else if (startNode == "D" && rootNode == "tfx")
                endSectionNode = "</CD_VINYL_FLICK>";
            // Move the index past the endSectionNode to the start of the actual ABCD structure
            index = xml.IndexOf(endSectionNode, StringComparison.OrdinalIgnoreCase) + (endSectionNode?.Length ?? 0);
            var nextSection = xml[index..];
            // Skip past startNode
            index += nextSection.IndexOf($"<{startNode}>") + $"<{startNode}>".Length;

            nextSection = xml[index..];
            // Move to startString
            int startIndex = nextSection.IndexOf(startString, StringComparison.OrdinalIgnoreCase);

            if (startIndex == -1)
            {
                return xml; // The start string was not found.
            }
            // Converts the offset found inside the slice back into a position in the full xml.
            index += startIndex;

            // The part of the XML before the replacement zone.
            string prefix = xml[..index];

            // The portion of the XML starting from the found startString.
            string fragment = xml[index..];

            // Find the first occurrence of endString within the fragment.
            int endIndex = fragment.IndexOf(endString, StringComparison.OrdinalIgnoreCase);
            if (endIndex == -1)
            {
                return xml; // The end string was not found.
            }

            // Skip over the content replaced, starting immediately after endString.
            string remainder = fragment[(endIndex + endString.Length)..];

            // The new XML: prefix + new content + remainder.
            return prefix + newContents + remainder;
        }
    }
}
