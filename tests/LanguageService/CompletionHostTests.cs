/*
 * Runs CompletionHost.ParseSource with the caret at the end of a C snippet and checks the
 * AuthoringScope it returns. Word completion lists the buffer's identifiers that start with the
 * typed prefix, in alphabetical order. Parameter info gathers every declaration of a function name
 * as an overload, together with its parameters.
 */
using Microsoft.VisualStudio.Package;
using Xunit;

namespace Tests.LanguageService
{
    public class CompletionHostTests
    {
        static AuthoringScope Parse(CompletionHost host, string text, ParseReason reason)
        {
            string[] lines = text.Split('\n');
            int line = lines.Length - 1, col = lines[line].Length;
            var request = new ParseRequest(line, col, new TokenInfo(), text, "test.c", reason, null, new AuthoringSink(reason, line, col, 10), true);
            return host.ParseSource(request);
        }

        [Fact]
        public void CompletionListsTheBuffersWordsForTheTypedPrefixAndOneMoreLetterNarrowsIt()
        {
            var host = new CompletionHost();
            const string code = "int counter;\nint count2;\nint could;\nvoid f()\n{\n\tco";
            var declarations = Parse(host, code, ParseReason.CompleteWord).GetDeclarations(null, 5, 3, null, ParseReason.CompleteWord);
            Assert.Equal(3, declarations.GetCount());
            // int, void and f don't start with "co", so only the three declared names remain,
            // sorted.
            Assert.Equal(new[] { "could", "count2", "counter" }, new[] { declarations.GetName(0), declarations.GetName(1), declarations.GetName(2) });

            // With "un" added the prefix is "coun" at column 5, which drops "could".
            var narrowed = Parse(host, code + "un", ParseReason.CompleteWord).GetDeclarations(null, 5, 5, null, ParseReason.CompleteWord);
            Assert.Equal(2, narrowed.GetCount());
            narrowed.GetBestMatch("counte", out int index, out bool unique);
            Assert.Equal("counter", narrowed.GetName(index));
            Assert.True(unique);
        }

        [Fact]
        public void ParameterInfoShowsBothOverloadsOfAFunctionDeclaredTwice()
        {
            var host = new CompletionHost();
            const string code = "int add(int a, int b);\ndouble add(double a, double b, double c);\nvoid g()\n{\n\tif (x) f();\n\telse\n\t\tadd(1, 2);\n\tadd(1, ";
            var methods = Parse(host, code, ParseReason.MethodTip).GetMethods(7, 9, "add");
            Assert.Equal(2, methods.GetCount());
            Assert.Equal("int add(int a, int b)", methods.GetDescription(0));
            Assert.Equal(3, methods.GetParameterCount(1));
            // Parameter indexes start at zero, so index 2 of the second overload is c.
            methods.GetParameterInfo(1, 2, out string name, out string display, out string description);
            Assert.Equal("c", name);
            Assert.Equal("double c", display);
        }
    }
}
