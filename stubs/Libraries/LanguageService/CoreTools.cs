// Stands in for the core library's string helpers (Dravidor.Core.Tools) that the language service calls.
namespace Dravidor.Core.Tools
{
    public static partial class DataExtensions
    {
        public static bool IsNullOrEmpty(this string text) => string.IsNullOrEmpty(text);
    }
}
