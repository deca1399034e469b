// Stand-in for the core library's path helpers (Dravidor.Core.Tools.NameHelper): relative paths.
using System;
using System.IO;

namespace Dravidor.Core.Tools
{
    public static partial class NameHelper
    {
        /// <summary>The path of <paramref name="path"/> relative to <paramref name="baseDirectory"/>, with the platform's separators ("..\\" where it is outside); the path itself when the two have no common root.</summary>
        public static string l(string baseDirectory, string path, bool forceForwardSlashes)
        {
            var baseUri = new Uri(Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            var pathUri = new Uri(Path.GetFullPath(path));
            if (baseUri.Scheme != pathUri.Scheme)
                return path;
            string relative = Uri.UnescapeDataString(baseUri.MakeRelativeUri(pathUri).ToString());
            return forceForwardSlashes ? relative : relative.Replace('/', Path.DirectorySeparatorChar);
        }
    }
}
