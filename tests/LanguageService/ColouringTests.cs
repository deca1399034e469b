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
            var colorizer = new CompletionHost().GetColorizer(editor.Buffer);
            Assert.IsType<BackgroundTokenizer>(colorizer);
            var tokens = colorizer.GetLineInfo(editor.Buffer, 0, (IVsTextColorState)editor.Buffer).Where(t => t.Type != TokenType.WhiteSpace).ToArray();
            Assert.Equal(new[] { TokenColor.Keyword, TokenColor.Identifier, TokenColor.Text, TokenColor.Number, TokenColor.Text, TokenColor.Comment }, tokens.Select(t => t.Color).ToArray());
            Assert.Equal(new[] { 0, 4, 6, 8, 10, 12 }, tokens.Select(t => t.StartIndex).ToArray());
            Assert.Equal(20, tokens.Last().EndIndex);
        }
    }
}
