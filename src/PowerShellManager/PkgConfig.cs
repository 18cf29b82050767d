using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// The deployment configuration of an App-V package.
    /// </summary>
    public class PkgDeploymentConfig
    {
        private readonly XmlParser m_xmlParser;
        private Dictionary<string, List<AppFta>> m_ftas;
        private Dictionary<string, string> m_cmdLineArgs;

        public PkgDeploymentConfig(Stream stream)
        {
            m_xmlParser = Parse(stream, AppVXmlType.DeploymentConfig);
        }

        /// <summary>
        /// Gets the file type associations of the application, or null when it has none.
        /// </summary>
        public AppFta[] GetFta(string appId)
        {
            List<AppFta> ftas;
            // A null result from the parser is not cached, so it is requested again on the next
            // call.
            m_ftas = m_ftas ?? m_xmlParser.GetFta();
            // ToArray hands out a copy, so callers cannot change the cached lists.
            return m_ftas != null && m_ftas.TryGetValue(appId, out ftas) ? ftas.ToArray() : null;
        }

        /// <summary>
        /// Gets the command line arguments of the application, or null when it has none.
        /// </summary>
        public string GetCmdLineArgs(string appId)
        {
            string args;
            // Cached the same way as the associations: a null result is retried on the next call.
            m_cmdLineArgs = m_cmdLineArgs ?? m_xmlParser.GetCmdLineArgs();
            return m_cmdLineArgs != null && m_cmdLineArgs.TryGetValue(appId, out args) ? args : null;
        }

        public string[] GetDisabledAppIds()
        {
            return m_xmlParser.GetDisabledApps();
        }

        /// <summary>
        /// Parses a configuration document of the given kind.
        /// </summary>
        /// <exception cref="InvalidConfigFileException">The document is not of that kind.</exception>
        internal static XmlParser Parse(Stream stream, AppVXmlType xmlType)
        {
            try
            {
                return new XmlParser(stream, xmlType);
            }
            catch (Exception e) when (e is ArgumentException || e is XmlException || e is NullReferenceException)
            {
                // Only these three exception types become InvalidConfigFileException, which names
                // the expected kind. Any other exception propagates unchanged.
                throw new InvalidConfigFileException(string.Format(CultureInfo.InvariantCulture, "The document is not a valid {0}", xmlType), e);
            }
        }
    }

    /// <summary>
    /// The configuration of an App-V package for a user group.
    /// </summary>
    public class PkgUserConfig
    {
        private readonly XmlParser m_xmlParser;

        public PkgUserConfig(Stream stream, string userGroup)
        {
            // The user group is only logged; it is not kept.
            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Reading the user configuration of '{0}'", userGroup));
            m_xmlParser = PkgDeploymentConfig.Parse(stream, AppVXmlType.UserConfig);
        }

        public string[] GetDisabledAppIds()
        {
            return m_xmlParser.GetDisabledApps();
        }

        public string[] GetEnabledAppIds()
        {
            return m_xmlParser.GetEnabledApps();
        }
    }
}
