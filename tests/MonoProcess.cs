/*
 * Starts a program from the tests' output folder under mono with added environment variables, and
 * collects every standard-output line on the reader thread that BeginOutputReadLine starts.
 * Output, Clear and WaitForLine lock the same list that the reader appends to, so reads never see
 * it half-updated. Dispose kills the process only if it is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Telletro.Tests
{
    /// <summary>
    /// A program of this solution run under Mono from the tests' folder, with its output lines
    /// collected.
    /// </summary>
    public class MonoProcess : IDisposable
    {
        public readonly Process Process;
        private readonly List<string> _lines = new List<string>();

        public MonoProcess(string exe, string arguments, Dictionary<string, string> environment)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // The program path is quoted so that a folder with spaces stays one argument; the
            // remaining arguments are passed exactly as given.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, exe) + "\" " + arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            foreach (KeyValuePair<string, string> variable in environment)
            {
                start.EnvironmentVariables[variable.Key] = variable.Value;
            }
            Process = Process.Start(start);
            // At the end of the stream the handler gets a null line, which is added as well;
            // string.Join turns it into an empty line in Output.
            Process.OutputDataReceived += (sender, e) => { lock (_lines) { _lines.Add(e.Data); } };
            Process.BeginOutputReadLine();
        }

        public string Output
        {
            get { lock (_lines) { return string.Join("\n", _lines); } }
        }

        public void Clear()
        {
            lock (_lines) { _lines.Clear(); }
        }

        public void WaitForLine(string line)
        {
            // Polls 100 times, 100 ms apart, so about ten seconds; a line counts only on an exact
            // whole-line match, and the failure message includes everything read so far.
            for (int i = 0; i < 100; i++)
            {
                lock (_lines)
                {
                    if (_lines.Contains(line)) return;
                }
                Thread.Sleep(100);
            }
            Assert.Fail("No line \"" + line + "\" in:\n" + Output);
        }

        public void Dispose()
        {
            if (!Process.HasExited)
            {
                Process.Kill();
            }
        }
    }
}
