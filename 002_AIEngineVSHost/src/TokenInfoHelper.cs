using System;
using Microsoft.VisualStudio.Package;

/// <summary>What a typed character or a command asks the source file to show.</summary>
[Flags]
public enum CommandAction
{
	None = 0,
	TypeChar = 1,
	RetrieveCompletionList = 2,
	ShowCompletion = RetrieveCompletionList,
	RetrieveParameterInformation = 4,
	ShowParameterInfo = RetrieveParameterInformation,
}

/// <summary>Copies the tokens of the C/C++ tokenizer into the framework's token records.</summary>
static class TokenInfoHelper
{
	public static void Fill(ScannedToken token, TokenInfo info)
	{
		info.StartIndex = token.StartIndex;
		info.EndIndex = token.EndIndex;
		info.Type = token.Type;
		info.Color = token.Color;
		info.Trigger = token.Triggers;
	}

	public static TokenInfo ToTokenInfo(ScannedToken token)
	{
		var info = new TokenInfo();
		Fill(token, info);
		return info;
	}
}

/// <summary>One overload of a function, as parameter info shows it.</summary>
class MethodEntry
{
	public string Name;
	public string Description;
	public string Type;
	public ParameterInfo[] Parameters;

	public class ParameterInfo
	{
		public string Name;
		public string Display;
		public string Description;
	}
}

/// <summary>The brackets that parameter info draws around a call's arguments; 0 keeps the framework's.</summary>
struct DelimiterPair
{
	public char _FormattingBracketOpen;
	public char _FormattingBracketClose;
}
