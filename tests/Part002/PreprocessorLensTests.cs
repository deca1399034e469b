/*
 * Checks that PreprocessorLensControl2 hosts its Control so that it fills the window and shares
 * the window's text. The control takes its theme from the inner service of
 * CppLanguageServiceObject.ActiveService. The host disposes the control along with itself.
 */
using System.Windows.Forms;
using CppLanguageService;
using CppProjectEngine;
using Xunit;

namespace Tests.Part002
{
    public class PreprocessorLensTests
    {
        [Fact]
        public void TheLensWindowHostsItsControlThemedByTheActiveLanguageService()
        {
            var engine = new CppEngineService();
            CppLanguageServiceObject.ActiveService = new CppLanguageServiceObject { InnerService = engine };
            try
            {
                using (var host = new PreprocessorLensControl2())
                {
                    Assert.Same(host, host.Control.Parent);
                    Assert.Equal(DockStyle.Fill, host.Control.Dock);
                    Assert.Equal(host.Control.Text, host.Text);
                    Assert.Same(engine, host.Control.Theme);
                    // The using block then disposes the host a second time, which must not throw.
                    host.Dispose();
                    Assert.True(host.Control.IsDisposed);
                }
            }
            finally
            {
                // ActiveService is static, so it is cleared even when an assertion fails.
                CppLanguageServiceObject.ActiveService = null;
            }
        }
    }
}
