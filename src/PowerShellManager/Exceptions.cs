using System;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// A PowerShell operation failed.
    /// </summary>
    public class PowerShellException : Exception
    {
        public PowerShellException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The machine is not an App-V management server.
    /// </summary>
    public class InvalidAppVManagementServerException : Exception
    {
        public InvalidAppVManagementServerException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The machine is not the App-V publishing server that was asked for.
    /// </summary>
    public class InvalidAppVPublishingServerException : Exception
    {
        public InvalidAppVPublishingServerException(string message) : base(message)
        {
        }

        public InvalidAppVPublishingServerException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// No PowerShell connection to the server could be made.
    /// </summary>
    public class CommunicationException : Exception
    {
        public CommunicationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// An unexpected error inside the library.
    /// </summary>
    public class InternalException : Exception
    {
        public InternalException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A configuration document is not of the kind it was read as.
    /// </summary>
    public class InvalidConfigFileException : Exception
    {
        public InvalidConfigFileException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A package manifest could not be read.
    /// </summary>
    public class ManifestException : Exception
    {
        public ManifestException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A zip file could not be read.
    /// </summary>
    public class ZipFileException : Exception
    {
        public ZipFileException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
