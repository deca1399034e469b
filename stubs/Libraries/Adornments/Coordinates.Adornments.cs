// Stand-in for the editor library's coordinates (DravidorDevTools.Editor.Coordinates): the members the editor adornments call.
namespace DravidorDevTools.Editor.Coordinates
{
    public partial struct SourceRange
    {
        public bool IsSameLine => InclusiveStart.Line == ExclusiveEnd.Line;
    }

    /// <summary>An edit of a buffer: the text from e to c was replaced by text ending at a.</summary>
    public partial class TextChangeInfo
    {
        public readonly SourceCoordinates e;
        public readonly SourceCoordinates c;
        public readonly SourceCoordinates a;

        public TextChangeInfo(SourceCoordinates start, SourceCoordinates oldEnd, SourceCoordinates newEnd)
        {
            e = start;
            c = oldEnd;
            a = newEnd;
        }

        /// <summary>Whether the edit stays within one line, before and after.</summary>
        public bool m() => e.Line == c.Line && e.Line == a.Line;
    }

    /// <summary>How text is laid out for display.</summary>
    public partial class TextFormatOptions
    {
        public readonly int TabSize;

        public TextFormatOptions(int tabSize, bool useTabs)
        {
            TabSize = tabSize;
        }

        /// <summary>The text with its tabs expanded to the next tab stop.</summary>
        public string g(string text)
        {
            var result = new System.Text.StringBuilder();
            foreach (char ch in text)
            {
                if (ch == '\t' && TabSize > 0)
                    result.Append(' ', TabSize - result.Length % TabSize);
                else
                    result.Append(ch);
            }
            return result.ToString();
        }
    }
}
