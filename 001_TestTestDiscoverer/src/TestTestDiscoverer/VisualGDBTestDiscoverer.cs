/*
 * Reports the tests held in VisualGDB test container files to the test platform. Each source
 * ending in .vgdbtestcontainer is opened with an AsyncMessageLogger that wraps the platform
 * logger. Each test in the container is turned into a TestCase by BuildTestCase and sent to the
 * discovery sink. A failure in one source is logged with its full exception text, and the loop
 * moves on to the next source.
 */
namespace TestTestDiscoverer
{
  using System.Collections.Generic;
  using System.ComponentModel.Composition;

  using Microsoft.VisualStudio.TestPlatform.ObjectModel;
  using Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter;
  using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;

  [DefaultExecutorUri("executor://VisualGDB/TestRunner")]
  [FileExtension(".vgdbsettings")]
  [FileExtension(".vgdbtestcontainer")]
  [Export(typeof(ITestDiscoverer))]
  public class VisualGDBTestDiscoverer : ITestDiscoverer
  {
    public void DiscoverTests(IEnumerable<string> sources, IDiscoveryContext discoveryContext, IMessageLogger logger, ITestCaseDiscoverySink discoverySink)
    {
      try
      {
        using (AsyncMessageLogger messageLogger = new AsyncMessageLogger(logger))
        {
          foreach (string source in sources)
          {
            // The match ignores case, and .vgdbsettings sources are passed over here even though
            // the class attribute accepts them.
            if (source.EndsWith(".vgdbtestcontainer", System.StringComparison.InvariantCultureIgnoreCase))
            {
              logger.SendMessage(TestMessageLevel.Informational, "Loading " + source + "...");
              try
              {
                using (TestContainer container = TestContainer.Open(source, messageLogger, null, null))
                {
                  // A container that cannot be opened is skipped without a message.
                  if (container == null)
                    continue;

                  var tests = container.GetTestList();
                  if (tests != null)
                    foreach (var test in tests)
                      discoverySink.SendTestCase(BuildTestCase(source, container, test));
                }
              }
              catch (System.Exception sourceError)
              {
                logger.SendMessage(TestMessageLevel.Error, sourceError.ToString());
              }
            }
          }
        }
      }
      catch (System.Exception ex)
      {
        // Only the message is logged for failures outside the per-source handler, such as an error
        // while the wrapping logger is disposed.
        logger.SendMessage(TestMessageLevel.Error, ex.Message);
      }
    }

    public static TestCase BuildTestCase(string containerFile, TestContainer container, ContainerTest test)
    {
      // The executor URI is the same as the DefaultExecutorUri attribute. The Id comes from the
      // container's name-to-GUID mapping of the original test name. A test without a file is given
      // "unknown.cpp".
      return new TestCase(test.GetTestPath(), new System.Uri("executor://VisualGDB/TestRunner"), containerFile)
      {
        DisplayName = test.Name,
        Id = container.TestStatus.TypeAndNameToGuid(test.OriginalName),
        CodeFilePath = test.File ?? "unknown.cpp",
        LineNumber = (int)test.Line
      };
    }
  }
}
