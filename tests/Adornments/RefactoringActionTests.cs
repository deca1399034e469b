using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Ide;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Xunit;

namespace Tests.Adornments
{
    public class RefactoringActionTests
    {
        static SnapshotSpan Word(ITextSnapshot snapshot, int line, string word)
        {
            var l = snapshot.GetLineFromLineNumber(line);
            return new SnapshotSpan(l.Start + l.GetText().IndexOf(word), word.Length);
        }

        // The span tracker posts its work to the WinForms context, which Mono marshals to the first thread that used
        // WinForms in the domain: the scenario runs in a domain of its own, whose first such thread is this one.
        [Fact]
        public void ATrackedSpanFollowsTypingAndIsOfferedAsAnActionThatEditsTheBuffer()
        {
            var domain = AppDomain.CreateDomain("GUI thread", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(TrackedSpanScenario);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        static void TrackedSpanScenario()
        {
            var buffer = new TextBuffer("int a = old_name;\nint b = old_name + 1;\n", "C/C++ (VisualGDB)");
            var view = new TextView(buffer);
            var rename = new RefactoringItem("Rename to new_name", () => buffer.Replace(Word(buffer.CurrentSnapshot, 1, "old_name"), "new_name"));
            buffer.Properties.AddProperty(typeof(ServiceProxyBackend), new ServiceProxyBackend(buffer, new om3(8, 8, rename)));

            var source = new SuggestedActionsSourceProvider().CreateSuggestedActionsSource(view, buffer);
            for (int i = 0; i < 300 && !source.HasSuggestedActionsAsync(null, Word(buffer.CurrentSnapshot, 0, "old_name"), default).Result; i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // A second view of the buffer is handed the same proposal, which stays alive.
            new SuggestedActionsSourceProvider().CreateSuggestedActionsSource(new TextView(buffer), buffer);
            Application.DoEvents();
            buffer.Insert(0, "// header\n");

            var snapshot = buffer.CurrentSnapshot;
            Assert.False(source.HasSuggestedActionsAsync(null, Word(snapshot, 2, "old_name"), default).Result);
            var sets = source.GetSuggestedActions(null, Word(snapshot, 1, "old_name"), default).ToArray();
            ISuggestedAction action = Assert.Single(Assert.Single(sets).Actions);
            Assert.Equal("Rename to new__name", action.DisplayText);

            action.Invoke(default);
            Assert.Equal("// header\nint a = new_name;\nint b = old_name + 1;\n", buffer.CurrentSnapshot.GetText());

            // Once its text is deleted, the proposal is no longer offered.
            buffer.Delete(Word(buffer.CurrentSnapshot, 1, "new_name"));
            Assert.False(source.HasSuggestedActionsAsync(null, Word(buffer.CurrentSnapshot, 1, ";"), default).Result);
        }
    }
}
