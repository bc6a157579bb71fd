using torneTec.SetupGen.Helpers.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace torneTec.SetupGen.Helpers
{
    /// <summary>
    /// Derives instance codes by varying only the final hex digit of a base GUID. A final digit of
    /// '0' marks the base code itself.
    /// </summary>
    public static class InstanceGuids
    {
        /// <summary>
        /// Index 0 of InstanceChars is the base code, so its 16 chars give the base plus 15
        /// instances. Arrays of instance codes therefore have MaxNumberOfInstances + 1 entries.
        /// </summary>
        public const int MaxNumberOfInstances = 15; // Currently 15 instances of the MSI are supported. Must correspond to InstanceChars!

        public static readonly ReadOnlyCollection<char> InstanceChars;

        static InstanceGuids()
        {
            // Uppercase, to match the uppercased GUID strings that are compared against these
            // chars.
            char[] chars = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' }; // Must correspond to MaxNumberOfInstances!

            InstanceChars = (new List<char>(chars)).AsReadOnly();
        }

        /// <summary>
        /// This function checks if the last digit of a guid is zero (=> the base guid is used).
        /// </summary>
        public static bool CheckLastDigitForZero(Guid guid)
        {
            // The default "D" format is 36 characters with no braces, so the last character is the
            // final hex digit. Uppercasing keeps A to F comparable with InstanceChars.
            string guidStr = guid.ToString().ToUpper();
            return ('0' == guidStr[guidStr.Length - 1]);
        }
        /// <summary>
        /// This function checks if the last digit of a product code (a guid) is zero (=> the base guid is used).
        /// </summary>
        public static bool CheckLastDigitForZero(string productCode)
        {
            return ('0' == GetLastDigit(productCode));
        }

        /// <summary>
        /// This function returns the last digit of a guid.
        /// </summary>
        public static char GetLastDigit(Guid guid)
        {
            string guidStr = guid.ToString().ToUpper();
            return guidStr[guidStr.Length - 1];
        }
        /// <summary>
        /// This function returns the last digit of a product code (a guid).
        /// </summary>
        public static char GetLastDigit(string productCode)
        {
            // Braced and unbraced forms both parse. A null or malformed code is logged and
            // rethrown as ArgumentException.
            Guid g;
            try
            {
                g = new Guid(productCode);
            }
            catch (Exception ex)
            {
                Log.Logger.Fatal("Supplied product code \"{0}\" is not a valid Guid. Exception: \"{1}\"", productCode, ex.Message);
                Log.Logger.Fatal("Stack trace: {0}", Log.FullStackTrace(ex));
                throw new ArgumentException(string.Format("Supplied product code \"{0}\" is not a valid Guid.", productCode), ex);
            }
            return GetLastDigit(g);
        }

        /// <summary>
        /// This function replaces the last digit of the guid provided with the char provided.
        /// </summary>
        public static Guid ReplaceLastDigit(Guid guid, char digit)
        {
            // Lowercase digits are accepted. Every entry of InstanceChars is a hex digit, so this
            // is the hex check.
            digit = Char.ToUpper(digit);
            if (!InstanceChars.Contains(digit))
            {
                Log.Logger.Fatal("Supplied char '{0}' is not a valid hex digit.", digit);
                throw new ArgumentException(string.Format("Supplied char '{0}' is not a valid hex digit.", digit));
            }
            string guidStr = guid.ToString().ToUpper();
            // Example: "...-0123456789AB" with 'C' gives "...-0123456789AC".
            guidStr = guidStr.Substring(0, guidStr.Length - 1) + digit;
            return new Guid(guidStr);
        }
        /// <summary>
        /// This function replaces the last digit of the product code (a guid) provided with the char provided.
        /// </summary>
        public static string ReplaceLastDigit(string productCode, char digit)
        {
            digit = Char.ToUpper(digit);
            if (!InstanceChars.Contains(digit))
            {
                Log.Logger.Fatal("Supplied char '{0}' is not a valid hex digit.", digit);
                throw new ArgumentException(string.Format("Supplied char '{0}' is not a valid hex digit.", digit));
            }
            Guid g;
            try
            {
                g = new Guid(productCode);
            }
            catch (Exception ex)
            {
                Log.Logger.Fatal("Supplied product code \"{0}\" is not a valid Guid. Exception: \"{1}\"", productCode, ex.Message);
                Log.Logger.Fatal("Stack trace: {0}", Log.FullStackTrace(ex));
                throw new ArgumentException(string.Format("Supplied product code \"{0}\" is not a valid Guid.", productCode), ex);
            }
            // The "B" format is 38 characters ending in the digit and '}'. Length - 2 cuts both,
            // and the brace is put back after the new digit.
            productCode = g.ToString("B").ToUpper();
            productCode = productCode.Substring(0, productCode.Length - 2) + digit + '}';
            return productCode;
        }

        /// <summary>
        /// This function creates all instance guids for the base guid provided.
        /// </summary>
        public static Guid[] CreateInstanceGuids(Guid baseGuid)
        {
            // One slot per InstanceChars entry: slot 0 holds the base code and slot i the code
            // ending in InstanceChars[i].
            Guid[] g = new Guid[MaxNumberOfInstances + 1];

            string guidStr = baseGuid.ToString().ToUpper();
            // Keeps the first 35 of 36 characters, i.e. all but the final digit, so the last digit
            // of the code passed in does not matter.
            guidStr = guidStr.Substring(0, 35);

            for (int i = 0; i < InstanceChars.Count; i++)
            {
                g[i] = new Guid(guidStr + InstanceChars[i]);
            }
            return g;
        }
        /// <summary>
        /// This function creates all instance guids for the product code (a guid) provided.
        /// </summary>
        public static Guid[] CreateInstanceGuids(string productCode)
        {
            Guid g;
            try
            {
                g = new Guid(productCode);
            }
            catch (Exception ex)
            {
                Log.Logger.Fatal("Supplied product code \"{0}\" is not a valid Guid. Exception: \"{1}\"", productCode, ex.Message);
                Log.Logger.Fatal("Stack trace: {0}", Log.FullStackTrace(ex));
                throw new ArgumentException(string.Format("Supplied product code \"{0}\" is not a valid Guid.", productCode), ex);
            }

            return CreateInstanceGuids(g);
        }

        /// <summary>
        /// This function creates all instance product codes for the base guid provided.
        /// </summary>
        public static string[] CreateInstanceProductCodes(Guid baseGuid)
        {
            Guid[] guids = CreateInstanceGuids(baseGuid);
            string[] pc = new string[guids.Length];

            for (int i = 0; i < guids.Length; i++)
            {
                // Braced and uppercase, e.g. "{...-0123456789A5}" for slot 5.
                pc[i] = guids[i].ToString("B").ToUpper();
            }
            return pc;
        }
        /// <summary>
        /// This function creates all instance product codes for the product code (a guid) provided.
        /// </summary>
        public static string[] CreateInstanceProductCodes(string productCode)
        {
            Guid guid;
            try
            {
                guid = new Guid(productCode);
            }
            catch (Exception ex)
            {
                Log.Logger.Fatal("Supplied product code \"{0}\" is not a valid Guid. Exception: \"{1}\"", productCode, ex.Message);
                Log.Logger.Fatal("Stack trace: {0}", Log.FullStackTrace(ex));
                throw new ArgumentException(string.Format("Supplied product code \"{0}\" is not a valid Guid.", productCode), ex);
            }

            return CreateInstanceProductCodes(guid);
        }
    }
}
