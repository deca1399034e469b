/*
 * Presents a fixed list of method overload entries to the editor's parameter help by answering
 * count, name, description, type and parameter queries by index, and supplies custom bracket
 * characters when the delimiter pair sets them.
 */
using Microsoft.VisualStudio.Package;

internal class MethodOverloads : Methods
{
	private MethodEntry[] _methods;

	public readonly int activeIndex;

	public readonly DelimiterPair delimiters;

	public override string OpenBracket
	{
		get
		{
			// A zero char means no custom bracket, so the base default is used; for example, an
			// open char of '(' yields the one-character string "(".
			if (delimiters._FormattingBracketOpen != 0)
			{
				return new string(delimiters._FormattingBracketOpen, 1);
			}
			return base.OpenBracket;
		}
	}

	public override string CloseBracket
	{
		get
		{
			if (delimiters._FormattingBracketClose != 0)
			{
				return new string(delimiters._FormattingBracketClose, 1);
			}
			return base.CloseBracket;
		}
	}

	public MethodOverloads(MethodEntry[] methods, int overloadIndex, DelimiterPair formatInfo)
	{
		activeIndex = overloadIndex;
		delimiters = formatInfo;
		// A null list becomes an empty array, so GetCount returns zero instead of throwing.
		if (methods == null)
		{
			_methods = new MethodEntry[0];
		}
		else
		{
			_methods = methods;
		}
	}

	public override int GetCount()
	{
		return _methods.Length;
	}

	public override string GetName(int index)
	{
		return _methods[index].Name;
	}

	public override string GetDescription(int index)
	{
		return _methods[index].Description;
	}

	public override string GetType(int index)
	{
		return _methods[index].Type;
	}

	public override void GetParameterInfo(int overloadIndex, int paramIndex, out string name, out string display, out string description)
	{
		MethodEntry.ParameterInfo parameter = _methods[overloadIndex].Parameters[paramIndex];
		name = parameter.Name;
		display = parameter.Display;
		description = parameter.Description;
	}

	public override int GetParameterCount(int index)
	{
		// An entry with no parameter array counts as having no parameters.
		if (_methods[index].Parameters != null)
		{
			return _methods[index].Parameters.Length;
		}
		return 0;
	}
}
