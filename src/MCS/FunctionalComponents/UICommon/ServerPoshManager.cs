using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Globalization;
using Obrotro.PZ.PowerShellManager;

using System.Net.Sockets;

using System.IO;

using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security;


namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// This class acts as primary interface to the Application Virtualization Powershell
    /// pages
    /// </summary>
    public class ServerPoshManager
    {
        #region Member Variables

        // Server name of the App-V server to connect to
        // When this is set, new tunnels need to be created
        string m_SzAppVManagementServer;

        // string for connecting to uri
        Uri m_UriManagementServer;

        // Root level WS Manager connection information
        WSManConnectionInfo m_coninfoMgmtServer;

        // Root level Runspace
        Runspace m_rspaceMgmtServer;

        PowerShell m_PowerShellAppVServer;

        Dictionary<string, AppVServerPackage> m_setAppVPackages;

        // Port Number for powershell remoting       
        string m_PowerShellRemotingPort;

        // Determines if Server Manager has been initialized
        bool m_Initialized;

        /// <summary>
        /// Will be false if we are connecting to a node
        /// If it is true if we are connecting to a management
        /// server
        /// </summary>
        bool m_IsManagementServer;

        /// <summary>
        /// Stores the port number of the server to which we connect on to publish
        /// packages
        /// </summary>
        string m_PublishingServerPort;

        /// <summary>
        /// Denotes if the Publishing Server uses https
        /// </summary>
        bool m_IsHTTPS;

        #endregion

        #region Public Methods      
        /// <summary>
        /// This method reuse is here because in case of cluster of cluster connection I need
        /// to connect to different server without recreating server manager objects for all
        /// the servers
        /// </summary>
        /// <param name="managementServerName"></param>
        /// <param name="isManagementServer"></param>
        /// <param name="publishingServerPort"></param>
        /// <param name="isHttps"></param>
        public void Reuse(string managementServerName, bool isManagementServer,
            string publishingServerPort, bool isHttps)
        {
            Logger.LogEntry("Reuse");

            // The session to the previous server is closed; Initialize opens one to the new server.
            CloseServerSession();

            // NO PowerShell on the remote machine. NO TUNNELS.
            m_SzAppVManagementServer = ResolveHostNameAlias(managementServerName);

            m_IsManagementServer = isManagementServer;

            m_PublishingServerPort = publishingServerPort;

            m_IsHTTPS = isHttps;

            Logger.LogMessage(
                String.Format(CultureInfo.InvariantCulture,
                "m_SzAppVManagementServer is \"{0}\" m_IsManagementServer is \"{1}\" m_PublishingServerPort is \"{2}\" m_IsHTTPS is \"{3}\"",
                m_SzAppVManagementServer, m_IsManagementServer, m_PublishingServerPort, m_IsHTTPS), 
                false, null, Globals.ModuleName);
        }

        /// <summary>
        /// This method creates an instance of ServerPowerShellManager class.
        /// </summary>
        /// <param name="managementServerName"></param>
        /// <param name="isManagementServer"></param>
        /// <param name="publishingServerPort"></param>
        /// <param name="isHttps"></param>
        public ServerPoshManager(string managementServerName, bool isManagementServer = true, 
            string publishingServerPort = "", bool isHttps = false)
        {
            Logger.LogEntry(".ctor");

            // NO TUNNEL IS USED HERE
            m_UriManagementServer = null;

            // we use two variables in this class .. one is POSHAppV server name and other one is
            // server name that is used to create tunnels. POSHAppV server name can differ in case
            // of cluster , while the servername that is used to create tunnels stays the same for
            // a cluster

            m_SzAppVManagementServer = ResolveHostNameAlias(managementServerName);            

            m_IsManagementServer = isManagementServer;

            m_PublishingServerPort = publishingServerPort;

            m_IsHTTPS = isHttps;

            Logger.LogExit(".ctor");
        }

        /// <summary>
        /// Host Name Resolution
        /// Checks that the store was managed using the preferred name that resolves back to the current machine
        /// </summary>
        /// <param name="hostNameOrAlias"></param>
        /// <returns></returns>
        private static string ResolveHostNameAlias(string hostNameOrAlias)
        {
            Logger.LogEntry("ResolveHostNameAlias");

            try
            {
                Logger.LogMessage(String.Format(CultureInfo.InvariantCulture,
                        "Stored host name or Alias = '{0}'.", hostNameOrAlias), "ResolveHostNameAlias");

                using (PowerShell ps = PowerShell.Create())
                {
                    // We need a default runspace for connection checks
                    using Runspace localRunspace = RunspaceFactory.CreateRunspace();
                    localRunspace.Open();
                    ps.Runspace = localRunspace;

                    Collection<PSObject> result = new Collection<PSObject>();

                    // Test the current name
                    if (TryGetWSManInstance(ps, hostNameOrAlias, out result))
                    {
                        // connection check OK
                        Logger.LogMessage(String.Format(CultureInfo.InvariantCulture,
                        "Using the stored host name '{0}' to contact the server.", hostNameOrAlias), "ResolveHostNameAlias");
                        return hostNameOrAlias;
                    }

                    string resolvedHostName = RecurseHostNameResolution(ps, hostNameOrAlias);

                    if (String.Equals(hostNameOrAlias, resolvedHostName, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.LogMessage(String.Format(CultureInfo.InvariantCulture,
                        "Using the stored host name '{0}' to contact the server.", hostNameOrAlias), "ResolveHostNameAlias");

                        return hostNameOrAlias;
                    }
                    else
                    {
                        return resolvedHostName;
                    }
                }
            }
            finally
            {
                Logger.LogExit("Exit: ServerPoshManager::hostNameOrAlias");
            }
        }

        //Recursively resolve aliases
        private static string RecurseHostNameResolution(PowerShell ps, string hostNameOrAlias)
        {
            IPHostEntry hostEntry;

            try
            {
                hostEntry = Dns.GetHostEntry(hostNameOrAlias);
            }
            catch (SocketException)
            {
                Logger.LogMessage(String.Format(CultureInfo.InvariantCulture,
                        "Unable to resolve IP Address from stored host name or Alias '{0}'.",
                        hostNameOrAlias), "RecurseHostNameResolution");
                Logger.LogMessage(String.Format(CultureInfo.InvariantCulture,
                    "Using stored host name '{0}' to contact the server.", hostNameOrAlias), 
                    "RecurseHostNameResolution");

                return hostNameOrAlias;
            }
            Collection<PSObject> result = new Collection<PSObject>();

            string tryHostNameLookup = hostEntry.HostName;

            Logger.LogMessage(String.Format(CultureInfo.InvariantCulture,
                "Resolved host name = '{0}'", tryHostNameLookup), "RecurseHostNameResolution");

            // has the resolved hostname changed ... and if it has, does the new hostname work?
            if ((!String.Equals(tryHostNameLookup, hostNameOrAlias, 
                StringComparison.OrdinalIgnoreCase)) && (TryGetWSManInstance(ps, tryHostNameLookup,
                out result)))
            {
                Logger.LogMessage(String.Format(CultureInfo.InvariantCulture,
                    "Using resolved host name '{0}' to contact the server.", tryHostNameLookup), 
                    "RecurseHostNameResolution");
                return tryHostNameLookup;
            }
            else
            {
                // Either the HostName has not changed or it does but it could not be used to make the 
                // Powershell Connection
                Logger.LogMessage(String.Format(CultureInfo.InvariantCulture,
                    "Attempting to resolve host name aliases for '{0}'.", hostEntry.HostName), "RecurseHostNameResolution");

                // resolve plus enumerate aliases
                var aliases = from ip in hostEntry.AddressList select Dns.GetHostEntry(ip).HostName;
                var distinctAliases = aliases.Distinct();
                foreach (string alias in distinctAliases)
                {
                    // have we already tried this one?
                    Logger.LogMessage(String.Format(CultureInfo.InvariantCulture,
                        "Aliased host name = '{0}'", alias), "RecurseHostNameResolution");
                    if (!string.Equals(alias, tryHostNameLookup, 
                        StringComparison.OrdinalIgnoreCase))
                    {
                        // haven't tried this name ... yet
                        if (TryGetWSManInstance(ps, alias, out result))
                        {
                            // Yep, that works
                            Logger.LogMessage(String.Format(CultureInfo.InvariantCulture,
                                "Using aliased host name '{0}' to contact the server.", alias), "RecurseHostNameResolution");
                            return alias;
                        }
                        else
                        {
                            // that one doesn't work ... maybe it has some aliases
                            string recurseResolveHostName = RecurseHostNameResolution(ps, alias);
                            if (!string.Equals(alias, recurseResolveHostName, 
                                StringComparison.OrdinalIgnoreCase))
                            {
                                // this one does work
                                Logger.LogMessage(String.Format(CultureInfo.InvariantCulture,
                                    "A suitable alias '{0}' was found from the hostname '{1}'.", recurseResolveHostName, alias),
                                    "RecurseHostNameResolution");
                                return recurseResolveHostName;
                            }
                        }
                    }
                }

                // I give up, just try the stored name and let't see what happens
                Logger.LogMessage(String.Format(CultureInfo.InvariantCulture,
                    "No Suitable alias was found from the hostname '{0}'.", hostNameOrAlias), "RecurseHostNameResolution");
                return hostNameOrAlias;
            }
        } //method


        /// <summary>
        /// Try invocation of Powershell command
        /// </summary>
        /// <param name="ps">Object of class type Powershell</param>
        /// <param name="hostname">Hostname of machine we are trying to open</param>
        /// <param name="result">Returns a sequence of objects that are instances of given as argument TResult .. WSManInstance</param>
        /// <returns></returns>
        private static bool TryGetWSManInstance(PowerShell ps, String hostname, out Collection<PSObject> result)
        {
            Logger.LogEntry("TryGetWSManInstance");
            try
            {
                ps.Commands.Clear();
                ps.Streams.ClearStreams();
                ps.AddScript("param($computerName) Get-WSManInstance –ResourceURI winrm/config/listener -ComputerName $computerName –Enumerate");
                ps.AddParameter("computerName", hostname);

                result = ps.Invoke();

                if (ps.Streams.Error.Any())
                {
                    foreach (ErrorRecord error in ps.Streams.Error)
                    {
                        if (error.Exception is FileNotFoundException) 
                        {
                            Logger.LogMessage("PowerShellInvoke - Unable to access the machine.", "TryGetWSManInstance");
                        }
                        else if (error.Exception is COMException) 
                        {
                            Logger.LogMessage("SPowerShellInvoke - PowerShell remoting is not enabled.", "TryGetWSManInstance");
                        }
                        else if (error.Exception is UnauthorizedAccessException) 
                        {
                            Logger.LogMessage("PowerShellInvoke - Access is denied.", "TryGetWSManInstance");
                        }
                        else
                        {
                            Logger.LogMessage(error.Exception.Message, "TryGetWSManInstance");
                        }
                    }
                    return false;
                }

                Logger.LogMessage("WSMan instance was retrieved.", "TryGetWSManInstance");

                return true;
            }
            finally
            {
                Logger.LogExit("TryGetWSManInstance");
            }
            
        }

        /// <summary>
        /// This method initializes the connection to the AppV server.
        /// </summary>
        public void Initialize()
        {
            Logger.LogEntry("Initialize");
            try
            {

                // Create an object to query PS across boundaries
                // This connection should not use a tunnel
                using (PowerShell ps_PreflightCheck_machine = PowerShell.Create())
                {
                    /////////////// Machine Connectivity

                    // New into this method, just in case the Runspace has not been opened.
                    using Runspace m_rspaceLatent = RunspaceFactory.CreateRunspace();
                    m_rspaceLatent.Open();

                    ps_PreflightCheck_machine.Runspace = m_rspaceLatent;

                    ps_PreflightCheck_machine.Commands.Clear();

                    IPAddress ipAddress;

                    // m_SzAppVManagementServer might not be a well-formed IPAddress,
                    // it might be a FQDN instead.  First we need to determine which type of string is
                    // contained in m_SzAppVManagementServer.
                    if (IPAddress.TryParse(m_SzAppVManagementServer, out ipAddress))
                    {
                        // It is a well-formed IPAddress string, replace it by the host name.
                        m_SzAppVManagementServer = Dns.GetHostEntry(m_SzAppVManagementServer).HostName;
                    }
                    else
                    {
                        Uri uri;
                        if (Uri.TryCreate(m_SzAppVManagementServer, UriKind.Absolute, out uri)
                        && (!string.IsNullOrEmpty(uri.Host)) && IPAddress.TryParse(uri.Host, out ipAddress))
                        {
                            m_SzAppVManagementServer = Dns.GetHostEntry(ipAddress).HostName;
                        }
                    } // if-else

                    Collection<PSObject> result = new Collection<PSObject>();
                    // this call fails when the machine cannot be contacted
                    if (TryGetWSManInstance(ps_PreflightCheck_machine, m_SzAppVManagementServer, out result))
                    {
                        // Get the powershell port
                        try
                        {
                            foreach (PSObject obj in result)
                            {
                                m_PowerShellRemotingPort = obj.Properties["Port"].Value.ToString();
                            }
                        }
                        catch (NullReferenceException e)
                        {
                            Logger.LogError("Null Reference Exception occurred.", e, "Initialize");
                            throw new PowerShellException(String.Format(CultureInfo.InvariantCulture, "Could not read PowerShell Remoting port from machine [ {0} ]", m_SzAppVManagementServer), e);
                        }

                        if (m_PowerShellAppVServer == null)
                        {
                            m_UriManagementServer = new Uri((
                                String.Format(CultureInfo.CurrentCulture, "http://{0}:{1}/wsman",
                            m_SzAppVManagementServer, m_PowerShellRemotingPort)));

                            // Open the connection manually or any attempt to call will prompt on failure .. an unacceptable UX
                            // There are no credetials required for this .. the request is passed to another service

                            // and these variables are used to execute AppV cmdlets on the remote server
                            m_coninfoMgmtServer = new WSManConnectionInfo(m_UriManagementServer);
                            m_rspaceMgmtServer = RunspaceFactory.CreateRunspace(m_coninfoMgmtServer);
                            m_rspaceMgmtServer.Open();

                            m_PowerShellAppVServer = PowerShell.Create();
                            m_PowerShellAppVServer.Runspace = m_rspaceMgmtServer;
                        }

                        /////////////// Appv Server Connectivity
                        // Run test that the machine we are attempting to talk to is a Management Server
                        // if we are connecting with the IsManagementServer flag.
                        if (m_IsManagementServer)
                        {
                            m_PowerShellAppVServer.Streams.ClearStreams();
                            m_PowerShellAppVServer.Commands.Clear();

                            m_PowerShellAppVServer.AddScript("Import-Module AppVServer.psd1");
                            Collection<PSObject> _psObject = PowerShellInvoke();

                            // Errors here mean the module could not be loaded
                            if (m_PowerShellAppVServer.Streams.Error.Count > 0)
                            {
                                // No AppV server module ... no management server
                                string strInvalidAppVManagementServerError = String.Format(CultureInfo.InvariantCulture, "ServerPoshManager::Initialize - The Machine [ {0} ]is not a valid Management Server ", m_SzAppVManagementServer);
                                Logger.LogError(strInvalidAppVManagementServerError, null, "Initialize");
                                throw new InvalidAppVManagementServerException(strInvalidAppVManagementServerError);
                            }
                            m_PowerShellAppVServer.Commands.Clear();
                            m_setAppVPackages = new Dictionary<string, AppVServerPackage>();
                            m_Initialized = true;
                        }
                        else
                        {
                            m_PowerShellAppVServer.Streams.ClearStreams();
                            m_PowerShellAppVServer.Commands.Clear();

                            // now test the registry  and grab some more info
                            result = null;
                            m_PowerShellAppVServer.AddScript(@"Get-ItemProperty -Path Registry::" +
                                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\AppV\Server\PublishingService");
                            result = m_PowerShellAppVServer.Invoke();
                            if (m_PowerShellAppVServer.Streams.Error.Count > 0)
                            {
                                string sError = String.Format(CultureInfo.InvariantCulture, "ServerPoshManager::Initialize - Could not read registry from the machine {0}", m_SzAppVManagementServer);
                                Logger.LogError(sError, m_PowerShellAppVServer.Streams.Error[0].Exception, "Initialize");
                                throw new PowerShellException(sError, m_PowerShellAppVServer.Streams.Error[0].Exception);
                            }

                            try
                            {
                                foreach (PSObject poshObject in result)
                                {
                                    // This should only run once

                                    // all of these values must be present on a publishing server
                                    poshObject.Properties["INSTALLDIR"].Value.ToString();

                                    string sPublishingWebsiteName = poshObject.Properties["PUBLISHING_WEBSITE_NAME"].Value.ToString();

                                    string sPublishingWebsitePort = poshObject.Properties["PUBLISHING_WEBSITE_PORT"].Value.ToString();

                                    poshObject.Properties["PUBLISHING_MGT_SERVER"].Value.ToString();

                                    poshObject.Properties["PUBLISHING_MGT_SERVER_TIMEOUT"].Value.ToString();
                                    poshObject.Properties["PUBLISHING_MGT_SERVER_REFRESH_INTERVAL"].Value.ToString();

                                    if (m_IsHTTPS == true)
                                    {
                                        m_PowerShellAppVServer.Commands.Clear();
                                        string httpsScriptTxt = "param($siteName) " + Environment.ExpandEnvironmentVariables("%SystemRoot%")
                                            + @"\System32\inetsrv\appcmd list site $siteName";
                                        m_PowerShellAppVServer.AddScript(httpsScriptTxt);
                                        m_PowerShellAppVServer.AddParameter("siteName", sPublishingWebsiteName);
                                        result = m_PowerShellAppVServer.Invoke();

                                        if (m_PowerShellAppVServer.Streams.Error.Count > 0)
                                        {
                                            string sError = string.Format(CultureInfo.CurrentCulture, 
                                                "Could not read IIS Websites from the machine [ {0} ]", m_SzAppVManagementServer);

                                            Logger.LogError(sError, m_PowerShellAppVServer.Streams.Error[0].Exception, "Initialize");

                                            throw new PowerShellException(sError,
                                                m_PowerShellAppVServer.Streams.Error[0].Exception);
                                        }

                                        StringBuilder sb = new StringBuilder();

                                        foreach (PSObject poshObject1 in result)
                                        {
                                            sb.AppendLine(poshObject1.ToString());
                                        }

                                        string sTempPort = sb.ToString();

                                        int httpsBindingIndex = sTempPort.IndexOf("https/*:", StringComparison.OrdinalIgnoreCase);
                                        if (httpsBindingIndex < 0)
                                        {
                                            throw new InvalidAppVPublishingServerException(string.Format(CultureInfo.CurrentCulture,
                                                Obrotro.PZ.PowerShellManager.Properties.Resources.AppVInvalidPublishingServerError, m_SzAppVManagementServer));
                                        }

                                        sTempPort = sTempPort.Substring(httpsBindingIndex + 8);
                                        string sActualPort = sTempPort.Substring(0, sTempPort.IndexOf(":", StringComparison.OrdinalIgnoreCase));

                                        if (sActualPort != m_PublishingServerPort)
                                        {
                                            throw new InvalidAppVPublishingServerException(
                                                string.Format(CultureInfo.CurrentCulture, 
                                                Obrotro.PZ.PowerShellManager.Properties.Resources.AppVServerPortNumberMismatchError, 
                                                m_SzAppVManagementServer, m_PublishingServerPort, sActualPort));
                                        }
                                    }

                                    else if (sPublishingWebsitePort != m_PublishingServerPort)
                                    {
                                            throw new InvalidAppVPublishingServerException(
                                                string.Format(CultureInfo.InvariantCulture, 
                                                Obrotro.PZ.PowerShellManager.Properties.Resources.AppVServerPortNumberMismatchError, 
                                                m_SzAppVManagementServer, m_PublishingServerPort, sPublishingWebsitePort));
                                    }
                                }
                            }
                            catch (NullReferenceException nf)
                            {
                                string sInvalidPublishingServerError = String.Format(CultureInfo.InvariantCulture, 
                                    Obrotro.PZ.PowerShellManager.Properties.Resources.AppVInvalidPublishingServerError, m_SzAppVManagementServer);

                                Logger.LogError(sInvalidPublishingServerError, nf, "Initialize");

                                throw new InvalidAppVPublishingServerException(sInvalidPublishingServerError, nf);
                            } //catch
                        } //else m_IsManagementServer   
                    }
                    else
                    {
                        // The machine could not be contacted, report the first error
                        foreach (ErrorRecord error in ps_PreflightCheck_machine.Streams.Error)
                        {
                            if (error.Exception is FileNotFoundException)
                            {
                                throw new PowerShellException(
                                    Obrotro.PZ.PowerShellManager.Properties.Resources.AppVServerConnectionFileNotFoundError,
                                    error.Exception);
                            }
                            if (error.Exception is COMException)
                            {
                                throw new PowerShellException(
                                    Obrotro.PZ.PowerShellManager.Properties.Resources.AppVServerConnectionComError,
                                    error.Exception);
                            }
                            if (error.Exception is UnauthorizedAccessException)
                            {
                                throw new PowerShellException(
                                    string.Format(CultureInfo.CurrentCulture,
                                    Obrotro.PZ.PowerShellManager.Properties.Resources.AppVServerConnectionUnautorizedAccessError,
                                    m_SzAppVManagementServer), error.Exception);
                            }
                            throw new PowerShellException(
                                Obrotro.PZ.PowerShellManager.Properties.Resources.AppVServerConnectionComError,
                                error.Exception);
                        }
                    }
                } //using          
            }
            // Exceptions .Poosh throws for seond stage connect .. m_PowerShellAppV.Invoke();
            catch (PSInvalidOperationException e)
            {
               Logger.LogError("There was error when trying to establish PowerShell connection to the server", e, "Initialize");
               throw new CommunicationException("There was error when trying to establish PowerShell connection to the server", e);
            }
            finally
            {
                Logger.LogExit("Initialize");
            }
        } // method
        #endregion

        #region Private Methods

        /// <summary>
        /// This method returns the AppVServerPackage if given packageKey exists
        /// </summary>
        /// <param name="packageKey"></param>
        /// <returns></returns>
        public AppVServerPackage PackageFromPackageKey(string packageKey)
        {
            Logger.LogEntry("PackageFromPackageKey");
            try
            {
                AppVServerPackage returnValue;
                return (m_setAppVPackages.TryGetValue(packageKey, out returnValue)) ?
                    (returnValue) : (null);
            }
            finally
            {
                Logger.LogExit("PackageFromPackageKey");
            }
        }

        /// <summary>
        /// Invoke the powershell commands.
        /// </summary>
        /// <returns>Collection of powershell object</returns>
        private Collection<PSObject> PowerShellInvoke()
        {
            Logger.LogEntry("PowerShellInvoke");
            try
            {
                return m_PowerShellAppVServer.Invoke();
            }
            catch (OutOfMemoryException e)
            {  
                Logger.LogError("Internal error in PowerShell operation: Insufficient memory",
                    e, "PowerShellInvoke");
                throw new PowerShellException("Internal error in PowerShell operation: Insufficient memory",
                    e);
            }
            catch (InvalidPowerShellStateException e)
            {   
                Logger.LogError("Internal error in PowerShell operation: Invalid State",
                    e, "PowerShellInvoke");
                throw new PowerShellException("Internal error in PowerShell operation: Invalid State", e);
            }
            catch (ObjectDisposedException e)
            {   
                Logger.LogError("Internal error in PowerShell operation: Object Disposed",
                    e, "PowerShellInvoke");
                throw new PowerShellException("Internal error in PowerShell operation: Object Disposed", e);
            }
            catch (InvalidOperationException e)
            {
                Logger.LogError("Internal error in PowerShell operation: Invalid Operation", 
                    e, "PowerShellInvoke");
                throw new PowerShellException("Internal error in PowerShell operation: Invalid Operation",
                    e);
            }
            catch (ThreadAbortException e)
            {
                Logger.LogError("Internal error in PowerShell operation: Thread Aborted",
                    e, "PowerShellInvoke");
                throw new PowerShellException("Internal error in PowerShell operation: Thread Aborted", e);
            }
            catch (ParameterBindingException e)
            {
                Logger.LogError("Internal error in PowerShell operation: Parameter Binding Failed",
                    e, "PowerShellInvoke");
                throw new PowerShellException("Internal error in PowerShell operation: Parameter Binding Failed", e);
            }
            catch (CmdletProviderInvocationException e)
            {
                Logger.LogError("Internal error in PowerShell operation: Terminating error in cmdlet",
                    e, "PowerShellInvoke");
                throw new PowerShellException("Internal error in PowerShell operation: Terminating error in cmdlet", e);
            }
            catch (ActionPreferenceStopException e)
            {
                Logger.LogError("Internal error in PowerShell operation: ActionPreference(Stop/Inquire) caused terminating error.",
                    e, "PowerShellInvoke");
                throw new PowerShellException("Internal error in PowerShell operation: ActionPreference(Stop/Inquire) caused terminating error.", e);
            }
            catch (PipelineStoppedException e)
            {
                Logger.LogError("Internal error in PowerShell operation: PipelineStopped Exception occurred.",
                    e, "PowerShellInvoke");
                throw new PowerShellException("Internal error in PowerShell operation: PipelineStopped Exception occurred.", e);
            }
            catch (MetadataException e)
            {
                Logger.LogError("Internal error in PowerShell operation: Error while generating metadata for dynamic parameters.",
                    e, "PowerShellInvoke");
                throw new PowerShellException("Internal error in PowerShell operation: Error while generating metadata for dynamic parameters.", e);
            }
            catch (RuntimeException e)
            {
                Logger.LogError("Internal error in PowerShell operation: Runtime Exception.",
                    e, "PowerShellInvoke");
                throw new PowerShellException("Internal error in PowerShell operation: Runtime Exception.", e);
            }
            catch (ScriptCallDepthException e)
            { 
                Logger.LogError("Internal error in PowerShell operation: Too deep recursion.",
                    e, "PowerShellInvoke");
                throw new PowerShellException("Internal error in PowerShell operation: Too deep recursion.", e);
            }
            catch (SecurityException e)
            {
                Logger.LogError("Internal error in PowerShell operation: CLR Security exception.",
                    e, "PowerShellInvoke");
                throw new PowerShellException("Internal error in PowerShell operation: CLR Security exception.", e);
            }
            catch (Exception e)
            {
                Logger.LogError("Internal error in PowerShell operation: General Exception.", 
                    e, "PowerShellInvoke");
                throw new PowerShellException("Internal error in PowerShell operation: General Exception.", e);
            }
            finally
            {
                Logger.LogExit("PowerShellInvoke");
            }
        }

        /// <summary>
        /// This method retrieves configuration made for deployment configuration specified by 
        /// package and version guid
        /// </summary>
        /// <param name="packageGuid"></param>
        /// <param name="versionGuid"></param>
        /// <returns></returns>
        public string GetDeployConfig(string packageGuid, string versionGuid)
        {
            Logger.LogEntry("GetDeployConfig");
            try
            {
                if (!m_Initialized)
                {
                    Logger.LogMessage("The Server Manager is not initialized.", "GetDeployConfig");
                    return null;
                }

                m_PowerShellAppVServer.Commands.Clear();
                m_PowerShellAppVServer.AddCommand("Get-AppvServerPackageDeploymentConfiguration");
                m_PowerShellAppVServer.AddParameter("PackageId", packageGuid);
                m_PowerShellAppVServer.AddParameter("VersionId", versionGuid);

                Collection<PSObject> resultcol = PowerShellInvoke();

                string returnValue = resultcol.Count > 0 ? resultcol[0].ToString() : null;
                return returnValue;
            }
            finally
            {
                Logger.LogExit("GetDeployConfig");
            }
        }

        /// <summary>
        /// This API is a hack, powershell does not specify for considering our user/users group as a user so 
        /// in order to allow usergroup we are using this override. We need to remove this override once
        /// exchange powershell provides a way for Add-PhysicalAppvpackageUserpublishing to accept DomainName\
        /// groupname as user name.
        /// </summary>
        /// <param name="packageName"></param>
        /// <param name="userGroup"></param>
        /// <returns></returns>
        public string GetUserConfig(string packageName, string userGroup)
        {
            Logger.LogEntry("GetUserConfig");
            try
            {
                if (!m_Initialized)
                {
                    Logger.LogMessage("The Server Manager is not initialized.", "GetUserConfig");
                    return null;
                }

                m_PowerShellAppVServer.Commands.Clear();
                m_PowerShellAppVServer.AddCommand("Get-AppvServerPackageUserConfiguration");
                m_PowerShellAppVServer.AddParameter("Name", packageName);
                m_PowerShellAppVServer.AddParameter("Group", userGroup);

                Collection<PSObject> resultcol = PowerShellInvoke();

                if (resultcol.Count == 0)
                {
                    string strCmdlettask = String.Format(CultureInfo.InvariantCulture,
                        "AppVPackage with packageName: {0} does not have any specific configuration file" +
                        " for userGroup: {1}", packageName, userGroup);
                    Logger.LogError(strCmdlettask, null, "GetUserConfig");
                    throw new CmdletInvocationException(strCmdlettask);
                }

                string returnValue = resultcol[0].ToString();

                return returnValue;
            }
            finally
            {
                Logger.LogExit("GetUserConfig");
            }
        }

        /// <summary>
        /// This method retrieves configuration made for deployment configuration of the given
        /// package
        /// </summary>
        /// <param name="packageGuid"></param>
        /// <param name="versionGuid"></param>
        /// <param name="userGroup"></param>
        /// <returns></returns>
        public string GetUserConfig(string packageGuid, string versionGuid, string userGroup)
        {
            Logger.LogEntry("GetUserConfig");
            try
            {
                if (!m_Initialized)
                {
                    Logger.LogMessage("The Server Manager is not initialized.", "GetUserConfig");
                    return null;
                }

                m_PowerShellAppVServer.Commands.Clear();
                m_PowerShellAppVServer.AddCommand("Get-AppvServerPackageUserConfiguration");
                m_PowerShellAppVServer.AddParameter("PackageId", packageGuid);
                m_PowerShellAppVServer.AddParameter("VersionId", versionGuid);
                m_PowerShellAppVServer.AddParameter("Group", userGroup);

                Collection<PSObject> resultcol = PowerShellInvoke();

                if (resultcol.Count == 0)
                {
                    string strCmdlettask = String.Format(CultureInfo.InvariantCulture,
                        "AppVPackage with packageGuid: {0} versionGuid: {1} does not have" +
                        " any specific configuration file for userGroup: {2}",
                        packageGuid, versionGuid, userGroup);
                    Logger.LogError(strCmdlettask, null, "GetUserConfig");
                    throw new CmdletInvocationException(strCmdlettask);
                }

                string returnValue = resultcol[0].ToString();

                return returnValue;
            }
            finally
            {
                Logger.LogExit("GetUserConfig");
            }
        }

        /// <summary>
        /// This method retrieves configuration made for deployment configuration
        /// </summary>
        /// <param name="packageName"></param>
        /// <returns></returns>
        public string GetDeployConfig(string packageName)
        {
            Logger.LogEntry("GetDeployConfig");
            try
            {
                if (!m_Initialized)
                {
                    Logger.LogMessage("The Server Manager is not initialized.", "GetDeployConfig");
                    return null;
                }

                m_PowerShellAppVServer.Commands.Clear();

                m_PowerShellAppVServer.AddCommand("Get-AppvServerPackageDeploymentConfiguration");
                m_PowerShellAppVServer.AddParameter("Name", packageName);

                Collection<PSObject> resultcol = PowerShellInvoke();

                string returnValue = resultcol.Count > 0 ? resultcol[0].ToString() : null;
                return returnValue;
            }
            finally
            {
                Logger.LogExit("GetDeployConfig");
            }
        }

        /// <summary>
        /// Helper routine to get PPSObject to string
        /// </summary>
        /// <param name="poshObject">Powershell object</param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        private static string[] StringFromPSObject(PSObject poshObject, string propertyName)
        {
            Logger.LogEntry("StringFromPSObject");
            try
            {
                PSPropertyInfo tempPoshObj = poshObject.Properties[propertyName];

                if (tempPoshObj.Value == null)
                {
                    Logger.LogMessage(String.Format(CultureInfo.InvariantCulture,
                        "property '{0}' does not exist on object", propertyName), "StringFromPSObject");
                    return null;
                }

                // sometimes a value is returned as a string, where it is intended to be an array
                ArrayList list = (ArrayList)((PSObject)tempPoshObj.Value).BaseObject;
                return list.ToArray(typeof(string)) as string[];
            }
            catch (InvalidCastException e)
            {
                // HALT! It's a string!
                Logger.LogError("Exception was caught and ignored", e, "StringFromPSObject");
                return new string[] {poshObject.Properties[propertyName].Value.ToString()};
            }
            catch (NullReferenceException nf)
            {
                Logger.LogError("Exception was caught and ignored", nf, "StringFromPSObject");
                return null;
            }
            finally
            {
                Logger.LogExit("StringFromPSObject");
            }
        }

        /// <summary>
        ///  This method gets the number of packages enabled on the server
        /// </summary>
        /// <returns></returns>
        public int GetPackageEnabledCount()
        {
            Logger.LogEntry("GetPackageEnabledCount");
            try
            {
                if (!m_Initialized)
                {
                    Logger.LogMessage("The Server Manager is not initialized.", "GetPackageEnabledCount");
                    return 0;
                }

                string strEnabledIven = "(Get-AppVServerPackage |where {$_.Enabled -eq $true} |measure).count";
                m_PowerShellAppVServer.Commands.Clear();
                m_PowerShellAppVServer.AddScript(strEnabledIven);

                Collection<PSObject> resltPSPrereqs = PowerShellInvoke();

                if (resltPSPrereqs.Count == 0)
                {
                    Logger.LogError("number of package objects is zero", null, "GetPackageEnabledCount");
                }

                int packageCount;
                if (!Int32.TryParse(resltPSPrereqs[0].ToString(), out packageCount))
                {
                    throw new CmdletInvocationException(String.Format(CultureInfo.InvariantCulture,
                        "invalid number {0} for packages found on server", packageCount));
                }

                return packageCount;
            }
            finally
            {
                Logger.LogExit("GetPackageEnabledCount");
            }
        }

        /// <summary>
        /// This method returns a package with the given package guid
        /// </summary>
        /// <param name="packageGuid"></param>
        /// <param name="packageServerId"></param>
        /// <returns></returns>
        public AppVServerPackage GetAppVPackage(string packageGuid, string packageServerId)
        {
            AppVServerPackage appVPackage = null;

            // filter by the package guid in the -PackageID is available using PowerShell slot and dice
            string strPackagesScript = "param($packageId)" + "\n" +
                "$a=Get-AppVServerPackage -PackageId $packageId" + "\n" + @"$output = @()
              
              for($i=0;$i -lt $a.count;$i++)
              {
                    $packagedata = New-Object PSObject |  select Id, PackageName, PackageGuid , VersionGuid, Version, Enabled, PackageLocation , AppName, AppId, Users, Description
                    $output += $packagedata   

                    $output[$i].AppName= $a[$i].applications.name
                    $output[$i].PackageGuid = $a[$i].PackageGuid
                    $output[$i].PackageName = $a[$i].Name
                    $output[$i].AppId= $a[$i].applications.appid
                    $output[$i].Users = $a[$i].Entitlements.GroupName
                    $output[$i].PackageLocation =  $a[$i].PackageUrl
                    $output[$i].Id =  $a[$i].Id
                    $output[$i].VersionGuid =  $a[$i].VersionGuid
                    $output[$i].Enabled = $a[$i].Enabled
                    $output[$i].Version = $a[$i].Version
                    $output[$i].Description = $a[$i].Description
              }
              Write-Output $output";

            FileLogger.TraceMessage(
                String.Format(CultureInfo.InvariantCulture,
                "GetAppVPackage:Looking for Package Guid {0} Package Id {1} ", packageGuid, packageServerId), 
                Globals.ModuleName);

            m_PowerShellAppVServer.Commands.Clear();
            m_PowerShellAppVServer.AddScript(strPackagesScript);
            m_PowerShellAppVServer.AddParameter("packageId", packageGuid);

            Collection<PSObject> result = PowerShellInvoke();

            if (result.Count > 0)
            {
                foreach (PSObject _PoshObject in result)
                {
                    string sPackageServerId = _PoshObject.Properties["Id"].Value.ToString();

                    FileLogger.TraceMessage(
                        String.Format(CultureInfo.InvariantCulture,
                        "GetAppVPackage:Read Package Id {0} ", sPackageServerId), Globals.ModuleName);

                    if (sPackageServerId == packageServerId)
                    {
                        Dictionary<string, string> AppNameAppIDMap = new Dictionary<string, string>();
                        //List is used to add the Disabled Application Id
                        List<string> listDisabledAppId = new List<string>();
                        string sPackageGuid;

                        try
                        {
                            AppNameAppIDMap.Clear();
                            listDisabledAppId.Clear();
                            sPackageServerId = _PoshObject.Properties["Id"].Value.ToString();
                            sPackageGuid = _PoshObject.Properties["PackageGuid"].Value.ToString();
                            string sVersionGuid = _PoshObject.Properties["VersionGuid"].Value.ToString();
                            string sAppVersion = _PoshObject.Properties["Version"].Value.ToString();
                            string sDescription = (_PoshObject.Properties["Description"].Value == null) ? String.Empty : _PoshObject.Properties["Description"].Value.ToString();
                            StringBuilder currentPackageKeyBuilder = new StringBuilder();
                            currentPackageKeyBuilder.Append(sPackageGuid).Append('_').Append(sPackageServerId);
                            string szCurrentPackageKey = currentPackageKeyBuilder.ToString();
                            string sPackageName = _PoshObject.Properties["PackageName"].Value.ToString();
                            string sPackageLocation = _PoshObject.Properties["PackageLocation"].Value.ToString();
                            string[] sAppNames = StringFromPSObject(_PoshObject, "AppName");
                            string[] sAppIds = StringFromPSObject(_PoshObject, "AppId");
                            string[] users = StringFromPSObject(_PoshObject, "Users");

                            for (int i = 0; i < sAppNames.Length; i++)
                            {
                                AppNameAppIDMap.Add(sAppIds[i], sAppNames[i]);
                            }

                            appVPackage = new AppVServerPackage(sPackageName, sPackageGuid, sVersionGuid, 
                                sAppVersion, sPackageServerId, sPackageLocation, 
                                AppNameAppIDMap, users, sDescription);

                            m_setAppVPackages.Add(szCurrentPackageKey, appVPackage);
                            break;

                        }
                        catch (Exception e)
                        {
                            Logger.LogError("Exception during GetAppVPackage", e, "GetAppVPackage");
                        }
                    } //if
                } //foreach
            }

            if (appVPackage == null)
            {
                Logger.LogMessage(String.Format(CultureInfo.InvariantCulture,
                    "Package with Guid {0} and Server Id {1} not found on server",
                    packageGuid, packageServerId), Globals.ModuleName);
            }
            return appVPackage;
        }

        /// <summary>
        /// This method retrieves all the packages that can be published on to the store.
        /// </summary>
        /// <returns></returns>
        public AppVServerPackage[] GetAppVPackages()
        {
            Logger.LogEntry("GetAppVPackages");
            try
            {
                if (!m_Initialized)
                {
                    return null;
                }

                if (m_setAppVPackages.Count != 0)
                {
                    m_setAppVPackages.Clear();
                }

                m_PowerShellAppVServer.Commands.Clear();

                //
                // Script to get a list of our AppV packages, the script outputs a collection containing
                // the number of packages and a list of entitlement groups used in each package
                //
                m_PowerShellAppVServer.AddScript(@"$a=get-appvserverpackage 
                $output = @()

                $cnenabledpackage = 0


                for($i=0;$i -lt $a.count;$i++)
                {
                    if($a[$i].Enabled -eq $false -or $a[$i].Entitlements.GroupName.Count -eq 0 -or $a[$i].applications.count -eq 0)
                    {
                        #skip disabled apps. 
                        continue
                    }

                    $packagedata = New-Object PSObject |  select Id, PackageName, PackageGuid , VersionGuid, Version, Enabled, PackageLocation, AppName, AppId, Users, DisabledAppIds, Description
                    $output += $packagedata    
                    $output[$cnenabledpackage].AppName= $a[$i].applications.name
                    $output[$cnenabledpackage].PackageGuid = $a[$i].PackageGuid
                    $output[$cnenabledpackage].PackageName = $a[$i].Name
                    $output[$cnenabledpackage].AppId= $a[$i].applications.appid
                    $output[$cnenabledpackage].Users = $a[$i].Entitlements.GroupName
                    $output[$cnenabledpackage].PackageLocation =  $a[$i].PackageUrl
                    $output[$cnenabledpackage].Id =  $a[$i].Id
                    $output[$cnenabledpackage].VersionGuid =  $a[$i].VersionGuid
                    $output[$cnenabledpackage].Enabled = $a[$i].Enabled
                    $output[$cnenabledpackage].Version = $a[$i].Version
                    $output[$cnenabledpackage].Description = $a[$i].Description
    

                    #used to keep track whether all users had custom config or not.
                    $userconfigcount = 0

                    #Keeps track of applications disabled for earlier UserConfig runs
                    $prevlist = 'Begin'
                    $applist = $null

                    #Check if any of the user groups have associated config. If yes then skip to next package.
                    for($j=0;$j -lt $output[$cnenabledpackage].Users.count;$j++)
                    {
     
                        try 
                        {
            
                            if ($output[$cnenabledpackage].Users.count -eq 1)
                            {                
                                $usergroup = $output[$cnenabledpackage].Users
               
                            }
                            else
                            {
                                $usergroup = $output[$cnenabledpackage].Users[$j]
                            }

                            [xml]$userconfig = Get-AppvServerPackageUserConfiguration $output[$cnenabledpackage].PackageGuid   -VersionID $output[$cnenabledpackage].VersionGuid -Group $usergroup -ErrorAction Stop            

                            #list of applications disabled for this user group
                            $applist = $userconfig.UserConfiguration.Applications.application | where-object {$_.enabled -eq $false} | select-object @('id')            
                            $applist = $applist.Id

                            if ($prevlist -ne 'Begin')
                            {
                                #if given user config does not have any apps disabled then reset the prevlist
                                if($applist -eq $null)
                                {
                                    $prevlist = $null
                                }
                                else
                                {
                                    #select common applications
                                    $prevlist = foreach($appid in $prevlist)
                                                {                
                                                    $applist | Where-Object {$_ -eq $appid}
                                                }
                                }
                                
                            }
                            else 
                            {                    
                                #Set this only for the first iteration.             
                                $prevlist = $applist      
                            }

                            #we have not seen any exception
                            $userconfigcount += 1
                        
                        }
                        catch [Exception]
                        {            
                            $exception = $true
                        }

                        #last iteration. Do you work.
                        if( $j +1 -eq $output[$cnenabledpackage].Users.count)
                        {
                            #Here a package has no custom config for any user
                            if($userconfigcount -eq 0)
                            {
                                #last user record. This package does not have any custom users
                                #check which apps are enabled in default config. add only those
                                #applications to app list
                                [xml]$deployconfig = Get-AppvServerPackageDeploymentConfiguration $output[$cnenabledpackage].PackageGuid -VersionID $output[$cnenabledpackage].VersionGuid

                                #read DeployConfiguration.applications property and filter out apps who are disabled
                                $applist = $deployconfig.DeploymentConfiguration.UserConfiguration.Applications.application | where-object {$_.enabled -eq $false}

                                if($applist -ne $null)
                                {
                                    #we will add to disabled apps list
                                    $output[$cnenabledpackage].DisabledAppIds = $applist.Id
                                }
                                else
                                {
                                    $output[$cnenabledpackage].DisabledAppIds = $null
                                }
                             }
            
                            #Here a package has custom config for all users
                            #if an application is enabled in deploy config but disabled for all users. add it to disabledapplist
                            if($userconfigcount -eq $output[$cnenabledpackage].Users.count)
                            {
                                #all users have their custom config file. Search for a common application.
                                if($output[$cnenabledpackage].DisabledAppIds -ne $null)                                
                                {
                                    $enabledapps = Compare-Object $output[$cnenabledpackage].AppId $output[$cnenabledpackage].DisabledAppIds -PassThru
                                }
                                else
                                {
                                    $enabledapps = $output[$cnenabledpackage].AppId
                                }

                                #select common applications between enabledlist and prevlist.
                                $output[$cnenabledpackage].DisabledAppIds += 
                                foreach($appid in $prevlist)
                                            {                
                                                $enabledapps | Where-Object {$_ -eq $appid}
                                            }
                            }            
                        }        
                    }
                    #next package
                    $cnenabledpackage ++
                }
                Write-Output $output");

                Collection<PSObject> result = PowerShellInvoke();

                Logger.LogMessage("Fetching package details.", "GetAppVPackages");

                // stuff the result objects into AppVServerPackage structures and keep them around
                foreach (PSObject _PoshObject in result)
                {         
                    Dictionary<string, string> AppNameAppIDMap = new Dictionary<string, string>();
                    //List is used to add the Disabled Application Id
                    List<string> listDisabledApps = new List<string>();
                    string sPackageGuid;
                    try
                    {                       
                        AppNameAppIDMap.Clear();
                        // Clear the List of Disabled Application Id's for each package
                        listDisabledApps.Clear();                        

                        string sPackageServerId = _PoshObject.Properties["Id"].Value.ToString();
                        sPackageGuid = _PoshObject.Properties["PackageGuid"].Value.ToString();
                        string sVersionGuid = _PoshObject.Properties["VersionGuid"].Value.ToString();

                        string sAppVersion = _PoshObject.Properties["Version"].Value.ToString();
                        string sDescription = (_PoshObject.Properties["Description"].Value == null) ? String.Empty: _PoshObject.Properties["Description"].Value.ToString();

                        StringBuilder currentPackageKeyBuilder = new StringBuilder();
                        currentPackageKeyBuilder.Append(sPackageGuid).Append('_').Append(sPackageServerId);
                        String szCurrentPackageKey = currentPackageKeyBuilder.ToString();

                        string sPackageName = _PoshObject.Properties["PackageName"].Value.ToString();
                        string sPackageLocation = _PoshObject.Properties["PackageLocation"].Value.ToString();
                        string[] sAppNames = StringFromPSObject(_PoshObject, "AppName");
                        string[] sAppIds = StringFromPSObject(_PoshObject, "AppId");
                        string[] users = StringFromPSObject(_PoshObject, "Users");

                        // Get the Application ID's disabled through the script and get a list of it. 
                        // This List will be used to verify whether the newly added AppName - Id is enabled or not.
                        // If enabled then added to the Dictionary else it is skipped.
                        string[] sAppIdsDisabled = StringFromPSObject(_PoshObject, "DisabledAppIds");

                        if (sAppIdsDisabled != null)
                        {
                            foreach (string app in sAppIdsDisabled)
                            {
                                listDisabledApps.Add(app);                                
                            }
                        }

                        for (int i = 0; i < sAppNames.Length; i++)
                        {
                            // Add App Name-Id to the Dictionary only if it is Enabled.
                            // Check whether the Application Id or Name exists in the modified List.
                            // If not exist, they were enabled and hence add to the Dictionary
                            if (listDisabledApps.Find(delegate(string sAppId) { return sAppId == sAppIds[i]; }) == null)
                            {                                
                                AppNameAppIDMap.Add(sAppIds[i], sAppNames[i]);
                            }                            
                        }

                        AppVServerPackage appVPackage = new AppVServerPackage(sPackageName, 
                            sPackageGuid, sVersionGuid, sAppVersion, sPackageServerId, 
                            sPackageLocation, AppNameAppIDMap, users, sDescription);
                        m_setAppVPackages.Add(szCurrentPackageKey, appVPackage);
                    } //try
                    catch (InvalidCastException e)
                    {
                        Logger.LogError("Invalid Cast Exception occcurred.", e, "GetAppVPackages");
                        throw new InternalException("Invalid Cast Exception occcurred.", e);
                    }
                    catch (ArgumentException e)
                    {
                        Logger.LogError("Invalid argument. (Perhaps duplicated entries in Dictionary)", e, "GetAppVPackages");
                        throw new InternalException("Invalid argument. (Perhaps duplicated entries in Dictionary)", e);
                    }
                    catch (NullReferenceException e)
                    {
                        Logger.LogError("Null Reference Exception occcurred.", e, "GetAppVPackages");
                        throw new InternalException("Null Reference Exception occcurred.", e);
                    }
                    catch (Exception e)
                    {
                        Logger.LogError("General Exception occcurred.", e, "GetAppVPackages");
                        throw new InternalException("General Exception occcurred.", e);
                    }
                } //foreach
                return m_setAppVPackages.Values.ToArray();
            } //try
            finally
            {
                Logger.LogExit("GetAppVPackages");
            }
        } //method

    /// <summary>
    /// This method closes the server session, clean ups the runspace
    /// created
    /// </summary>
    public void CloseServerSession()
    {
        // Close the objects.
        if ((m_rspaceMgmtServer != null) && (m_rspaceMgmtServer.RunspaceStateInfo.State == RunspaceState.Opened))
        {
            // Close the runspace
            m_rspaceMgmtServer.Close();
        }

        // Release them: the manager is initialized again with a new session.
        m_PowerShellAppVServer?.Dispose();
        m_PowerShellAppVServer = null;
        m_rspaceMgmtServer?.Dispose();
        m_rspaceMgmtServer = null;
        m_Initialized = false;
    }
    #endregion

    }
}
