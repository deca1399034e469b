// Stand-in for the debugger back end's project model helpers (obfuscated names in its libraries, which no registry serves):
// q11 a project, wu3 the test context of its settings, fx4 the debugging info, mw3 a build model with unit-test targets,
// bt4 a project whose file list the IDE edits, h81 a configuration. ProjectFileModel reads a project from its file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using BSPEngine;
using Microsoft.VisualStudio.VCProjectEngine;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Interfaces.Plugins;

/// <summary>A project of the solution, as the back end sees it.</summary>
public abstract partial class q11
{
    /// <summary>The full path of the project file.</summary>
    public abstract string z();

    /// <summary>The project's name, as used in file names.</summary>
    public virtual string g_2() => Path.GetFileNameWithoutExtension(z());

    /// <summary>The full paths of the project's files with the given extension.</summary>
    public abstract string[] j_2(string extension);

    /// <summary>The settings file of a configuration (null: the active one).</summary>
    public abstract ProjectSettingsFileInfo i_2(string configuration);

    /// <summary>The build-system model of the project (an <see cref="mw3"/> when it has unit-test targets), or null.</summary>
    public virtual object l_2() => null;

    /// <summary>The project's configurations.</summary>
    public virtual IEnumerable<h81> y() => Enumerable.Empty<h81>();
}

/// <summary>A project configuration.</summary>
public partial interface h81
{
    IVCConfiguration c_2();
}

/// <summary>A project whose file list is edited through the IDE's project model.</summary>
public partial interface bt4
{
    /// <summary>The project's files.</summary>
    IEnumerable<VCFile> b { get; }

    VCProject u { get; }

    /// <summary>Suspends the IDE's reloading of the project until disposed.</summary>
    IDisposable n();
}

/// <summary>A build model that builds several unit-test programs.</summary>
public partial class mw3
{
    private readonly UnitTestTargetInfo[] m_Targets;

    public mw3(params UnitTestTargetInfo[] targets)
    {
        m_Targets = targets;
    }

    public UnitTestTargetInfo[] j3() => m_Targets;
}

/// <summary>A project read from its .vcxproj file; its settings file for a configuration is "name-configuration.vgdbsettings" beside it.</summary>
public partial class ProjectFileModel : q11
{
    private readonly string m_Path;

    public ProjectFileModel(string path)
    {
        m_Path = Path.GetFullPath(path);
    }

    /// <summary>The configuration that the IDE builds.</summary>
    public string ActiveConfiguration { get; set; } = "Debug";

    /// <summary>What <see cref="l_2"/> returns.</summary>
    public object BuildModel { get; set; }

    public override string z() => m_Path;

    public override object l_2() => BuildModel;

    public override string[] j_2(string extension)
    {
        var document = new XmlDocument();
        document.Load(m_Path);
        return document.GetElementsByTagName("*").OfType<XmlElement>()
            .Where(e => e.ParentNode?.LocalName == "ItemGroup" && e.GetAttribute("Include").EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            .Select(e => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(m_Path), e.GetAttribute("Include").Replace('\\', Path.DirectorySeparatorChar))))
            .ToArray();
    }

    public override ProjectSettingsFileInfo i_2(string configuration)
        {
        string file = Path.Combine(Path.GetDirectoryName(m_Path), g_2() + "-" + (configuration ?? ActiveConfiguration) + ".vgdbsettings");
        return new ProjectSettingsFileInfo { SettingsFile = file, SettingsFileExists = File.Exists(file) };
    }
}

namespace VisualGDB.Backend.Subsystems
{
    /// <summary>Builds the debugging info of a project from its settings.</summary>
    public static partial class fx4
    {
        public static IDELevelProjectInfoForDebugging c(q11 project, VisualGDBProjectSettings2 settings)
        {
            if (settings.MainBinary == null)
                return new IDELevelProjectInfoForDebugging();
            string directory = Path.GetDirectoryName(settings.SavedFileName ?? project.z());
            return new IDELevelProjectInfoForDebugging { TargetPath = Path.GetFullPath(Path.Combine(directory, settings.MainBinary)) };
        }
    }

    /// <summary>The test context of a project's settings: where its test containers go and when its program was built.</summary>
    public partial class wu3 : IDisposable
    {
        private readonly string m_Directory;

        /// <summary>The time the tested program was written.</summary>
        public readonly DateTime s;

        private wu3(string directory, DateTime timestamp)
        {
            m_Directory = directory;
            s = timestamp;
        }

        /// <summary>Loads the settings of a project; null when the file is missing or is not a project's settings.</summary>
        public static VisualGDBProjectSettings2 d1(ProjectSettingsFileInfo info, bool hasTestSets)
        {
            if (info.SettingsFile == null || !File.Exists(info.SettingsFile))
                return null;
            try
            {
                var settings = XmlTools.LoadObject<VisualGDBProjectSettings2>(info.SettingsFile);
                settings.SavedFileName = info.SettingsFile;
                return settings;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>The context of a container: null when the container names no program to test.</summary>
        public static wu3 t1(VisualGDBProjectSettings2 settings, VisualGDBTestContainer container, bool forDiscovery, object progress)
        {
            string target = container.ExtendedInfo?.TargetPath;
            if (target == null)
                return null;
            return new wu3(Path.GetDirectoryName(settings.SavedFileName), File.Exists(target) ? File.GetLastWriteTime(target) : DateTime.MinValue);
        }

        /// <summary>The folder of the test containers.</summary>
        public string c1() => m_Directory;

        public void Dispose()
        {
        }
    }
}

public abstract partial class q11
{
    /// <summary>An editor of the settings of the active configuration (made when missing and <paramref name="createIfMissing"/>), or null.</summary>
    public virtual z93 e_2(bool createIfMissing)
    {
        string file = i_2(null).SettingsFile;
        if (!File.Exists(file) && !createIfMissing)
            return null;
        var settings = File.Exists(file) ? XmlTools.LoadObject<VisualGDBProjectSettings2>(file) : new VisualGDBProjectSettings2();
        settings.SavedFileName = file;
        return new z93(settings);
    }
}
