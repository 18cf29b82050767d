/*
 * Declares a class that outside code cannot instantiate; its only constructor is private.
 */
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Obrotro.VirtApp.Vda.Common;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
	public class GalretiaPoshClientManager
	{
		private GalretiaPoshClientManager() { }
	}
}
