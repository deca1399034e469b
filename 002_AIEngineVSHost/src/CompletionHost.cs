using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using CppProjectEngine;
using CppProjectEngine.Interfaces;
using Dravidor.Core.Tools;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// The package's C/C++ language service: the framework's LanguageService that creates the source
/// file, colourizer, source and view filters of each C/C++ buffer and answers its completion and
/// parameter-info requests from the code engine.
/// </summary>
[Guid("3f6b2c9e-8d41-4a7c-b5e2-9c1d0a7e4f23")]
public partial class CompletionHost : Microsoft.VisualStudio.Package.LanguageService
{
	public const string LanguageName = "C/C++ (VisualGDB)";

	private LanguagePreferences preferences;

	/// <summary>The buffers opened in the editor.</summary>
	public readonly TextBufferRegistry Documents = new TextBufferRegistry();

	internal ILanguageService Language { get; } = new CppLanguageDefinition();

	public override string Name => LanguageName;

	public override LanguagePreferences GetLanguagePreferences()
	{
		if (preferences == null)
		{
			preferences = new LanguagePreferences(Site, typeof(CompletionHost).GUID, Name);
			if (Site != null)
				preferences.Init();
		}
		return preferences;
	}

	/// <summary>The indentation settings of the C/C++ editor.</summary>
	public new EditorPreferences Preferences
	{
		get
		{
			var p = GetLanguagePreferences();
			return new EditorPreferences { IndentSize = p.IndentSize, InsertTabs = p.InsertTabs, TabSize = p.TabSize };
		}
	}

	public ILanguageServiceImageList LanguageServiceImageList { get; } = new ImageIndexes();

	/// <summary>The scanner of the buffer's colourizer (CompletionHost.Sources.cs creates the colourizer).</summary>
	public override IScanner GetScanner(IVsTextLines buffer) => GetColorizer(buffer).Scanner;

	public string GetFilePath(IVsTextLines lines) => GetDocumentPath(lines);

	public string GetBufferText(IVsTextLines lines)
	{
		ErrorHandler.ThrowOnFailure(lines.GetLastLineIndex(out int lastLine, out int lastIndex));
		ErrorHandler.ThrowOnFailure(lines.GetLineText(0, 0, lastLine, lastIndex, out string text));
		return text;
	}

	/// <summary>Answers the framework's completion and parameter-info requests from the engine's symbols of the buffer's text.</summary>
	public override AuthoringScope ParseSource(ParseRequest req)
	{
		string[] lines = (req.Text ?? "").Split('\n');
		string line = req.Line < lines.Length ? lines[req.Line].TrimEnd('\r') : "";
		int col = Math.Min(req.Col, line.Length);
		switch (req.Reason)
		{
			case ParseReason.MemberSelect:
			case ParseReason.MemberSelectAndHighlightBraces:
			case ParseReason.DisplayMemberList:
			case ParseReason.CompleteWord:
				int start = col;
				while (start > 0 && CppTextEngine.IsIdentifierChar(line[start - 1]))
					start--;
				string prefix = line.Substring(start, col - start);
				var result = new CompletionQueryResult { f = new SuggestionList(CppParser.FindSymbols(req.Text, prefix)), c = new SourceCoordinates(req.Line, start), d = new CommitHandler(), e = Language.DebugLogger };
				return new EngineScope(new SuggestionDeclarations(this, result), null);
			case ParseReason.MethodTip:
				return new EngineScope(null, FindCall(req, line, col));
		}
		return null;
	}

	/// <summary>Reports the call around the caret to the framework's sink and finds the declarations of the called function.</summary>
	MethodOverloads FindCall(ParseRequest req, string line, int col)
	{
		int depth = 0, open = -1;
		var commas = new List<int>();
		for (int i = col - 1; i >= 0 && open < 0; i--)
		{
			if (line[i] == ')')
				depth++;
			else if (line[i] == '(' && depth-- == 0)
				open = i;
			else if (line[i] == ',' && depth == 0)
				commas.Insert(0, i);
		}
		if (open < 0)
			return null;
		int nameEnd = open;
		while (nameEnd > 0 && line[nameEnd - 1] == ' ')
			nameEnd--;
		int nameStart = nameEnd;
		while (nameStart > 0 && CppTextEngine.IsIdentifierChar(line[nameStart - 1]))
			nameStart--;
		string name = line.Substring(nameStart, nameEnd - nameStart);
		if (name.Length == 0)
			return null;
		TextSpan span(int from, int to) => new TextSpan { iStartLine = req.Line, iStartIndex = from, iEndLine = req.Line, iEndIndex = to };
		req.Sink.StartName(span(nameStart, nameEnd), name);
		req.Sink.StartParameters(span(open, open + 1));
		foreach (int comma in commas)
			req.Sink.NextParameter(span(comma, comma + 1));
		var overloads = CppTextEngine.FindDeclarations(req.Text, name).Select(d => new MethodEntry
		{
			Name = d.Name,
			Type = d.ReturnType,
			Description = $"{d.ReturnType} {d.Name}({string.Join(", ", d.Parameters)})",
			Parameters = d.Parameters.Select(p => new MethodEntry.ParameterInfo { Name = p.Split(' ', '*', '&').Last(), Display = p, Description = p }).ToArray(),
		}).ToArray();
		return new MethodOverloads(overloads, 0, default(DelimiterPair));
	}

	public override string GetFormatFilterList() => Language.FormatFilterList;

	/// <summary>What the engine found for one request.</summary>
	class EngineScope : AuthoringScope
	{
		readonly Declarations declarations;
		readonly Methods methods;

		public EngineScope(Declarations declarations, Methods methods)
		{
			this.declarations = declarations;
			this.methods = methods;
		}

		public override string GetDataTipText(int line, int col, out TextSpan span)
		{
			span = new TextSpan();
			return null;
		}

		public override Declarations GetDeclarations(IVsTextView view, int line, int col, TokenInfo info, ParseReason reason) => declarations;

		public override Methods GetMethods(int line, int col, string name) => methods;

		public override string Goto(VSConstants.VSStd97CmdID cmd, IVsTextView textView, int line, int col, out TextSpan span)
		{
			span = new TextSpan();
			return null;
		}
	}

	/// <summary>The image indexes of the completion list: one per image kind, in the enum's order.</summary>
	class ImageIndexes : ILanguageServiceImageList
	{
		public int GetIndexOfKnownImage(ImageKey key) => (int)key;
	}
}
