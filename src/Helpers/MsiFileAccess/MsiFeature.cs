/*
 * Holds one feature row of an MSI database as public fields that default to empty strings and
 * zeros, and keeps its Size from going negative. It also offers a static helper that extracts a
 * Guid from a feature ID using a shared regular expression.
 */
using System;
using System.Text.RegularExpressions;

using torneTec.SetupGen.Helpers.Logging;

namespace torneTec.SetupGen.Helpers.MsiFileAccess
{
    public class MsiFeature
    {
        public MsiFeature() { }

        #region "Properties"
        public string FeatureID = string.Empty;
        public string Feature_Parent = string.Empty;
        public string Title = string.Empty;
        public string Description = string.Empty;
        public int Display = 0;
        public int Level = 0;
        public string Directory_ = string.Empty;
        /// <summary>
        /// Defaults to 0, the FavorLocal value, so a new feature has no attribute bits set.
        /// </summary>
        public MsiFeatureAttributes Attributes = MsiFeatureAttributes.msidbFeatureAttributesFavorLocal;


        private int m_Size = 0;
        public int Size
        {
            get { return m_Size; }
            set
            {
                // Zero is accepted, while a negative value such as -5 is logged as a warning and
                // stored as 0, so Size never drops below zero.
                if (0 <= value)
                {
                    m_Size = value;
                }
                else
                {
                    Log.Logger.Warn("Can't set size of feature \"{0}\" to a negative value ({1}). Using 0 instead.", FeatureID, value);
                    m_Size = 0;
                }
            }
        }

        #endregion

        [Flags]
        public enum MsiFeatureAttributes : short
        {
            msidbFeatureAttributesFavorLocal = 0x0,
            msidbFeatureAttributesFavorSource = 0x1,
            msidbFeatureAttributesFollowParent = 0x2,
            msidbFeatureAttributesFavorAdvertise = 0x4,
            msidbFeatureAttributesDisallowAdvertise = 0x8,
            msidbFeatureAttributesUIDisallowAbsent = 0x10,
            msidbFeatureAttributesNoUnsupportedAdvertise = 0x20,
            /// <summary>
            /// Equals the OR of the six single bits: 0x1 + 0x2 + 0x4 + 0x8 + 0x10 + 0x20 = 0x3F.
            /// FavorLocal is 0 and adds nothing.
            /// </summary>
            AllmsidbFeatureAttributes = 0x3F
        }

        /// <summary>
        /// Returns true with the parsed Guid only when MsiContainerConstants.FeatureIDToGuidRegex
        /// matches and its first capture group forms a valid Guid. In every other case it returns
        /// false with Guid.Empty.
        /// </summary>
        public static bool FeatureIdToGuid(string featureId, out Guid featureGuid)
        {
            bool bRet = false;

            try
            {
                Match match = Regex.Match(featureId, MsiContainerConstants.FeatureIDToGuidRegex);
                if (match.Success)
                {
                    string s = match.Groups[1].ToString();
                    // A capture that is not in a Guid format makes this constructor throw
                    // FormatException, which the catch below handles. A null featureId makes
                    // Regex.Match throw ArgumentNullException, which is handled the same way.
                    featureGuid = new Guid(s);
                    bRet = true;
                }
                else
                {
                    featureGuid = Guid.Empty;
                }
            }
            catch (Exception excp)
            {
                Log.Logger.Error(@"Ignoring exception ""{0}"" while extracting Guid from featureId ""{1}"".", excp.Message, featureId);
                Log.FullStackTrace(excp);
                featureGuid = Guid.Empty;
            }

            return bRet;
        }
    }
}
