using System.Diagnostics;

namespace DorbeVex.Client.Library.Pinvoke
{
    /// <summary>
    /// Binary deltas (VCDIFF) by the xdelta3 program.
    /// </summary>
    public static class Xdelta
    {
        /// <summary>
        /// Writes the delta that turns the original into the new file; 0 on success.
        /// </summary>
        public static int CreateDelta(string originalPath, string newFilePath, string deltaOutputPath)
        {
            var start = new ProcessStartInfo("xdelta3")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            start.Arguments = string.Format("-e -f -s \"{0}\" \"{1}\" \"{2}\"", originalPath, newFilePath, deltaOutputPath);
            using (var process = Process.Start(start))
            {
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
