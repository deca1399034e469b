// Stands in for the core library's path helpers (Dravidor.Core.Tools.NameHelper): file name comparison.
using System;
using System.IO;

namespace Dravidor.Core.Tools
{
	public static partial class NameHelper
	{
		/// <summary>Whether two paths name the same file: compared full, case-insensitively, with either separator.</summary>
		public static bool FileNamesMatch(string left, string right)
		{
			if (left == null || right == null)
				return left == right;
			string normalize(string path) => Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar)).TrimEnd(Path.DirectorySeparatorChar);
			return string.Equals(normalize(left), normalize(right), StringComparison.OrdinalIgnoreCase);
		}
	}
}
