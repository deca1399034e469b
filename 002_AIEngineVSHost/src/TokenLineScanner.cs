/*
 * Tokenizes editor text one line at a time: SetSource sets the line and discards earlier tokens,
 * then each scan call copies the next token into the given info, tokenizing the line only on the
 * first call. Dispose releases the enumerator and sequence the same way SetSource does.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

internal class TokenLineScanner : IScanner, IDisposable
{
	public readonly Tokenizer scanner;

	private readonly SourceFile sourceFile;

	internal readonly IVsTextLines textLines;

	protected string source;

	protected int lineIndex;

	private IEnumerable<ScannedToken> tokens;

	private IEnumerator<ScannedToken> tokenEnumerator;

	private LineTextSource textSource;

	public TokenLineScanner(IVsTextLines textLines, Tokenizer lexer, SourceFile sourceFile, CompletionHost host)
	{
		this.sourceFile = sourceFile;
		textSource = new LineTextSource(host, textLines);
		this.textLines = textLines;
		scanner = lexer;
	}

	public bool ScanTokenAndProvideInfoAboutIt(TokenInfo info, ref int state)
	{
		if (info == null)
		{
			return false;
		}
		IEnumerator<ScannedToken> enumerator = tokenEnumerator;
		// Tokens are produced once per line, and state is passed by reference so the tokenizer can
		// change the value carried to the next line.
		if (tokens == null || enumerator == null)
		{
			if (scanner == null)
			{
				return false;
			}
			tokens = scanner.TokenizeLine(textSource, source, ref state, sourceFile.Extension);
			if (tokens == null)
			{
				return false;
			}
			tokenEnumerator = (enumerator = tokens.GetEnumerator());
		}
		// Returning false ends the scan of the current line once the enumerator is exhausted.
		if (tokenEnumerator == null || !tokenEnumerator.MoveNext())
		{
			return false;
		}
		TokenInfoHelper.Fill(tokenEnumerator.Current, info);
		return true;
	}

	public void SetSource(string source, int offset)
	{
		this.source = source;
		lineIndex = offset;
		// Releasing the old enumerator and sequence forces the next scan call to tokenize the new
		// line.
		if (tokenEnumerator != null)
		{
			tokenEnumerator.Dispose();
		}
		tokenEnumerator = null;
		if (tokens is IDisposable)
		{
			(tokens as IDisposable).Dispose();
		}
		tokens = null;
	}

	public void Dispose()
	{
		if (tokenEnumerator != null)
		{
			tokenEnumerator.Dispose();
		}
		tokenEnumerator = null;
		if (tokens is IDisposable)
		{
			(tokens as IDisposable).Dispose();
		}
		tokens = null;
	}
}
