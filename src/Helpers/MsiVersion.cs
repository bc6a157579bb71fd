/*
 * Holds a four-part version number (major.minor.build.revision) that can be built from four
 * integers or parsed from a dotted string. It prints back in four-part form and can be ordered and
 * compared. Parsing fills the parts from left to right and leaves missing parts at zero. It
 * rejects more than four parts, a non-numeric first part and any negative part, and it stops
 * quietly at the first non-numeric later part. The operators and CompareTo all go through the
 * static Compare, which orders null below any instance, while both Equals methods compare the four
 * fields directly.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;

using torneTec.SetupGen.Helpers.Logging;

namespace torneTec.SetupGen.Helpers
{
    /// <summary>
    /// The property setters accept any int, including negatives; only the string constructor
    /// rejects values below zero.
    /// </summary>
    public class MsiVersion : IEquatable<MsiVersion>, IComparable
    {
        /// <summary>
        /// Separator used for version numbers.
        /// </summary>
        public const char VersionSeparatorChar = '.';

        private int majorVersion;
        public int MajorVersion
        {
            get
            {
                return majorVersion;
            }
            set
            {
                majorVersion = value;
            }
        }

        private int minorVersion;
        public int MinorVersion
        {
            get
            {
                return minorVersion;
            }
            set
            {
                minorVersion = value;
            }
        }

        private int buildNumber;
        public int BuildNumber
        {
            get
            {
                return buildNumber;
            }
            set
            {
                buildNumber = value;
            }
        }

        private int revisionNumber;
        public int RevisionNumber
        {
            get
            {
                return revisionNumber;
            }
            set
            {
                revisionNumber = value;
            }
        }

        /// <summary>
        /// Keeps the exact text given to the string constructor (untrimmed, with null or empty
        /// replaced by "0"), or the ToString result for the other constructors; it plays no part in
        /// comparison, equality or hashing.
        /// </summary>
        private string initialVersionString;
        public string InitialVersionString
        {
            get
            {
                return initialVersionString;
            }
            set
            {
                initialVersionString = value;
            }
        }
        
        /// <summary>
        /// Default constructor
        /// The constructor crates a version number 0 and sets the inital string to ToString()
        /// </summary>
        public MsiVersion()
        {
            MajorVersion = 0;
            MinorVersion = 0;
            BuildNumber = 0;
            RevisionNumber = 0;

            InitialVersionString = ToString();
        }

        /// <summary>
        /// Constructor: Create a version number object from a string.
        /// The constructor parses a given version string and creates
        /// a version notation for the MSI technology.
        /// A malformed version string causes an InvalidOperationException.
        /// </summary>
        /// <param name="versionString">Version string, e.g. "1.2.3.4" or "2.3"</param>
        public MsiVersion(string versionString)
        {
            // Parameter check
            if (string.IsNullOrEmpty(versionString))
            {
                Log.Logger.Debug("versionString == null or empty. Setting version to \"0\".");
                versionString = "0";
            }

            Log.Logger.Trace("Creating new version number object from string \"{0}\".", versionString);

            // Set the version to 0:0:0:0
            MajorVersion = 0;
            MinorVersion = 0;
            BuildNumber = 0;
            RevisionNumber = 0;

            // Store the initial version string
            InitialVersionString = versionString;

            char[] delim = {VersionSeparatorChar};
            // Trim removes only the outer whitespace, so "1.2.3" gives three parts, while "1..3"
            // gives an empty middle part that stops parsing and leaves the result 1.0.0.0.
            string[] parts = versionString.Trim().Split( delim );

            // If we have more then 4 numbers, this is an error
            if (4 < parts.Length)
            {
                // Five or more parts are rejected, and a trailing separator counts as a part, so
                // "1.2.3.4." splits into five and throws here.
                Log.Logger.Error("Error parsing version string \"{0}\": to many '{1}'.", versionString, VersionSeparatorChar);
                throw new System.InvalidOperationException(string.Format("Error parsing version string \"{0}\": to many '{1}'.",
                    versionString, VersionSeparatorChar));
            }

            for (int i = 0; i < parts.Length; i++)
            {
                // try to parse a number
                int tempResult;

                try
                {
                    // int.Parse throws for empty text, non-digits or a value outside the int
                    // range, and every one of these lands in the catch below.
                    tempResult = int.Parse(parts[i]);
                }catch( Exception e )
                {
                    // Exception parsing the string. Is it the first or not the first string?
                    if (0 == i)
                    {
                        // A bad first part leaves no usable version, so it throws; for example
                        // "x.1" fails, but "2.5.beta.7" gives 2.5.0.0.
                        Log.Logger.Error("Exception parsing version sub-string: \"{0}\". Exception: \"{1}\"", parts[i], e.Message);
                        Log.Logger.Error("Stack trace: {0}", Log.FullStackTrace(e));

                        throw new System.InvalidOperationException(string.Format("Error parsing version sub-string: \"{0}\".", parts[i]));
                    }
                    else
                    {
                        Log.Logger.Warn("Ignoring exception parsing version sub-string: \"{0}\". Exception: \"{1}\"", parts[i], e.Message);
                        Log.Logger.Warn("Stack trace: {0}", Log.FullStackTrace(e));

                        // Leaving the loop keeps the parts already read, and every part after the
                        // bad one stays zero even if it is numeric.
                        break;
                    }
                }
                

                // check the number
                if (tempResult < 0)
                {
                    // A negative part throws at any position, unlike a non-numeric later part; for
                    // example "1.-2" fails.
                    Log.Logger.Error("Version sub-string must not be less than zero: \"{0}\".", parts[i]);
                    throw new System.InvalidOperationException(string.Format("Version sub-string must not be less than zero: \"{0}\".", parts[i]));
                }

                switch (i)
                {
                    case 0:
                        MajorVersion = tempResult;
                        break;
                    
                    case 1:
                        MinorVersion = tempResult;
                        break;

                    case 2:
                        BuildNumber = tempResult;
                        break;

                    case 3:
                        RevisionNumber= tempResult;
                        break;

                    // After the length check the index is at most 3, so this branch acts only as a
                    // guard.
                    default:
                        Log.Logger.Error("Unexpected switch value: {0}", i);
                        throw new System.InvalidOperationException(string.Format("Unexpected switch value: {0}", i));
                }
            }

            // We got the numbers!
            Log.Logger.Trace("Resulting version: {0}", this.ToString());
        }

        /// <summary>
        /// Constructor: Explicit version numbers.
        /// </summary>
        /// <param name="majorVersion">Major version</param>
        /// <param name="minorVersion">Minor version</param>
        /// <param name="buildNumber">Build number.</param>
        /// <param name="revisionNumber">Revision number.</param>
        public MsiVersion(int majorVersion, int minorVersion, int buildNumber, int revisionNumber)
        {
            MajorVersion = majorVersion;
            MinorVersion = minorVersion;
            BuildNumber = buildNumber;
            RevisionNumber = revisionNumber;

            InitialVersionString = ToString();
        }

        /// <summary>
        /// Returns the version as "major.minor.build.revision".
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            var stringBuilder = new StringBuilder(MajorVersion.ToString());

            stringBuilder.Append(VersionSeparatorChar);
            stringBuilder.Append(MinorVersion.ToString());

            stringBuilder.Append(VersionSeparatorChar);
            stringBuilder.Append(BuildNumber.ToString());

            stringBuilder.Append(VersionSeparatorChar);
            stringBuilder.Append(RevisionNumber.ToString());

            return stringBuilder.ToString();
        }

        // Comparation
        public static int Compare(MsiVersion left, MsiVersion right)
        {
            // The casts to object skip the overloaded == operator, which would call Compare again
            // and recurse; two nulls compare equal, and null is less than any instance.
            if (null == (object)left)
            {
                return (null == (object)right) ? (0) : (-1);
            }
            else if (null == (object)right)
            {
                return (1);
            }
            else
            {
                if (left.MajorVersion > right.MajorVersion)
                {
                    return (1);
                }

                if ( (left.MajorVersion == right.MajorVersion) && (left.MinorVersion > right.MinorVersion))
                {
                    return (1);
                }

                if ( (left.MajorVersion == right.MajorVersion) && (left.MinorVersion == right.MinorVersion) &&
                     (left.BuildNumber > right.BuildNumber) )
                {
                    return (1);
                }

                if ( (left.MajorVersion == right.MajorVersion) && (left.MinorVersion == right.MinorVersion) &&
                     (left.BuildNumber == right.BuildNumber) && (left.RevisionNumber > right.RevisionNumber) )
                {
                    return (1);
                }

                if ( (left.MajorVersion == right.MajorVersion) && (left.MinorVersion == right.MinorVersion) &&
                     (left.BuildNumber == right.BuildNumber) && (left.RevisionNumber == right.RevisionNumber) )
                {
                    return (0);
                }

                return (-1);
            }
        }

        /// <summary>
        /// All six operators read the sign of Compare, so null == null is true and null &lt; v is
        /// true for any non-null v.
        /// </summary>
        public static Boolean operator ==(MsiVersion left, MsiVersion right)
        {
            return (0 == Compare(left, right));
        }
        public static Boolean operator !=(MsiVersion left, MsiVersion right)
        {
            return (0 != Compare(left, right));
        }
        public static Boolean operator <(MsiVersion left, MsiVersion right)
        {
            return (0 > Compare(left, right));
        }
        public static Boolean operator >(MsiVersion left, MsiVersion right)
        {
            return (0 < Compare(left, right));
        }
        public static Boolean operator <=(MsiVersion left, MsiVersion right)
        {
            return (0 >= Compare(left, right));
        }
        public static Boolean operator >=(MsiVersion left, MsiVersion right)
        {
            return (0 <= Compare(left, right));
        }


        #region Autogeneriert - IEquatable<MsiVersion>

        /// <summary>
        /// Returns false for null and for other types; the fields are compared one by one, so
        /// versions parsed from "2.3" and "2.3.0" are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is MsiVersion))
            {
                return (false);
            }

            if (null == obj)
            {
                return (false);
            }

            MsiVersion other = obj as MsiVersion;

            if ( (MajorVersion == other.MajorVersion) && (MinorVersion == other.MinorVersion) &&
                    (BuildNumber == other.BuildNumber) && (RevisionNumber == other.RevisionNumber))
            {
                return (true);
            }

            return (false);
        }

        public override int GetHashCode()
        {
            // Equal versions give the same hash, as Equals compares the four parts.
            return ToString().GetHashCode();
        }
        #endregion

        #region IEquatable<MsiVersion>

        /// <summary>
        /// A reference match returns early; the null test below goes through the overloaded ==,
        /// whose Compare returns 0 only when other is null.
        /// </summary>
        public bool Equals(MsiVersion other)
        {
            if (object.ReferenceEquals(this, other))
            {
                return true;
            }

            if (null == other)
            {
                return false;
            }

            return ((MajorVersion == other.MajorVersion) && (MinorVersion == other.MinorVersion) &&
                    (RevisionNumber == other.RevisionNumber) && (BuildNumber == other.BuildNumber));
        }

        #endregion

        #region IComparable

        /// <summary>
        /// Throws ArgumentException for null as well as for other types, unlike Compare, which
        /// sorts null first.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (!(obj is MsiVersion))
            {
                throw new System.ArgumentException("Parameter obj is not of type MsiVersion", "obj");
            }

            MsiVersion other = (MsiVersion) obj;
            return MsiVersion.Compare(this,other);
        }

        #endregion
    }
}
