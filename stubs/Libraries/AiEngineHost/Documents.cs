// Stand-in for the dev-tools library's document types (DravidorDevTools.Documents): a file path as the code engine sees it
// and the engine's per-file object.
using System;
using System.IO;

namespace DravidorDevTools.Documents
{
    /// <summary>A file's full path; two paths are equal when they name the same file, case ignored.</summary>
    public partial struct DocumentPath : IEquatable<DocumentPath>
    {
        public readonly string FullPath;

        public DocumentPath(string fullPath)
        {
            FullPath = fullPath == null ? null : Path.GetFullPath(fullPath);
        }

        public string FileName => FullPath == null ? null : Path.GetFileName(FullPath);

        public string ToFullPath() => FullPath;

        public bool Equals(DocumentPath other) => string.Equals(FullPath, other.FullPath, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => obj is DocumentPath other && Equals(other);

        public override int GetHashCode() => FullPath == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(FullPath);

        public static bool operator ==(DocumentPath a, DocumentPath b) => a.Equals(b);

        public static bool operator !=(DocumentPath a, DocumentPath b) => !a.Equals(b);

        public override string ToString() => FullPath;
    }

    /// <summary>The code engine's view of one source file of a project.</summary>
    public partial class ProjectFile
    {
        public readonly string FilePath;

        public ProjectFile(string filePath)
        {
            FilePath = filePath;
        }
    }
}
