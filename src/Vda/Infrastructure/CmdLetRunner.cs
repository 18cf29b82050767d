using System.Management.Automation;

/// <summary>
/// Helpers to run PowerShell cmdlets via PowerShellSDK
/// </summary>
namespace Obrotro.VirtApp.Vda.Common
{
    public class PowerShellRunner
    {
        protected RunScript RunScript { get; set; }

        public PowerShellRunner(RunScript runScript)
        {
            RunScript = runScript;
        }
    }
}
