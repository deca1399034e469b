/*
 * Builds the outline document for a C file on disk. The test checks which functions it lists, and
 * that the outline, once built, is returned again rather than rebuilt after the file changes.
 */
using System;
using System.IO;
using System.Linq;
using DravidorDevTools.Documents;
using DravidorDevTools.Parsing.SemanticOutline;
using Xunit;

namespace Tests.AiEngineHost
{
    public class SemanticOutlineTests
    {
        /// <summary>The outline document as ClangLanguageProvider.GetSemanticOutline builds it for a file read from disk.</summary>
        internal static ISemanticDocument OutlineOf(string path)
        {
            // The type is looked up by name in the assembly that holds EvaluationModelProvider,
            // and passing true makes GetType throw instead of returning null when it is absent.
            var type = typeof(EvaluationModelProvider).Assembly.GetType("SemanticOutlineProvider", true);
            var request = new SourceDocumentRequest(new DocumentPath(path), null, new DocumentPath(path));
            return (ISemanticDocument)Activator.CreateInstance(type, request, new OutlineParser(), new SourceText(File.ReadAllText(path)), null, null);
        }

        [Fact]
        public void TheOutlineOfAFileListsItsTwoFunctionsOnceParsed()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".c");
            File.WriteAllText(path, "#include <stdio.h>\n\nint add(int a, int b)\n{\n    return a + b;\n}\n\nstatic void print_sum(int x)\n{\n    if (x)\n        printf(\"%d\", add(x, x));\n}\n");
            try
            {
                var document = OutlineOf(path);
                var outline = document.GetSemanticOutline(new OperationContext());
                Assert.Equal(new[] { "add@2", "print_sum@7" }, outline.Outline.Nodes.Select(n => $"{n.Name}@{n.Line}"));
                File.WriteAllText(path, "void other() {}\n");
                // The text was read once, when the document was made, and the second call returns
                // the very same outline object, so rewriting the file changes nothing.
                Assert.Same(outline, document.GetSemanticOutline(new OperationContext()));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
