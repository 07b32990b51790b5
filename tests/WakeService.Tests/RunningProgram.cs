/*
 * Starts built programs of the solution as separate dotnet processes and drives them through
 * standard input, for end-to-end tests. Standard output and standard error are gathered line by
 * line into one shared list under a lock. Send, WaitFor and Field poll that list and match text in
 * it. StubFixture starts the server program once per xUnit collection and waits for its ready line
 * before any test in the collection runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using Xunit.Sdk;

namespace WakeService.Tests
{
    /// <summary>
    /// A built program of the solution run as its own process: lines to its standard input, its
    /// output read back.
    /// </summary>
    public sealed class RunningProgram : IDisposable
    {
        private static readonly DirectoryInfo build = new DirectoryInfo(AppContext.BaseDirectory);
        /// <summary>
        /// BaseDirectory is tests/WakeService.Tests/bin/&lt;configuration&gt;/&lt;framework&gt;/,
        /// so going up five levels reaches the solution root.
        /// </summary>
        private static readonly string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        public static readonly string ClientDll = Dll("WakeServiceKeepAliveClient", "WakeServiceKeepAliveClient");
        public static readonly string StubDll = Dll("stubs/WakeServiceStub", "WakeServiceStub");

        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        public RunningProgram(string dll, string workingDirectory, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(dll) };
            info.ArgumentList.Add(dll);
            args.ToList().ForEach(info.ArgumentList.Add);
            process = Process.Start(info);
            // Both streams go into one list in arrival order. A null Data value marks end of
            // stream and is stored too, which is why Count skips nulls.
            process.OutputDataReceived += (sender, e) => { lock (lines) lines.Add(e.Data); };
            process.ErrorDataReceived += (sender, e) => { lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public static RunningProgram Client(params string[] args)
        {
            return new RunningProgram(ClientDll, null, args);
        }

        private static string Dll(string project, string name)
        {
            // Uses the same configuration and framework folder names as the running test build, so
            // tests always start the matching build of each program.
            return Path.Combine(root, project, "bin", build.Parent.Name, build.Name, name + ".dll");
        }

        /// <summary>
        /// A copy of the built client whose setting key has the given value.
        /// </summary>
        public static string ClientWith(string key, string value)
        {
            // Copies the whole client output folder to a new temp directory, so changing its
            // config never touches the shared build.
            string dir = Directory.CreateTempSubdirectory().FullName;
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(ClientDll)))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
            string config = Path.Combine(dir, "WakeServiceKeepAliveClient.dll.config");
            // Captures key="K" value=" and replaces everything up to the next quote. For example,
            // value="30" becomes value="5" for that key while the rest of the file stays
            // unchanged.
            File.WriteAllText(config, Regex.Replace(File.ReadAllText(config), "(key=\"" + key + "\" value=\")[^\"]*", "${1}" + value));
            return Path.Combine(dir, "WakeServiceKeepAliveClient.dll");
        }

        public string Output
        {
            get { lock (lines) return string.Join("\n", lines); }
        }

        public List<string> Lines(int from)
        {
            lock (lines) return lines.Skip(from).ToList();
        }

        public int Count(string text)
        {
            lock (lines) return lines.Count(line => line != null && line.Contains(text));
        }

        public RunningProgram Send(params string[] input)
        {
            input.ToList().ForEach(process.StandardInput.WriteLine);
            return this;
        }

        public RunningProgram WaitFor(string text, int count = 1, int seconds = 30)
        {
            // Polls every 50 ms until text appears at least count times. On timeout it fails the
            // test and includes the full output.
            for (Stopwatch watch = Stopwatch.StartNew(); Count(text) < count; Thread.Sleep(50))
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    throw new XunitException("No \"" + text + "\" in:\n" + Output);
                }
            }
            return this;
        }

        /// <summary>
        /// Registers a session through the interactive menu and returns its id.
        /// </summary>
        public string Register()
        {
            // Waits for one more server-name prompt than has already been printed, so output from
            // earlier registrations cannot satisfy the wait.
            Send("r").WaitFor("Registration Server Name", Count("Registration Server Name") + 1);
            return Field("Session Id");
        }

        public string Field(string name)
        {
            // Takes the last match, which is the value printed most recently, and throws if the
            // name never appeared.
            return Regex.Matches(Output, name + @": (\S+)").Last().Groups[1].Value;
        }

        public string Exit(int seconds = 30)
        {
            // The timed wait bounds how long this takes. The untimed wait after it also waits for
            // the redirected output to be fully read, so Output is complete.
            Assert.True(process.WaitForExit(seconds * 1000), Output);
            process.WaitForExit();
            return Output;
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                // Kills the whole process tree, so anything the program started is stopped too.
                process.Kill(true);
            }
        }
    }

    /// <summary>
    /// The stand-in server, started once for every test that runs the client.
    /// </summary>
    public sealed class StubFixture : IDisposable
    {
        public readonly RunningProgram Stub = new RunningProgram(RunningProgram.StubDll, null);

        public StubFixture()
        {
            // Blocks fixture creation, up to the default 30 seconds, until the server prints that
            // it is listening.
            Stub.WaitFor("Keep-alive server started");
        }

        public void Dispose()
        {
            Stub.Dispose();
        }
    }

    /// <summary>
    /// Test classes marked with the "stub" collection share one StubFixture instance and so one
    /// server process.
    /// </summary>
    [CollectionDefinition("stub")]
    public class StubCollection : ICollectionFixture<StubFixture>
    {
    }
}
