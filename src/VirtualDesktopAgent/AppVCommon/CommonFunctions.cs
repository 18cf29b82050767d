using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Obrotro.VirtApp.Vda.Common;
using Microsoft.Win32;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
	/// <summary>
	/// Class that invokes PowerShell scripts
	/// </summary>
	public class CommonFunctions
	{
		#region constants

        // Manually specifying the path to the AppVClient.  This should be a known location that can be relied upon to get the latest version
        // Specifying the psd1 works around long-time known problems with the AppVClient altering the PSModulePath environment variable.
        /// <summary>
        /// Path to import AppVclient Powershell module.
        /// </summary>
        public const string ClientImportModulePath = @"C:\Program Files\Microsoft Application Virtualization\Client\AppvClient\AppvClient.psd1";

		#endregion

		#region private data members

		/// <summary>
		/// runspace that will be used to invoke the powershell script   ///
		/// </summary>
		protected Runspace _mRunspace;

        #endregion

		/// <summary>
		/// Initializes a new instance with the runspace to use.
		/// </summary>
		/// <param name="runspace">The runspace.</param>
		public CommonFunctions(ref Runspace runspace)
		{
			// The runspace reference is copied when the instance is built, so later reassignment
			// of the caller's variable does not change _mRunspace.
			_mRunspace = runspace;
		}

        #region private methods

        /// <summary>
        /// Prints the any pipeline errors and throw first.
        /// </summary>
        /// <param name="pipeline">The pipeline.</param>
        /// <exception cref="System.Exception">
        /// </exception>
        protected static void PrintAnyPipelineErrorsAndThrowFirst(Pipeline pipeline)
		{
			// check if the pipeline has any errors. Print them and keep the first one around since we'll throw that one
			List<ErrorRecord> errorPipeline = new List<ErrorRecord>();
			// The error stream is drained by ReadToEnd, so a second call finds nothing. Every
			// ErrorRecord is logged before the first one is thrown.
			if (pipeline.Error.Count > 0)
			{
				foreach (PSObject error in pipeline.Error.ReadToEnd())
				{
					if (error != null)
					{
						// Items that are not ErrorRecord instances are skipped without being
						// logged.
						ErrorRecord s = error.BaseObject as ErrorRecord;
						if (s != null)
						{
							Logger.LogError(string.Format(CultureInfo.CurrentCulture, "Error encountered in Pipeline invocation: {0} FullyQualifiedErrorId={1} ", s.ErrorDetails, s.FullyQualifiedErrorId));
							errorPipeline.Add(s);
						}
					}
				}
			}

			// Throw the first error encountered.
			if (errorPipeline.Any())
			{
				// The first record's own Exception is rethrown unwrapped. Later errors appear only
				// in the log.
				throw errorPipeline.First().Exception;
			}
		}

		#endregion

		/// <summary>
		/// Runs /loads the script, and parameters if necessary.
		/// </summary>
		/// <param name="poshRunspace">runspace</param>
		/// <param name="script">script to be run</param>
		/// <returns>returns the powershell collection of objects</returns>
		public static Collection<PSObject> RunScript(ref Runspace poshRunspace, string script)
		{
			// Pipeline errors are discarded here; a caller of this overload only sees them in the
			// log.
			List<string> errorsEncounteredInPipeline;
			return RunScript(ref poshRunspace, script, out errorsEncounteredInPipeline);
		}

		/// <summary>
		/// Runs /loads the script, and parameters if necessary.
		/// </summary>
		/// <param name="poshRunspace">runspace</param>
		/// <param name="script">script to be run</param>
		/// <param name="errorsEncounteredInPipeline">errors encountered in pipeline</param>
		/// <returns>returns the powershell collection of objects</returns>
		public static Collection<PSObject> RunScript(ref Runspace poshRunspace, string script, out List<string> errorsEncounteredInPipeline)
		{
			return RunScript(ref poshRunspace, script, out errorsEncounteredInPipeline, null);
		}

		/// <summary>
		/// Runs the script.
		/// </summary>
		/// <param name="poshRunspace">The posh runspace.</param>
		/// <param name="script">The script.</param>
		/// <param name="errorsEncounteredInPipeline">The errors encountered in pipeline.</param>
		/// <param name="parameters">The parameters.</param>
		/// <returns></returns>
		public static Collection<PSObject> RunScript(ref Runspace poshRunspace, string script, out List<string> errorsEncounteredInPipeline, CommandParameterCollection parameters = null)
		{
			Logger.LogEntry();
			try
			{
				// The list is created before the pipeline so the inner catch can always append to
				// it.
				errorsEncounteredInPipeline = new List<string>();
				using Pipeline pipeline = poshRunspace.CreatePipeline();

				// The script is the only command, so Commands[0] below is this script and the
				// parameters bind to it.
				pipeline.Commands.AddScript(script);

				// Add the parameters if any
				if (parameters != null)
				{
					foreach (CommandParameter parameter in parameters)
					{
						pipeline.Commands[0].Parameters.Add(parameter);
					}
				}

				Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Script added to PowerShell pipeline is {0}", script));

				// Starts empty so a failing Invoke returns an empty collection rather than null.
				Collection<PSObject> resultObjects = new Collection<PSObject>();
				try
				{
					resultObjects = pipeline.Invoke();

					// A failed state is only logged and never thrown. Callers must inspect
					// errorsEncounteredInPipeline, because an empty result alone does not mean
					// failure.
					if (PipelineState.Failed == pipeline.PipelineStateInfo.State)
					{
						Logger.LogMessage("Errors encountered in Pipeline invocation");
					}

					if (pipeline.Error != null && pipeline.Error.Count > 0)
					{
						// ReadToEnd consumes the error stream; each item is both logged and copied
						// into the out list as text.
						Collection<object> lpsPipelineIssues = pipeline.Error.ReadToEnd();
						Logger.LogMessage(string.Join(Environment.NewLine, lpsPipelineIssues));
						errorsEncounteredInPipeline.AddRange(lpsPipelineIssues.Select(issue => issue.ToString()));
					}

					if (!resultObjects.Any())
					{
						Logger.LogMessage("PowerShell script returned an empty collection");
					}
				}
				catch (Exception ex)
				{
					// Exceptions from Invoke are caught here and reported only through the out
					// list (message only), not rethrown.
					Logger.LogError("Exception caught while invoking PowerShell pipeline", ex);
					errorsEncounteredInPipeline.Add(ex.Message);
				}

				return resultObjects;
			}
			finally
			{
				Logger.LogExit();
			}
		}

		/// <summary>
		/// Adds an MSIX package as a wrapper for PowerShellHelper class
		/// </summary>
		/// <param name="msixStartDetails"></param>
		public static void AddMsixPackage(string msixStartDetails)
		{
			Logger.LogEntry();
			try
			{
				Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "msixStartDetails is : '{0}' ", msixStartDetails));

				Runspace runspace = RunspaceFactory.CreateRunspace();
				runspace.Open();
				// The lambda captures the local runspace, so every script the helper runs gets a
				// new pipeline on this same runspace. The helper must not be used after the
				// runspace is disposed below.
				PowerShellHelper psHelper = new PowerShellHelper((string script, out List<string> encountered) => RunScript(ref runspace, script, out encountered));
				try
				{
					if (!psHelper.TryAddMsixPackage(msixStartDetails))
					{
						// A false result becomes a generic exception; the details are in what
						// RunScript logged earlier.
						throw new Exception("The package could not be added to the client. See exception messages above for details");
					}
				}
				finally
				{
					runspace.Dispose();
				}
			}
			finally
			{
				Logger.LogExit();
			}
		}

		/// <summary>
		/// Gets an MSIX package as a wrapper for the PowerShellHelper class
		/// </summary>
		/// <param name="msixStartDetails"></param>
		/// <returns></returns>
		public static PSObject GetMsixPackage(IEnumerable<string> msixStartDetails)
		{
			Logger.LogEntry();
			try
			{
				Runspace runspace = RunspaceFactory.CreateRunspace();
				runspace.Open();
				PowerShellHelper psHelper = new PowerShellHelper((string script, out List<string> encountered) => RunScript(ref runspace, script, out encountered));
				try
				{
					return psHelper.GetMsixPackage(msixStartDetails);
				}
				finally
				{
					runspace.Dispose();
				}
			}
			finally
			{
				Logger.LogExit();
			}
		}

		/// <summary>
		/// Gets an MSIX package as a wrapper for the PowerShellHelper class
		/// </summary>
		/// <param name="package"></param>
		/// <returns></returns>
		public static PSObject GetAppAttachMsixPackage(AppAttachApplication package)
		{
			Logger.LogEntry();
			try
			{
				Runspace runspace = RunspaceFactory.CreateRunspace();
				runspace.Open();
				PowerShellHelper psHelper = new PowerShellHelper((string script, out List<string> encountered) => RunScript(ref runspace, script, out encountered));
				try
				{
					// Only PackageFullName is used for the lookup; the package must be non-null.
					return psHelper.GetMsixPackageByFullName(package.PackageFullName);
				}
				finally
				{
					runspace.Dispose();
				}
			}
			finally
			{
				Logger.LogExit();
			}
		}


		/// <summary>
		/// Registers an AppAttach MSIX Package as a wrapper for PowerShellHelper class
		/// </summary>
		/// <param name="package"></param>
		public static void RegisterAppAttachMsixPackage(AppAttachApplication package)
		{
			Logger.LogEntry();
			try
			{
				Runspace runspace = RunspaceFactory.CreateRunspace();
				runspace.Open();
				PowerShellHelper psHelper = new PowerShellHelper((string script, out List<string> encountered) => RunScript(ref runspace, script, out encountered));
				try
				{
					if (!psHelper.TryRegisterAppAttachMsixPackage(package))
					{
						throw new Exception("The AppAttach MSIX Package was not registered. See exception messages above for details.");
					}
				}
				finally
				{
					runspace.Dispose();
				}
			}
			finally
			{
				Logger.LogExit();
			}
		}

		/// <summary>
		/// Runs the FlexApp operator (--ctl --SkipActivation)
		/// </summary>
		/// <param name="flexAppStartDetails"></param>
		public static void PrepFlexAppPackage(IEnumerable<string> flexAppStartDetails)
		{
			Logger.LogEntry();
			try
			{
				// The sequence is enumerated here and again by ElementAt below.
				Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "FlexAppStartDetails is : '{0}' ", string.Join(";", flexAppStartDetails)));

				using Process cmd = new Process();
				// The second element is used as the executable path. A sequence with fewer than
				// two elements throws ArgumentOutOfRangeException.
				cmd.StartInfo = new ProcessStartInfo()
				{
					FileName = flexAppStartDetails.ElementAt(1),
					Arguments = "--ctl --SkipActivation",
					CreateNoWindow = true,
					UseShellExecute = false
				};
				cmd.Start();
				// Blocks with no timeout until the process exits; the exit code is not checked.
				cmd.WaitForExit();
			}
			finally
			{
				Logger.LogExit();
			}
		}

		/// <summary>
		///   Determines whether [is VDA toggle [enabled].
		/// </summary>
		/// <param name="featureToggle">The feature toggle.</param>
		/// <returns>
		///   <c>true</c> if [is VDA toggle [enabled]; otherwise, <c>false</c>.
		/// </returns>
		public static bool VdaFeatureEnabled(string featureToggle)
		{
			const string SoftwareObrotroVda = @"SOFTWARE\Obrotro\VirtualDesktopAgent\State";
			// A missing key gives null through the ?. chain and leads to the PreviousState
			// fallback.
			var key = Registry.LocalMachine.OpenSubKey(SoftwareObrotroVda, false);
			const string EnabledFeatures = "EnabledFeatures";
			var result = key?.GetValue(EnabledFeatures);
			key?.Dispose();

			// When the value can't be found under the current state, check the previous state
			if (result == null)
			{
				// The fallback applies only when the value is absent from State, not when it is
				// present but lists nothing.
				const string SoftwareObrotroVdaPrevious = @"SOFTWARE\Obrotro\VirtualDesktopAgent\PreviousState";
				var keyPrevious = Registry.LocalMachine.OpenSubKey(SoftwareObrotroVdaPrevious, false);
				result = keyPrevious?.GetValue(EnabledFeatures);
				keyPrevious?.Dispose();
			}

			if (result is null)
			{
				return false;
			}
			string[] enabledFeatures = result as string[];
			// EnabledFeatures is read as a multi-string array. The match is ordinal and
			// case-insensitive, so "featurea" matches "FeatureA".
			return enabledFeatures.Contains(featureToggle, StringComparer.OrdinalIgnoreCase);
		}
	}
}
