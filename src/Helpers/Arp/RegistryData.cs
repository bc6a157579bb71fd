/*
 * Holds small value pairs: RegistryData couples a registry value kind with its data, and
 * MsiProductCodePatchGuidPair holds one product code and one patch guid. A pair is built either
 * from two strings or by parsing the combined text form "({guid},{guid})", and ToString writes the
 * same form back. GetListFromString scans a longer string and returns one pair per combined entry
 * it finds. Both pair properties are set only in the constructors, so a pair does not change after
 * it is built.
 */
using torneTec.SetupGen.Helpers.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace torneTec.SetupGen.Helpers.Arp
{
    /// <summary>
    /// Simple structure to pair value kind and data
    /// </summary>
    public class RegistryData
    {
        /// <summary>
        /// Value type, e.g. REG_SZ
        /// </summary>
        public RegistryValueKind kind = RegistryValueKind.Unknown;
        /// <summary>
        /// Value, e.g. String
        /// </summary>
        public object data = null;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="kind">Type wanted</param>
        /// <param name="data">Value wanted</param>
        public RegistryData(RegistryValueKind kind, object data)
        {
            this.kind = kind;
            this.data = data;
        }
    }

    /// <summary>
    /// MsiProductCodePatchGuidPair.
    /// This is a simple container for a pair of product code and patch guid used by (Family)KeyPatch
    /// </summary>
    public class MsiProductCodePatchGuidPair
    {
        private string m_ProductCode = null;
        public string ProductCode
        {
            get { return m_ProductCode; }
            private set { m_ProductCode = value; }
        }
        private string m_PatchGuid = null;
        public string PatchGuid
        {
            get { return m_PatchGuid; }
            private set { m_PatchGuid = value; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="productCode">Product code</param>
        /// <param name="patchGuid">Patch guid</param>
        public MsiProductCodePatchGuidPair(string productCode, string patchGuid)
        {
            // Only null and empty are rejected here; any other text, including whitespace or a
            // value that is not a braced guid, is stored as given. Both cases throw
            // ArgumentNullException, even for an empty string.
            if(string.IsNullOrEmpty(productCode))
            {
                Log.Logger.Fatal("Parameter productCode must not be empty.");
                throw new ArgumentNullException("productCode", "Parameter productCode must not be empty.");
            }
            if (string.IsNullOrEmpty(patchGuid))
            {
                Log.Logger.Fatal("Parameter patchGuid must not be empty.");
                throw new ArgumentNullException("patchGuid", "Parameter patchGuid must not be empty.");
            }
            ProductCode = productCode;
            PatchGuid = patchGuid;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="combined">Combined product code and patch guid, e.g. ({productcode},{patchguid})</param>
        public MsiProductCodePatchGuidPair(string combined)
        {
            if (null == combined || 0 == combined.Length)
            {
                Log.Logger.Fatal("Parameter combined must not be empty.");
                throw new ArgumentNullException("combined", "Parameter combined must not be empty.");
            }

            try
            {
                // The pattern needs an opening parenthesis, a braced guid of 8-4-4-4-12 hex
                // digits, a comma with no spaces, a second braced guid and a closing parenthesis.
                // It is not anchored, so text before or after is ignored and only the first
                // matching pair is taken. Hex case is kept as written.
                Match m1 = Regex.Match(combined, @"\((?<ProductCode>\{[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-([0-9a-fA-F]){12}\}),(?<PatchGuid>\{[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-([0-9a-fA-F]){12}\})\)");
                if (m1.Success)
                {
                    ProductCode = m1.Groups["ProductCode"].Captures[0].ToString();
                    PatchGuid = m1.Groups["PatchGuid"].Captures[0].ToString();
                }
                else
                {
                    Log.Logger.Fatal("Wrong format of combined product code and patch guid in string \"{0}\".", combined);
                    throw new InvalidOperationException(string.Format("Wrong format of combined product code and patch guid in string \"{0}\".", combined));
                }
            }
            catch (Exception ex)
            {
                // The format error thrown above is also caught here, so this constructor reports
                // every parsing failure as an InvalidOperationException. When the text did not
                // match, the format error becomes its inner exception.
                Log.Logger.Fatal("Error extracting product code and patch guid from combined string \"{0}\". Exception: \"{1}\".", combined, ex.Message);
                throw new InvalidOperationException(string.Format("Error extracting product code and patch guid from combined string \"{0}\".", combined), ex);
            }
        }

        /// <summary>
        /// Empty default constructor.
        /// </summary>
        private MsiProductCodePatchGuidPair()
        {
        }

        /// <summary>
        /// Writes "(" + ProductCode + "," + PatchGuid + ")" with nothing added. For a pair holding
        /// two braced guids, FromString(pair.ToString()) gives back the same values.
        /// </summary>
        public override string ToString()
        {
            StringBuilder _result = new StringBuilder("(");
            _result.Append(ProductCode);
            _result.Append(",");
            _result.Append(PatchGuid);
            _result.Append(")");

            return (_result.ToString());
        }

        /// <summary>
        /// Parse a combined string and extract a new MsiProductCodePatchGuidPair (single)
        /// </summary>
        /// <param name="combined">String, e.g. ({xyz},{abc})</param>
        /// <returns>New MsiProductCodePatchGuidPair</returns>
        public static MsiProductCodePatchGuidPair FromString(string combined)
        {
            return new MsiProductCodePatchGuidPair(combined);
        }

        /// <summary>
        /// Parse a combined string and extract new MsiProductCodePatchGuidPairs (multiple possible)
        /// </summary>
        /// <param name="combined">String, e.g. ({xyz},{abc})({hij},{123})</param>
        /// <returns>New MsiProductCodePatchGuidPairs</returns>
        public static IList<MsiProductCodePatchGuidPair> GetListFromString(string combined)
        {
            // Unlike the single parser, non-empty text with no matching pair is not an error; it
            // returns an empty list.
            if (string.IsNullOrEmpty(combined))
            {
                Log.Logger.Fatal("Parameter combined must not be empty.");
                throw new ArgumentNullException("combined", "Parameter combined must not be empty.");
            }

            List<MsiProductCodePatchGuidPair> _result = new List<MsiProductCodePatchGuidPair>();
            // Same pattern as the single parser, but Matches returns every non-overlapping
            // occurrence from left to right and skips anything between them. For "(A,B) x (C,D)",
            // where A to D are braced guids, this gives two pairs in that order.
            MatchCollection mc = Regex.Matches(combined, @"\((?<ProductCode>\{[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-([0-9a-fA-F]){12}\}),(?<PatchGuid>\{[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-([0-9a-fA-F]){12}\})\)");
            foreach (Match m1 in mc)
            {
                string productCode = m1.Groups["ProductCode"].Captures[0].ToString();
                string patchGuid = m1.Groups["PatchGuid"].Captures[0].ToString();
                Log.Logger.Trace("productCode: {0} patchGuid: {1}", productCode, patchGuid);
                // Captured groups are never empty, so the two-argument constructor's checks always
                // pass here.
                _result.Add(new MsiProductCodePatchGuidPair(productCode, patchGuid));
            }

            return (_result);
        }
    }
}
