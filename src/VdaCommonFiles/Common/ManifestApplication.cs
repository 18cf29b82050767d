using System;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// This class is used to deserialize the json document that is created as part of the
    /// export-ctxappv command.  The json document is stored alongside the appv package in the root
    /// when the export options default to include an image.
    /// 
    /// Note: this class is nothing but a container for the JSON scheme and has no business logic.
    /// </summary>
    public class ManifestApplication
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Target { get; set; }
        /// <summary>
        /// When the JSON omits this field it stays false, and omitted string fields stay null.
        /// </summary>
        public bool TargetInPackage { get; set; }
        public string IconPath { get; set; }
    }
}
