using System;
using System.IO;

namespace WeldaRel
{
    public static class Tools
    {
        public static string NormalizePath(string path)
        {
            // Collapses doubled backslashes, but for the leading one of a share, then goes through
            // Uri to accept file: URLs as well as plain paths. The trailing separator is trimmed so
            // GetParent returns the real parent, unless the path is a root.
            // Example: "C:\\A\\B\\" becomes "C:\A\B".
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(new Uri(
                (path.StartsWith(@"\\") ? @"\" : "") + path.Replace(@"\\", @"\")).LocalPath));
        }
    }
}
