using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace Obrotro.VirtApp.Vda.Common
{
    [CLSCompliant(true)]
    public class IsolationGroup : AppVEntity
    {
        #region Constants


        /// <summary>
        /// Denotes that there package is in use
        /// </summary>
        public const string InUseConstant = "InUse";

        /// <summary>
        /// Denotes that the priority of the package
        /// </summary>
        public const string PriorityConstant = "Priority";

        /// <summary>
        /// The key value that is use to retrieve the GroupId from the meta data dictionary
        /// </summary>
        public const string GroupIdConstant = "GroupId";

        /// <summary>
        /// The key value that is use to retrieve the PackageId from the meta data dictionary
        /// </summary>
        public const string PackageIdConstant = "PackageId";

        /// <summary>
        /// The key value that is use to retrieve the VersionId from the meta data dictionary
        /// </summary>
        public const string VersionIdConstant = "VersionId";

        /// <summary>
        /// The key value that is use to retrieve the Name from the meta data dictionary
        /// </summary>
        public const string NameConstant = "Name";

        /// <summary>
        /// TRUE if its supposed to be enabled 
        /// </summary>
        public const string IsEnabledToUserConstant = "IsEnabledToUser";

        /// <summary>
        /// Describes whether there is a pending change when enabling/disabling package for user session
        /// </summary>
        public const string UserPendingConstant = "UserPending";

        /// <summary>
        /// Enabled Globally
        /// </summary>
        public const string IsEnabledGloballyConstant = "IsEnabledGlobally";

        /// <summary>
        /// Describes whether there is a pending change when enabling/disabling package for global session
        /// </summary>
        public const string GlobalPendingConstant = "GlobalPending";

        /// <summary>
        /// Describes whether the session has the package in use
        /// </summary>
        public const string InUseByCurrentUserConstant = "InUseByCurrentUser";

        /// <summary>
        /// The percent that is loaded
        /// </summary>
        public const string PercentLoadedConstant = "PercentLoaded";

        /// <summary>
        /// The key value that is use to retrieve the Path from the meta data dictionary
        /// </summary>
        public const string PathConstant = "Path";

        #endregion

        #region Private members

        private string _groupId;

        /// <summary>
        /// The version id of the package
        /// </summary>
        private string _versionId;

        private string _description;

        /// <summary>
        /// The priority of the package
        /// </summary>
        private int? _priority;

        #endregion

        public string RawPolicyString { get; set; }

        #region Data Members, Properties

        /// <summary>
        /// The name of the isolation group
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Name is stored without the "XD-" prefix, so it is added back here. Name "Sales" gives
        /// "XD-Sales".
        /// </summary>
        public string VdaName => Prefix + Name;

        public static String Prefix => "XD-";

        public IEnumerable<AppVApplication> AppVPackages { get { return Packages.OfType<AppVApplication>(); } }
        public IEnumerable<MsixApplication> MsixPackages { get { return Packages.OfType<MsixApplication>(); } }
        public IEnumerable<AppAttachApplication> AppAttachPackages { get { return Packages.OfType<AppAttachApplication>(); } }

        /// <summary>
        /// The id of the isolation group
        /// </summary>
        public string GroupId
        {
            // A value set explicitly wins. Otherwise the metadata entry is read.
            get => _groupId ?? GetMetaValue(GroupIdConstant);
            set => _groupId = value;
        }

        /// <summary>
        /// The version id of the package
        /// </summary>
        public string VersionId
        {
            get => _versionId ?? GetMetaValue(VersionIdConstant);
            set => _versionId = value;
        }

        public string Description
        {
            // Reads the lowercase literal key "description", not one of the constants above.
            get => _description ?? GetMetaValue("description");
            set => _description = value;
        }

        public int Priority
        {
            // Without an explicit value, the metadata text is parsed, and int.Parse throws if it
            // is not an integer.
            get => _priority != null ? _priority.Value : int.Parse(GetMetaValue(IsolationGroup.PriorityConstant), NumberStyles.Integer);
            set => _priority = value;
        }

        public List<PackagedApplication> Packages { get; } = new List<PackagedApplication>();

        #endregion

        #region constructors

        public IsolationGroup(string rawPolicy) : this(rawPolicy, null)
        {
        }

        /// <summary>
        /// Parsing runs first so that a non-empty name argument overrides the name taken from the
        /// policy.
        /// </summary>
        public IsolationGroup(string rawPolicy, string name)
        {
            InitializeIsolationGroup(rawPolicy);
            if (!string.IsNullOrEmpty(name))
            {
                // Replace strips every occurrence of the prefix, not only a leading one.
                Name = name.Replace(Prefix, string.Empty).Trim();
            }
        }


        public void AddPackage(PackagedApplication packagedApplication)
        {
            // Duplicates are found through Equals, so two FlexApp packages with the same source
            // path and target, in any case, count as one.
            if (!Packages.Contains(packagedApplication))
            {
                Packages.Add(packagedApplication);
            }
        }

        #endregion

        /// <summary>
        /// Only the text before the first '|' is parsed, as ';'-separated GroupId, Name and
        /// Description. Fewer than three fields throws. Example: "g1;XD-Sales;Desc|rest" gives
        /// GroupId g1, Name Sales and Description Desc.
        /// </summary>
        private void InitializeIsolationGroup(string isolationGroupRawPolicyString)
        {
            if (string.IsNullOrEmpty(isolationGroupRawPolicyString))
            {
                // Null or empty input leaves every field unset, so the getters fall back to
                // metadata.
                return;
            }
            var isolationGroupValues = isolationGroupRawPolicyString.Split('|')[0].Split(';');
            // The full string is kept, including anything after '|'.
            RawPolicyString = isolationGroupRawPolicyString;
            GroupId = isolationGroupValues[0];
            Name = isolationGroupValues[1].Replace(Prefix, string.Empty).Trim();
            Description = isolationGroupValues[2];
        }
    }
}
