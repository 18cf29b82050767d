/*
 * Holds the seven fields of one manifest shortcut, set only by the constructor, and compares
 * shortcuts by value so that equal field sets count as one in sets and dictionaries.
 */
using System;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// A shortcut defined in an App-V package's manifest.
    /// </summary>
    public class Shortcut
    {
        public string File { get; private set; }
        public string Target { get; private set; }
        public string Icon { get; private set; }
        public string Arguments { get; private set; }
        public string WorkingDirectory { get; private set; }
        public string ShowCommand { get; private set; }
        public string ApplicationId { get; private set; }

        public Shortcut(string file, string target, string icon, string arguments, string workingDirectory, string showCommand, string applicationId)
        {
            File = file;
            Target = target;
            Icon = icon;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
            ShowCommand = showCommand;
            ApplicationId = applicationId;
        }

        public override bool Equals(object obj)
        {
            var other = obj as Shortcut;
            // Each string is compared ordinally and case-sensitively; two nulls count as equal,
            // and a null or non-Shortcut argument gives false.
            return other != null && File == other.File && Target == other.Target && Icon == other.Icon && Arguments == other.Arguments
                && WorkingDirectory == other.WorkingDirectory && ShowCommand == other.ShowCommand && ApplicationId == other.ApplicationId;
        }

        public override int GetHashCode()
        {
            // Combines the same seven fields that Equals compares, so equal shortcuts hash alike;
            // a field added to one must be added to the other.
            return HashCode.Combine(File, Target, Icon, Arguments, WorkingDirectory, ShowCommand, ApplicationId);
        }
    }
}
