/*
 * Parses delimited name=value argument strings and converts text to bool or int with fallbacks.
 * GetFirstKeyValue splits StringToParse on any of the Delimiters characters, and each
 * GetNextKeyValue call then returns the next pair from that split. Calling GetNextKeyValue before
 * GetFirstKeyValue returns an empty pair, since nothing has been split yet.
 */
using System;

namespace PFTextObjects
{
    public class PFParseString
    {
        public enum PFArgumentKeyType
        {
            NameString
        }

        public class PFKeyValuePair
        {
            public string Key = String.Empty;
            public string Value = String.Empty;
        }

        #region private variables
        private string[] _pairs = new string[0];
        private int _nextPair = 0;
        #endregion

        #region Properties
        public PFArgumentKeyType KeyType { get; set; }

        public string Delimiters { get; set; } = " ";

        public string StringToParse { get; set; } = String.Empty;
        #endregion

        #region GetFirstKeyValue
        public PFKeyValuePair GetFirstKeyValue()
        {
            _pairs = StringToParse.Split(Delimiters.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            _nextPair = 0;
            return GetNextKeyValue();
        }
        #endregion

        #region GetNextKeyValue
        public PFKeyValuePair GetNextKeyValue()
        {
            // name=value pairs; the Key is empty once no pair is left
            PFKeyValuePair kvp = new PFKeyValuePair();

            // Pieces whose name trims to empty, such as "=x", are skipped. Example: "a=1 b c="
            // gives (a,"1"), (b,""), (c,""), then a pair with an empty Key. A value keeps
            // everything after the first '=', untrimmed, and cannot contain a delimiter character.
            while (_nextPair < _pairs.Length && kvp.Key == String.Empty)
            {
                string pair = _pairs[_nextPair++];
                int equalsPos = pair.IndexOf('=');
                kvp.Key = (equalsPos < 0 ? pair : pair.Substring(0, equalsPos)).Trim();
                kvp.Value = equalsPos < 0 ? String.Empty : pair.Substring(equalsPos + 1);
            }

            return kvp;
        }
        #endregion
    }

    public class PFTextProcessor
    {
        #region ConvertStringToBoolean
        /// <summary>
        /// TryParse accepts "true" or "false" in any case, so " TRUE " gives true, while "yes"
        /// falls back to the default. The default is parsed only on that fallback, and a default
        /// that is not a boolean throws FormatException.
        /// </summary>
        public static bool ConvertStringToBoolean(string value, string defaultValue)
        {
            bool result = false;
            if (!Boolean.TryParse((value ?? String.Empty).Trim(), out result))
                result = Boolean.Parse(defaultValue);
            return result;
        }
        #endregion

        #region ConvertStringToInt
        public static int ConvertStringToInt(string value, int defaultValue)
        {
            int result = 0;
            // " 42 " gives 42, while "4.2", "" or an overflowing "99999999999" each give
            // defaultValue.
            if (!Int32.TryParse((value ?? String.Empty).Trim(), out result))
                result = defaultValue;
            return result;
        }
        #endregion
    }
}
