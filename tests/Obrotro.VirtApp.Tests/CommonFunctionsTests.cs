/*
 * Exercises Studio-side helpers: the static file logger switched through Globals,
 * CommonFunctions.RunScript over a local PowerShell runspace, the FlexApp package operator launch,
 * and ServerPoshManager's failure on an unreachable server.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;
using Obrotro.VirtApp.Studio.PowerShellManager;
using Xunit;

namespace Obrotro.VirtApp.Tests
{
    public class CommonFunctionsTests
    {
        [Fact]
        public void FileLogger_WritesTheLoggersLinesWhenEnabled()
        {
            var logFile = Path.GetTempFileName();
            try
            {
                // Setting the log path alone writes nothing; lines appear only once
                // FileLoggingEnabled is also true.
                Globals.FileLogging = logFile;
                XmlParser.GetEncodedPath("a");
                Assert.Equal(string.Empty, File.ReadAllText(logFile));

                Globals.FileLoggingEnabled = true;
                XmlParser.GetEncodedPath("a");
                // Each logged line has the module name, a colon and two spaces before the FUNCTION
                // tag.
                Assert.Contains(Globals.ModuleName + ":  FUNCTION: GetEncodedPath >> Entered method", File.ReadAllText(logFile));
            }
            finally
            {
                // Globals is static, so logging is switched off again even when an assertion
                // fails, keeping it out of other tests.
                Globals.FileLoggingEnabled = false;
                File.Delete(logFile);
            }
        }

        [Fact]
        public void RunScript_ReturnsObjectsAndCollectsPipelineErrors()
        {
            var runspace = RunspaceFactory.CreateRunspace();
            runspace.Open();
            try
            {
                List<string> errors;
                // Write-Error is non-terminating, so both outputs, 1 and 2, still come back and
                // the error text lands in errors.
                var results = CommonFunctions.RunScript(ref runspace, "1; Write-Error 'it broke'; 2", out errors);
                Assert.Equal(new object[] { 1, 2 }, results.Select(result => result.BaseObject));
                Assert.Equal(new[] { "it broke" }, errors);

                // A terminating throw is reported through errors as well, not as an exception from
                // RunScript.
                CommonFunctions.RunScript(ref runspace, "throw 'stopped'", out errors);
                Assert.Equal(new[] { "stopped" }, errors);
            }
            finally
            {
                runspace.Dispose();
            }
        }

        [Fact]
        public void PrepFlexAppPackage_RunsThePackageOperator()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            try
            {
                var operatorScript = Path.Combine(folder, "operator.sh");
                // The fake operator records the arguments it was started with in a file named
                // arguments beside itself.
                File.WriteAllText(operatorScript, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/arguments\"\n");
                File.SetUnixFileMode(operatorScript, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

                CommonFunctions.PrepFlexAppPackage(new[] { "FlexApp", operatorScript, @"C:\Notes\notes.exe", "1", "Notes" });

                // Only element 1, the operator path, is used to start it, with --ctl
                // --SkipActivation; the executable path, "1" and the name are not passed on.
                Assert.Equal("--ctl --SkipActivation\n", File.ReadAllText(Path.Combine(folder, "arguments")));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ServerPoshManager_ReportsAServerItCannotReach()
        {
            // The .invalid top-level domain is reserved and never resolves, so the connection is
            // sure to fail.
            var manager = new ServerPoshManager("no-such-appv-server.invalid");

            var exception = Assert.Throws<PowerShellException>(() => manager.Initialize());
            Assert.Equal("The App-V server could not be contacted: PowerShell remoting may not be enabled on it.", exception.Message);
            // After the failed Initialize there is no package list, only null.
            Assert.Null(manager.GetAppVPackages());
        }
    }
}
