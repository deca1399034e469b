// Stands in for the editor library's character classes (DravidorDevTools.Highlighting).
namespace DravidorDevTools.Highlighting
{
    public static partial class CharUtil
    {
        /// <summary>True for a character that can be part of an identifier.</summary>
        public static bool b(char ch) => char.IsLetterOrDigit(ch) || ch == '_';
    }
}
