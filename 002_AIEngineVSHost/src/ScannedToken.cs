using Microsoft.VisualStudio.Package;

/// <summary>
/// One token of a line as a tokenizer hands it out: its column span (end included), its kind and
/// colour, and the triggers (member select, parameter start, ...) that typing it fires.
/// </summary>
public class ScannedToken
{
	public int StartIndex;

	public int EndIndex;

	public TokenType Type;

	public TokenColor Color;

	public TokenTriggers Triggers;

	/// <summary>What the text before the caret asks for: a member list, parameter info or nothing.</summary>
	public CommandAction Actions;

	public ScannedToken(int startIndex, int endIndex, TokenType type, TokenColor color, TokenTriggers triggers = TokenTriggers.None)
	{
		StartIndex = startIndex;
		EndIndex = endIndex;
		Type = type;
		Color = color;
		Triggers = triggers;
	}
}
