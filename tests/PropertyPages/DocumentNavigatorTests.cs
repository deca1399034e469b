/*
 * Checks that DocumentNavigator.OpenDocumentAt opens a file as a provisional document through the
 * shell's open-document service and returns the code view after scrolling to the span and
 * selecting it. Every IdeObject writes its calls into one log, and the test compares the whole log
 * in order, so the sequence itself is under test: set the provisional state, open the document,
 * show the frame, fetch the view, restore the state, then scroll and select.
 */
using System.Collections.Generic;
using Ide;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Xunit;

namespace Tests.PropertyPages
{
    public class DocumentNavigatorTests
    {
        [Fact]
        public void ADocumentOpensProvisionallyAndItsViewScrollsToAndSelectsTheSpan()
        {
            var log = new List<string>();
            var view = new IdeObject(log, "view");
            // GetProperty hands the view back through its out argument a[1] and returns 0 for
            // success.
            var frame = new IdeObject(log, "frame").Answer("GetProperty", a => { a[1] = view.Object; return 0; });
            var state = new IdeObject(log, "state");
            var shell = new IdeObject(log, "shell")
                .Answer("SetNewDocumentState", a => state.Object)
                .Answer("OpenDocumentViaProject", a => { a[5] = frame.Object; return 0; });
            var services = new IdeServices();
            services.Services[typeof(SVsUIShellOpenDocument)] = shell.Object;

            // SetSelection is expected to receive start line, start index, end line and end index
            // in that order, which gives 3, 2, 4, 9.
            var span = new TextSpan { iStartLine = 3, iStartIndex = 2, iEndLine = 4, iEndIndex = 9 };
            var result = DocumentNavigator.OpenDocumentAt(services, "/src/main.cpp", span);

            Assert.Same(view.Object, result);
            Assert.Equal(new[]
            {
                "shell.SetNewDocumentState(" + (uint)__VSNEWDOCUMENTSTATE.NDS_Provisional + ", " + typeof(DocumentNavigator).GUID + ")",
                "shell.OpenDocumentViaProject(/src/main.cpp, " + Microsoft.VisualStudio.VSConstants.LOGVIEWID_Code + ")",
                "frame.Show()",
                "frame.GetProperty(" + (int)__VSFPROPID.VSFPROPID_DocView + ")",
                "state.Restore()",
                "view.EnsureSpanVisible(" + span + ")",
                "view.SetSelection(3, 2, 4, 9)",
            }, log);
        }
    }
}
