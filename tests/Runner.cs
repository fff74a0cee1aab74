using System;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Starts a built program the way a user does: its own process, working directory a new
    /// folder, standard input closed.
    /// </summary>
    public static class Runner
    {
        public static string NewFolder(params string[] dataFiles)
        {
            string folder = Path.Combine(Path.GetTempPath(), "ldd2ldraw" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in dataFiles)
                File.Copy(Path.Combine(AppContext.BaseDirectory, "data", file), Path.Combine(folder, file));
            return folder;
        }

        /// <summary>Runs the program's dll and returns what it wrote to the console.</summary>
        public static string Run(string dll, string folder, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Close();
                string console = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return console;
            }
        }
    }
}
