// Stand-in for the IDE's classic editor (IVsTextLines buffer and IVsTextView with caret and selection) where a test plays the editor.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.TextManager.Interop;

namespace Ide
{
    /// <summary>A buffer of lines and one view over it, answered through IdeObject; edits change the lines.</summary>
    public partial class VsEditor
    {
        public readonly List<string> Log = new List<string>();
        public List<string> Lines;
        public int CaretLine, CaretColumn, AnchorLine, AnchorColumn;
        public readonly IVsTextLines Buffer;
        public readonly IVsTextView View;

        public VsEditor(string text)
        {
            Lines = text.Split('\n').ToList();
            Buffer = (IVsTextLines)new IdeObject(Log, "Buffer")
                .Answer("GetLineCount", a => { a[0] = Lines.Count; return 0; })
                .Answer("GetLengthOfLine", a => { a[1] = Lines[(int)a[0]].Length; return 0; })
                .Answer("GetLastLineIndex", a => { a[0] = Lines.Count - 1; a[1] = Lines.Last().Length; return 0; })
                .Answer("GetPositionOfLine", a => { a[1] = Lines.Take((int)a[0]).Sum(l => l.Length + 1); return 0; })
                .Answer("GetLineText", a => { a[4] = GetText((int)a[0], (int)a[1], (int)a[2], (int)a[3]); return 0; })
                .Answer("ReplaceLines", a => { Replace((int)a[0], (int)a[1], (int)a[2], (int)a[3], Marshal.PtrToStringUni((IntPtr)a[4], (int)a[5])); return 0; })
                .Object;
            View = (IVsTextView)new IdeObject(Log, "View")
                .Answer("GetBuffer", a => { a[0] = Buffer; return 0; })
                .Answer("GetCaretPos", a => { a[0] = CaretLine; a[1] = CaretColumn; return 0; })
                .Answer("GetSelection", a => { a[0] = AnchorLine; a[1] = AnchorColumn; a[2] = CaretLine; a[3] = CaretColumn; return 0; })
                .Answer("SetSelection", a => { AnchorLine = (int)a[0]; AnchorColumn = (int)a[1]; CaretLine = (int)a[2]; CaretColumn = (int)a[3]; return 0; })
                .Answer("GetSelectedText", a => { a[0] = SelectedText(); return 0; })
                .Object;
        }

        string Text => string.Join("\n", Lines);

        int Offset(int line, int column) => Lines.Take(line).Sum(l => l.Length + 1) + column;

        public string GetText(int line1, int col1, int line2, int col2) => Text.Substring(Offset(line1, col1), Offset(line2, col2) - Offset(line1, col1));

        string SelectedText() => AnchorLine < CaretLine || (AnchorLine == CaretLine && AnchorColumn <= CaretColumn)
            ? GetText(AnchorLine, AnchorColumn, CaretLine, CaretColumn) : GetText(CaretLine, CaretColumn, AnchorLine, AnchorColumn);

        public void Replace(int line1, int col1, int line2, int col2, string text)
        {
            int start = Offset(line1, col1);
            Lines = Text.Remove(start, Offset(line2, col2) - start).Insert(start, text).Split('\n').ToList();
        }
    }
}
