/*
 * Tokenizes single lines of C through the colourizer that CompletionHost gives for an editor
 * buffer and checks each token's colour and span. An unclosed block comment runs to the end of the
 * line. The host keeps one colourizer and one source file per buffer until CloseColorizer drops
 * them.
 */
using System.Linq;
using Ide;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using Xunit;

namespace Tests.LanguageService
{
    public class ColouringTests
    {
        [Fact]
        public void ALineOfCGetsItsTokensAndColoursFromTheColourizer()
        {
            var editor = new VsEditor("int x = 42; // answer");
            var host = new CompletionHost();
            var colorizer = host.GetColorizer(editor.Buffer);
            Assert.IsType<BackgroundTokenizer>(colorizer);
            var tokens = colorizer.GetLineInfo(editor.Buffer, 0, (IVsTextColorState)editor.Buffer).Where(t => t.Type != TokenType.WhiteSpace).ToArray();
            Assert.Equal(new[] { TokenColor.Keyword, TokenColor.Identifier, TokenColor.Text, TokenColor.Number, TokenColor.Text, TokenColor.Comment }, tokens.Select(t => t.Color).ToArray());
            // In "int x = 42; // answer" the kept tokens start at int 0, x 4, = 6, 42 8, ; 10 and
            // // 12.
            Assert.Equal(new[] { 0, 4, 6, 8, 10, 12 }, tokens.Select(t => t.StartIndex).ToArray());
            // EndIndex is inclusive: the 21-character line ends at index 20.
            Assert.Equal(20, tokens.Last().EndIndex);
            var text = new LineTextSource(host, editor.Buffer);
            Assert.Equal(text.GetText().Length, text.Length);

            foreach (var line in new[] { "x = 1; /* note", "x = 1; /*" })
            {
                var commented = new VsEditor(line);
                var last = host.GetColorizer(commented.Buffer).GetLineInfo(commented.Buffer, 0, (IVsTextColorState)commented.Buffer).Last();
                Assert.Equal((TokenColor.Comment, 7, line.Length - 1), (last.Color, last.StartIndex, last.EndIndex));
            }

            // The buffer keeps its colourizer until the IDE closes it; then the host drops the buffer's source file.
            var file = host.GetSourceFile(editor.Buffer);
            Assert.Same(colorizer, host.GetColorizer(editor.Buffer));
            ((IVsColorizer)colorizer).CloseColorizer();
            Assert.NotSame(file, host.GetSourceFile(editor.Buffer));
            Assert.NotSame(colorizer, host.GetColorizer(editor.Buffer));
        }
    }
}
