// Stand-in for the IDE's classic editor buffer (IVsTextLines) where a test plays the editor: it reads its lines.
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.TextManager.Interop;

namespace Ide
{
    /// <summary>A buffer of lines, answered through IdeObject.</summary>
    public partial class VsEditor
    {
        public readonly List<string> Log = new List<string>();
        public readonly List<string> Lines;
        public readonly IVsTextLines Buffer;

        public VsEditor(string text)
        {
            Lines = text.Split('\n').ToList();
            // Methods without an answer here, such as ReplaceLines, return S_OK and change
            // nothing, unlike the real buffer, which edits its text.
            Buffer = (IVsTextLines)new IdeObject(Log, "Buffer")
                .Answer("GetLineCount", a => { a[0] = Lines.Count; return 0; })
                .Answer("GetLastLineIndex", a => { a[0] = Lines.Count - 1; a[1] = Lines[Lines.Count - 1].Length; return 0; })
                .Answer("GetLengthOfLine", a => { a[1] = Lines[(int)a[0]].Length; return 0; })
                .Answer("GetLineText", a => { a[4] = GetText((int)a[0], (int)a[1], (int)a[2], (int)a[3]); return 0; })
                .Object;
        }

        int Offset(int line, int column) => Lines.Take(line).Sum(l => l.Length + 1) + column;

        public string GetText(int line1, int col1, int line2, int col2) => string.Join("\n", Lines).Substring(Offset(line1, col1), Offset(line2, col2) - Offset(line1, col1));
    }
}
