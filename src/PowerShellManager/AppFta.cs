using System.Globalization;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// Plain data holder for one file type association. The parameterless constructor leaves every
    /// property null, so a caller must set the fields it relies on.
    /// </summary>
    public class AppFta
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Extension { get; set; }
        public string MimeType { get; set; }

        /// <summary>
        /// Def Constructor for AppFta object
        /// </summary>
        public AppFta()
        { }

        /// <summary>
        /// Constructor with parameters for a AppFta object
        /// </summary>
        /// <param name="name">Fta Name</param>
        /// <param name="description">Fta Description</param>
        /// <param name="extension">Fta Extension</param>
        /// <param name="mimeType">Fta MimeType</param>
        public AppFta(string name, string description, string extension, string mimeType)
        {
            Name = name;
            Description = description;
            Extension = extension;
            MimeType = mimeType;
        }

        /// <summary>
        /// Shows only Extension, so lists and logs that print an AppFta show just the extension. A
        /// null Extension prints as an empty string.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.CurrentCulture, "{0}", Extension);
        }
    }
}
