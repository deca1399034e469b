// Stands in for the editor library's buffer helpers (DravidorDevTools.Editor.Coordinates): reading a buffer's lines
// and replacing its text through the IDE's IVsTextLines.
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;

namespace DravidorDevTools.Editor.Coordinates
{
	public static partial class SpanConverter
	{
		/// <summary>The buffer's lines, without their line breaks.</summary>
		public static string[] GetLines(IVsTextLines lines)
		{
			ErrorHandler.ThrowOnFailure(lines.GetLineCount(out int count));
			var result = new string[count];
			for (int i = 0; i < count; i++)
			{
				ErrorHandler.ThrowOnFailure(lines.GetLengthOfLine(i, out int length));
				ErrorHandler.ThrowOnFailure(lines.GetLineText(i, 0, i, length, out result[i]));
			}
			return result;
		}

		/// <summary>Replaces the text from start to end (exclusive) with the text given.</summary>
		public static void ReplaceFragment(IVsTextLines lines, SourceCoordinates start, SourceCoordinates end, string text)
		{
			IntPtr buffer = System.Runtime.InteropServices.Marshal.StringToCoTaskMemUni(text);
			try
			{
				ErrorHandler.ThrowOnFailure(lines.ReplaceLines(start.Line, start.CharOffset, end.Line, end.CharOffset, buffer, text.Length, new TextSpan[1]));
			}
			finally
			{
				System.Runtime.InteropServices.Marshal.FreeCoTaskMem(buffer);
			}
		}
	}

	public static partial class TextLinesHelper
	{
		/// <summary>The line break that ends the line, or null when it is the last line.</summary>
		public static string GetLineBreak(IVsTextLines lines, int line)
		{
			ErrorHandler.ThrowOnFailure(lines.GetLineCount(out int count));
			if (line + 1 >= count)
				return null;
			ErrorHandler.ThrowOnFailure(lines.GetLengthOfLine(line, out int length));
			ErrorHandler.ThrowOnFailure(lines.GetLineText(line, length, line + 1, 0, out string lineBreak));
			return lineBreak;
		}

		/// <summary>Replaces count lines from the line given (at least one) with the new lines, keeping the line break.</summary>
		public static void ReplaceLines(IVsTextLines lines, int firstLine, string[] newLines, int count, object undoTransaction)
		{
			int last = firstLine + Math.Max(count, 1) - 1;
			ErrorHandler.ThrowOnFailure(lines.GetLengthOfLine(last, out int length));
			SpanConverter.ReplaceFragment(lines, new SourceCoordinates(firstLine, 0), new SourceCoordinates(last, length), string.Join(GetLineBreak(lines, firstLine) ?? "\r\n", newLines));
		}
	}
}
