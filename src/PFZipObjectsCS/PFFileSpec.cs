using System;
using System.Text.RegularExpressions;

namespace PFFileSystemObjects
{
    public class PFFileSpec
    {
        private Regex _regex = null;

        public PFFileSpec(string searchPattern)
        {
            // Windows-style wildcards: * is any run of characters, ? is one character, *.* matches every name
            string pattern = searchPattern == "*.*" ? ".*" : Regex.Escape(searchPattern).Replace(@"\*", ".*").Replace(@"\?", ".");
            _regex = new Regex("^" + pattern + "$", RegexOptions.IgnoreCase);
        }

        public bool IsMatch(string fileName)
        {
            // only the name part of a path or of an entry name is matched
            string name = fileName.Substring(fileName.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
            return _regex.IsMatch(name);
        }
    }
}
