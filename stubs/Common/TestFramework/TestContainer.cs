// Stand-in for the test back end that opens a .vgdbtestcontainer and asks the built program for its tests,
// which no registry serves. The program can't be run here: the tests are read from the files that the
// container names (its target program and its .vgdbtests test sets), one test per line in the form
// "Group::Name" or "Group::Name @ file.cpp:12" (a relative path is taken from the container's folder); blank lines and lines starting with '#' are skipped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BSPEngine;
using Dravidor.GUI.Portable.Legacy;
using VisualGDB;

public class ContainerTest
{
    public string OriginalName;
    public string Name;
    public string File;
    public int Line;

    public string GetTestPath() => OriginalName.Replace("::", ".");
}

public class TestStatus
{
    private readonly string m_Scope;

    public TestStatus(string scope)
    {
        m_Scope = scope;
    }

    /// <summary>A stable id for a test of this container, the same on every discovery.</summary>
    public Guid TypeAndNameToGuid(string name)
    {
        using (var md5 = MD5.Create())
            return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(m_Scope + "\n" + name)));
    }
}

public class TestContainer : IDisposable
{
    private readonly List<string> m_TestFiles = new List<string>();

    public VisualGDBTestContainer Definition { get; }

    public TestStatus TestStatus { get; }

    private TestContainer(VisualGDBTestContainer definition)
    {
        Definition = definition;
        TestStatus = new TestStatus(definition.SettingsFile + "|" + definition.Target?.Suffix);
    }

    public static TestContainer Open(string containerFile, ITestMessageSink sink, IGuiThreadInvoker invoker, string configuration)
    {
        var container = new TestContainer(XmlTools.LoadObject<VisualGDBTestContainer>(containerFile));
        var definition = container.Definition;
        var files = definition.TestSetFiles != null && definition.TestSetFiles.Length > 0
            ? definition.TestSetFiles
            : new[] { definition.ExtendedInfo?.TargetPath };
        foreach (var name in files)
        {
            string file = name == null ? null : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(containerFile)), name);
            if (file != null && System.IO.File.Exists(file))
                container.m_TestFiles.Add(file);
            else
                sink?.WriteWarning($"{containerFile}: {name ?? "no target"} was not found");
        }
        return container;
    }

    public List<ContainerTest> GetTestList()
    {
        var result = new List<ContainerTest>();
        foreach (var file in m_TestFiles)
        {
            foreach (var rawLine in System.IO.File.ReadAllLines(file))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                var test = new ContainerTest { OriginalName = line };
                int at = line.IndexOf(" @ ");
                if (at >= 0)
                {
                    test.OriginalName = line.Substring(0, at).Trim();
                    string location = line.Substring(at + 3).Trim();
                    int colon = location.LastIndexOf(':');
                    if (colon > 0 && int.TryParse(location.Substring(colon + 1), out int lineNumber))
                    {
                        test.File = location.Substring(0, colon);
                        test.Line = lineNumber;
                    }
                    else
                        test.File = location;
                }
                int sep = test.OriginalName.LastIndexOf("::");
                test.Name = sep >= 0 ? test.OriginalName.Substring(sep + 2) : test.OriginalName;
                result.Add(test);
            }
        }
        return result;
    }

    public void Dispose()
    {
        m_TestFiles.Clear();
    }
}
