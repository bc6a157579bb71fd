using System;
using System.Text.RegularExpressions;

namespace torneTec.SetupGen.Helpers.MsiGuid
{
    public static class MsiGuid
    {

        /// <summary>
        /// Accepts the 8-4-4-4-12 hex form, with braces on both sides or on none; "{..." and "...}"
        /// do not match.
        /// </summary>
        private static Regex isGuid =
        new Regex("^(\\{){0,1}[0-9a-fA-F]{8}\\-[0-9a-fA-F]{4}\\-[0-9a-fA-F]{4}\\-[0-9a-fA-F]{4}\\-[0-9a-fA-F]{12}(?(1)\\})$", RegexOptions.Compiled);

        /// <summary>
        /// Null or non-matching input gives false together with Guid.Empty.
        /// </summary>
        public static bool IsGuid(string candidate, out Guid output)
        {
            bool isValid = false;
            output = Guid.Empty;

            if (candidate != null)
            {
                if (isGuid.IsMatch(candidate))
                {
                    output = new Guid(candidate);
                    isValid = true;
                }
            }
            return isValid;
        }

    }
}
