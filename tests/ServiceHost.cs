/*
 * Installs a copy of the built service into a fresh work folder, patches its appSettings and
 * TraceProviders.json, starts it under Mono and drives it by console commands. Standard output and
 * error feed one queue that WaitFor consumes, so Start, Command and Exit each block until their
 * expected line appears, while a full log is kept for failure messages. Static helpers read the
 * CSV and zip logs and poll for conditions. Dispose kills a service still running, deletes its
 * session file and removes the work folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CdfCaptureService.Tests
{
    /// <summary>
    /// The built service installed in a temporary work folder in the README's layout
    /// (C:/Program Files/Obrotro/CdfCaptureService/ under it) and run in console mode under Mono
    /// with MONO_IOMAP=all, its commands sent on standard input.
    /// </summary>
    internal sealed class ServiceHost : IDisposable
    {
        // tests/bin/<configuration>/net48 -> src/bin/<configuration>/net48 (CodeBase, not the
        // test host's shadow copy).
        private static readonly string TestFolder = Path.GetDirectoryName(new Uri(typeof(ServiceHost).Assembly.CodeBase).LocalPath);
        /// <summary>
        /// Four steps up from tests/bin/&lt;configuration&gt;/net48 reach the repository root, and
        /// the configuration is the parent folder's name, so tests/bin/Debug/net48 maps to
        /// src/bin/Debug/net48.
        /// </summary>
        private static readonly string BuildFolder = Path.GetFullPath(Path.Combine(
            TestFolder, "..", "..", "..", "..", "src", "bin", Path.GetFileName(Path.GetDirectoryName(TestFolder)), "net48"));

        /// <summary>
        /// Lines waiting to be matched by WaitFor; a line taken from here is gone, so one skipped
        /// while waiting for another can't be awaited later.
        /// </summary>
        private readonly BlockingCollection<string> _output = new BlockingCollection<string>();
        private readonly StringBuilder _log = new StringBuilder();
        private Process _process;

        public ServiceHost(IDictionary<string, string> settings = null, string traceProvidersJson = null)
        {
            // Cleared first so a session entry left by an earlier killed run does not meet the new
            // service.
            File.Delete(SessionFile);
            WorkFolder = Path.Combine(Path.GetTempPath(), "CdfCaptureServiceTest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(InstallFolder);
            Directory.CreateDirectory(LogFolder);
            foreach (var file in Directory.GetFiles(BuildFolder))
            {
                File.Copy(file, Path.Combine(InstallFolder, Path.GetFileName(file)));
            }
            var configFile = Path.Combine(InstallFolder, "CdfCaptureService.exe.config");
            var config = XDocument.Load(configFile);
            // Each setting overwrites the value of the add element with that key, or appends a new
            // one; the config must already hold an appSettings element.
            foreach (var setting in settings ?? new Dictionary<string, string>())
            {
                var add = config.Root.Element("appSettings").Elements("add").FirstOrDefault(e => (string)e.Attribute("key") == setting.Key);
                if (add == null)
                {
                    add = new XElement("add", new XAttribute("key", setting.Key));
                    config.Root.Element("appSettings").Add(add);
                }
                add.SetAttributeValue("value", setting.Value);
            }
            config.Save(configFile);
            if (traceProvidersJson != null)
            {
                File.WriteAllText(Path.Combine(InstallFolder, "TraceProviders.json"), traceProvidersJson);
            }
        }

        // The service's ETW session, machine-wide: one left by a killed service is removed.
        private static string SessionFile => Path.Combine(Microsoft.Diagnostics.Tracing.EtwBus.Folder, "CdfCaptureService.session");

        public string WorkFolder { get; }
        /// <summary>
        /// On Unix "C:" is just a folder name to Path.Combine, so the layout's Windows paths become
        /// folders under WorkFolder.
        /// </summary>
        public string InstallFolder => Path.Combine(WorkFolder, "C:", "Program Files", "Obrotro", "CdfCaptureService");
        public string LogFolder => Path.Combine(WorkFolder, "C:", "Logs", "CDF");
        public string Output => _log.ToString();
        public bool HasExited => _process.HasExited;

        public ServiceHost Start()
        {
            var startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(InstallFolder, "CdfCaptureService.exe") + "\" console")
            {
                WorkingDirectory = WorkFolder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            _process = Process.Start(startInfo);
            // Both streams go through OnOutput, so a line can be awaited whichever stream prints
            // it; the handlers are attached before reading begins.
            _process.OutputDataReceived += (_, e) => OnOutput(e.Data);
            _process.ErrorDataReceived += (_, e) => OnOutput(e.Data);
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Start returns only after the service prints "started", or fails the test after 120
            // s.
            WaitFor("started");
            return this;
        }

        private void OnOutput(string line)
        {
            // A null line marks the end of a stream and is dropped.
            if (line != null)
            {
                // The output and error handlers can run at the same time on different threads and
                // StringBuilder is not thread-safe; the BlockingCollection needs no lock.
                lock (_log)
                {
                    _log.AppendLine(line);
                }
                _output.Add(line);
            }
        }

        /// <summary>
        /// Sends a command and waits until the service says it has run.
        /// </summary>
        public void Command(string command)
        {
            _process.StandardInput.WriteLine(command);
            _process.StandardInput.Flush();
            // For example "rotate" waits for the line "rotate done".
            WaitFor(command + " done");
        }

        /// <summary>
        /// Sends "exit" and waits until the process has ended.
        /// </summary>
        public void Exit()
        {
            _process.StandardInput.WriteLine("exit");
            _process.StandardInput.Flush();
            WaitForExit();
        }

        public void WaitForExit()
        {
            Assert.True(_process.WaitForExit(120000), "The service did not stop:\n" + Output);
            // The timed wait fails the test after 120 s; the untimed overload then waits until the
            // asynchronous readers reach end of stream, so Output holds everything printed.
            _process.WaitForExit();
        }

        public void WaitFor(string line, int seconds = 120)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            // The remaining wait is recomputed each pass and clamped at 0, since -1 would mean
            // wait forever; queued lines are still taken after the deadline. Anything but an exact
            // match is thrown away.
            while (_output.TryTake(out var next, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
            {
                if (next == line)
                {
                    return;
                }
            }
            Assert.Fail("The service did not say \"" + line + "\":\n" + Output);
        }

        /// <summary>
        /// Ordinal sorting keeps the order independent of culture and of the file system's listing
        /// order.
        /// </summary>
        public string[] LogFiles(string pattern) => Directory.GetFiles(LogFolder, pattern).OrderBy(f => f, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// The rows of a CSV file, or of the one CSV entry of a zip, header left out.
        /// </summary>
        public static List<string[]> ReadRows(string file)
        {
            string text;
            if (file.EndsWith(".zip", StringComparison.Ordinal))
            {
                // Single throws unless the zip holds exactly one entry.
                using (var zip = ZipFile.OpenRead(file))
                using (var reader = new StreamReader(zip.Entries.Single().Open()))
                {
                    text = reader.ReadToEnd();
                }
            }
            else
            {
                // Sharing read, write and delete lets the test read a file the service still has
                // open.
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream))
                {
                    text = reader.ReadToEnd();
                }
            }
            return ParseCsv(text).Skip(1).ToList();
        }

        /// <summary>
        /// A quote opens or closes quoting anywhere, a doubled quote inside quotes is one quote,
        /// and commas and newlines inside quotes stay in the field: a,"b ""c""" and a newline give
        /// a and b "c". Rows end only at a newline, with a trailing carriage return cut from the
        /// last field, so text after the final newline is not returned.
        /// </summary>
        private static IEnumerable<string[]> ParseCsv(string text)
        {
            var row = new List<string>();
            var field = new StringBuilder();
            var quoted = false;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else if (c == '"')
                    {
                        quoted = false;
                    }
                    else
                    {
                        field.Append(c);
                    }
                }
                else if (c == '"')
                {
                    quoted = true;
                }
                else if (c == ',')
                {
                    row.Add(field.ToString());
                    field.Clear();
                }
                else if (c == '\n')
                {
                    row.Add(field.ToString().TrimEnd('\r'));
                    field.Clear();
                    yield return row.ToArray();
                    row.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }
        }

        /// <summary>
        /// Captured rows are numbered 1, 2, 3 in file order; rows written before the capture
        /// started carry 0.
        /// </summary>
        public static void AssertNumberedInOrder(List<string[]> rows)
        {
            // Only leading zeros are skipped: 0,0,1,2,3 passes, while 0,1,0,2 fails because the
            // later 0 stays. At least one numbered row must remain.
            var numbers = rows.Select(r => r[0]).SkipWhile(n => n == "0").ToList();
            Assert.NotEmpty(numbers);
            Assert.Equal(Enumerable.Range(1, numbers.Count).Select(n => n.ToString(CultureInfo.InvariantCulture)), numbers);
        }

        public static void WaitUntil(Func<bool> condition, string what, int seconds = 60)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            // The condition is tested before the deadline, so one that holds at the last poll
            // still passes; polls are 200 ms apart.
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            // Only a service still running is killed and has its session file removed.
            if (_process != null && !_process.HasExited)
            {
                // A killed service leaves its session listed, as a crashed one leaves an ETW
                // session running.
                _process.Kill();
                _process.WaitForExit();
                File.Delete(SessionFile);
            }
            try
            {
                // A delete failing with an IOException is ignored and leaves the folder in the
                // temp directory.
                Directory.Delete(WorkFolder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
