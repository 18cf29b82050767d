using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Text.Json;
using Obrotro.VirtApp.Studio.PowerShellManager;
using Obrotro.VirtApp.Vda.Common;
using Xunit;

// The stand-ins share one state folder and PowerShell's module path, both process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrotro.VirtApp.Tests
{
    /// <summary>
    /// A machine set up through the stand-ins: its own state folder (STUBS_STATE) and the stand-in modules on PSModulePath.
    /// </summary>
    public sealed class StubMachine : IDisposable
    {
        public static readonly string RepoRoot = FindRepoRoot();

        /// <summary>
        /// Read before the constructor overwrites them, so Dispose can restore what the process
        /// had.
        /// </summary>
        private readonly string _previousState = Environment.GetEnvironmentVariable("STUBS_STATE");
        private readonly string _previousModulePath = Environment.GetEnvironmentVariable("PSModulePath");
        private Runspace _runspace;

        public StubMachine()
        {
            // A fresh temp folder for each machine keeps one test's state out of the next.
            State = Directory.CreateTempSubdirectory("stubs-state-").FullName;
            Environment.SetEnvironmentVariable("STUBS_STATE", State);
            Environment.SetEnvironmentVariable("PSModulePath", Path.Combine(RepoRoot, "stubs", "Modules") + Path.PathSeparator + _previousModulePath);
        }

        public string State { get; }

        /// <summary>
        /// Runs scripts the way the library's callers do: CommonFunctions.RunScript over one open runspace.
        /// </summary>
        public RunScript RunScript
        {
            get
            {
                // One runspace is opened lazily and reused by every script this machine runs.
                if (_runspace == null)
                {
                    _runspace = RunspaceFactory.CreateRunspace();
                    _runspace.Open();
                }

                // The field goes by ref, so whatever runspace CommonFunctions.RunScript leaves in
                // it is the one kept and disposed.
                return (string script, out List<string> errors) => CommonFunctions.RunScript(ref _runspace, script, out errors);
            }
        }

        /// <summary>
        /// Starts a stand-in program built beside the tests and waits until it says it is serving.
        /// </summary>
        public static Process StartStandIn(string name, params string[] arguments)
        {
            // Output is redirected only so the first line can be read as the readiness signal.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, name + ".dll"));
            // Arguments are added one by one, so none need quoting.
            arguments.ToList().ForEach(start.ArgumentList.Add);
            var process = Process.Start(start);
            // This blocks until the program writes its first line; if it exits silently, ReadLine
            // gives null and the assert fails.
            Assert.StartsWith("Serving", process.StandardOutput.ReadLine());
            return process;
        }

        public static string DataFile(string name)
        {
            return Path.Combine(RepoRoot, "tests", "Obrotro.VirtApp.Tests", "Data", name);
        }

        public void Write(string stateFile, object state)
        {
            File.WriteAllText(Path.Combine(State, stateFile), JsonSerializer.Serialize(state));
        }

        public JsonElement Read(string stateFile)
        {
            return JsonDocument.Parse(File.ReadAllText(Path.Combine(State, stateFile))).RootElement;
        }

        /// <summary>
        /// Writes the machine policies under HKLM\SOFTWARE\Policies\Obrotro\AppLibrary.
        /// </summary>
        public void WritePolicies(Dictionary<string, string[]> values)
        {
            // This replaces the whole registry.json, so any keys written earlier are lost.
            Write("registry.json", new Dictionary<string, Dictionary<string, string[]>> { [@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Obrotro\AppLibrary"] = values });
        }

        /// <summary>
        /// Where a Windows path (\\server\share\... or C:\...) lies in the state folder.
        /// </summary>
        public string MapPath(string windowsPath)
        {
            // For example, \\server\share\Notes.vhdx maps to State/shares/server/share/Notes.vhdx,
            // and C:\Notes\notes.exe maps to State/drives/C/Notes/notes.exe.
            var parts = windowsPath.TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
            var root = windowsPath.StartsWith(@"\\", StringComparison.Ordinal) ? "shares" : "drives";
            // This drops the drive colon; a UNC server name is left unchanged.
            parts[0] = parts[0].TrimEnd(':');
            return Path.Combine(State, root, Path.Combine(parts));
        }

        /// <summary>
        /// Makes a zip package (.appv or .msix) whose entries are the given names and contents.
        /// </summary>
        public string Zip(string fileName, Dictionary<string, byte[]> entries)
        {
            var path = Path.Combine(State, fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Create mode makes a new archive file, so each call needs a file name not used
            // before.
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var entry in entries)
                {
                    using (var stream = archive.CreateEntry(entry.Key).Open())
                    {
                        stream.Write(entry.Value, 0, entry.Value.Length);
                    }
                }
            }

            return path;
        }

        /// <summary>
        /// A PNG of the given size: its signature and IHDR chunk.
        /// </summary>
        public static byte[] Png(int width, int height)
        {
            var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 0, 0, 0, 0, 0, 0, 8, 6, 0, 0, 0, 0, 0, 0, 0 };
            // IHDR stores width and height big-endian at offsets 16 and 20.
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(16), width);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(20), height);
            return png;
        }

        public void Dispose()
        {
            // The runspace is closed before the folder its scripts used is deleted.
            _runspace?.Dispose();
            Environment.SetEnvironmentVariable("STUBS_STATE", _previousState);
            Environment.SetEnvironmentVariable("PSModulePath", _previousModulePath);
            Directory.Delete(State, true);
        }

        private static string FindRepoRoot()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            // This walks up from the test binaries until it finds a folder holding "stubs", so the
            // tests must run inside the repository tree.
            while (!Directory.Exists(Path.Combine(directory.FullName, "stubs")))
            {
                directory = directory.Parent;
            }

            return directory.FullName;
        }
    }
}
