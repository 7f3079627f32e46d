using System.Diagnostics;

namespace RC600_Editor.Classes
{
    /// <summary>
    /// Failures never propagate to the caller; they are only recorded in LastException, which is
    /// not cleared on a later successful launch.
    /// </summary>
    public class ExternalEditorLauncher
    {
        // holds the last exception for debugging/logging
        public Exception LastException { get; set; }

        // when no program path is given, the command line "open" opens the file with TextEdit (-e)
        public void LaunchExternalEditor(string programPath, string filePath)
        {
            try
            {
                // This value is always overwritten below, so it is never used as-is.
                string arguments = "\"" + filePath + "\"";  // default just open the file
                if (string.IsNullOrWhiteSpace(programPath))
                    programPath = "-e";                        // just pass "e" for testedit because we must preceed the program name by -a
                else if (!programPath.Trim().StartsWith("-"))  // make sure the program path preceeds by "-a"
                    programPath = "-a \"" + programPath.Replace("\"", "\\\"") + "\"";
                // Embedded double quotes in the path are backslash-escaped so the quoted argument
                // stays one token; a null filePath yields an empty quoted argument.
                arguments = programPath + " \"" + filePath?.Replace("\"", "\\\"") + "\"";  // preceed the filepath by the program name
                // Assigned last because the branches above reuse programPath to build the option
                // prefix ("-e" or "-a name").
                programPath = "/usr/bin/open";

                var startInfo = new ProcessStartInfo
                {
                    FileName = programPath,
                    Arguments = arguments,
                    UseShellExecute = true,
                    RedirectStandardOutput = false,
                    RedirectStandardError = false,
                    CreateNoWindow = true
                };

                var process = new Process
                {
                    StartInfo = startInfo
                };

                // The process is started and not awaited or disposed; the caller learns nothing
                // about the editor's exit.
                process.Start();
            }
            catch (Exception ex)
            {
                LastException = ex;  // store exception to retrieve in property
            }
        }
    }
}
