using System;
using System.Diagnostics;
using System.IO;

namespace CozyRoom.Tests
{
    /// <summary>Runs the example start in its own process, as a player would: actions on standard input, the log back.</summary>
    public static class ExampleProcess
    {
        /// <summary>Starts the example on <paramref name="dataDir"/> (extra command-line words after it), plays the actions, returns all it printed.</summary>
        public static string Run(string dataDir, string[] actions, params string[] extraArgs)
        {
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CozyRoom.Example.dll"));
            psi.ArgumentList.Add("--data");
            psi.ArgumentList.Add(dataDir);
            foreach (string a in extraArgs) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEndAsync();
            foreach (string a in actions) p.StandardInput.WriteLine(a);
            p.StandardInput.Close();
            if (!p.WaitForExit(120000)) { p.Kill(true); throw new TimeoutException("example did not finish"); }
            return output.Result + err.Result;
        }

        /// <summary>A fresh data folder under the temp directory.</summary>
        public static string NewDataDir() =>
            Path.Combine(Path.GetTempPath(), "cozyroom-run-" + Guid.NewGuid().ToString("N"));
    }
}
