using System;
using System.IO;

namespace WeldaRel
{
    public static class Tools
    {
        public static string NormalizePath(string path)
        {
            // Collapses doubled backslashes, then goes through Uri to accept file: URLs as well as
            // plain paths. The trailing separators are trimmed so GetParent returns the real
            // parent. Example: "C:\\A\\B\\" becomes "C:\A\B".
            return Path.GetFullPath(new Uri(path.Replace(@"\\", @"\")).LocalPath)
                       .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
