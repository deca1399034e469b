// Stand-in for the code engine's formatting view of a file (DravidorDevTools.Documents, DravidorDevTools.Editor.Coordinates):
// the indentation a file uses, as read from its text.
using System.IO;
using System.Linq;
using DravidorDevTools.Documents;

namespace DravidorDevTools.Documents
{
    public partial class ProjectFile
    {
        /// <summary>Tabs when an indented line starts with one, else the smallest indent of the file's lines (4 when none is indented).</summary>
        public IndentationSettings GetIndentationSettings()
        {
            var indented = File.ReadAllLines(FilePath).Where(l => l.Length > 0 && (l[0] == ' ' || l[0] == '\t')).ToArray();
            if (indented.Any(l => l[0] == '\t'))
                return new IndentationSettings(4, true);
            var widths = indented.Select(l => l.Length - l.TrimStart(' ').Length).ToArray();
            return new IndentationSettings(widths.Length == 0 ? 4 : widths.Min(), false);
        }
    }
}

namespace DravidorDevTools.Editor.Coordinates
{
    public partial class TextFormatOptions
    {
        /// <summary>The document's indentation, as the outline presenter reports it.</summary>
        public IndentationSettings Indentation;

        public TextFormatOptions()
        {
        }
    }
}
