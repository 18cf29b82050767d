using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;

/// <summary>
/// Helpers to run PowerShell cmdlets via PowerShellSDK
/// </summary>
namespace Obrotro.VirtApp.Vda.Common
{
    /// <summary>
    /// Runs a PowerShell script and gives back its objects and the errors of its pipeline.
    /// </summary>
    public delegate Collection<PSObject> RunScript(string script, out List<string> errors);

    public class PowerShellRunner
    {
        /// <summary>
        /// Derived runners execute scripts only through this delegate; null is not rejected here.
        /// </summary>
        protected RunScript RunScript { get; set; }

        public PowerShellRunner(RunScript runScript)
        {
            RunScript = runScript;
        }
    }
}
