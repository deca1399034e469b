/*
 * Tests VcxprojProjectWizard.CreateProject against a scripted solution whose IdeObjects write
 * every call into the shared log as "name.member(args)". Each test then checks the files left on
 * disk, the wizard's question or error, and the logged calls. StandInSolution builds the chain the
 * wizard walks: Solution.AddFromTemplate returns a Project, whose Object is a VCProject, whose
 * Configurations enumerate the single Debug configuration, which in turn hands out Tools and
 * Rules. The log and configurations fields are per instance, and xUnit creates a new instance for
 * each test, so every test starts with both lists empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EnvDTE;
using Ide;
using Microsoft.VisualStudio.VCProjectEngine;
using VisualGDB;
using VisualGDB.Interfaces.Plugins;
using Xunit;

namespace Tests.Projects
{
    public class WizardTests
    {
        readonly List<string> log = new List<string>();
        readonly List<object> configurations = new List<object>();

        /// <summary>The IDE's solution: AddFromTemplate copies the template into root/name/name.vcxproj and opens it as a VC project.</summary>
        Solution StandInSolution()
        {
            // Item answers with a new IdeObject named after the requested tool, so the tool name
            // the wizard asks for becomes the log prefix, as in
            // "VCNMakeTool.set_BuildCommandLine(make all)".
            var tools = new IdeObject(log, "Tools").Answer("Item", a => new IdeObject(log, (string)a[0]).Object).Object;
            // Evaluate replaces only $(Configuration), so "bin/$(Configuration)" becomes
            // "bin/Debug". Rules.Item yields an object only for "CL", and that object returns
            // "$(Prefix)gcc" for every property; any other rule name gets null.
            configurations.Add(new IdeObject(log, "Debug").Answer("get_Tools", a => tools).Answer("Evaluate", a => ((string)a[0]).Replace("$(Configuration)", "Debug"))
                .Answer("get_Rules", a => new IdeObject(log, "Rules").Answer("Item", b => (string)b[0] == "CL" ? new IdeObject(log, "CL").Answer("GetUnevaluatedPropertyValue", c => "$(Prefix)gcc").Object : null).Object).Object);
            // The enumerator is taken from the configurations field when GetEnumerator is called,
            // so the project always lists exactly the configurations added by then.
            var configurationList = new IdeObject(log, "Configurations").Answer("GetEnumerator", a => configurations.GetEnumerator()).Object;
            var vcProject = new IdeObject(log, "VCProject").Answer("get_Configurations", a => configurationList)
                .Answer("AddFilter", a => new IdeObject(log, "Filter " + a[0]).Object).Object;
            return (Solution)new IdeObject(log, "Solution").Answer("AddFromTemplate", a =>
            {
                // Arguments are template path, target folder and file name. For root and
                // "Demo.vcxproj" the copy lands at root/Demo/Demo.vcxproj, the path the first test
                // expects.
                string name = (string)a[2], path = Path.Combine((string)a[1], Path.GetFileNameWithoutExtension(name), name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // File.Copy throws if the target file already exists, so each test needs a fresh
                // folder from ProjectFixture.NewFolder.
                File.Copy((string)a[0], path);
                return new IdeObject(log, "Project").Answer("get_FullName", b => path).Answer("get_Object", b => vcProject).Object;
            }).Object;
        }

        [Fact]
        public void TheWizardMakesAProjectFromTheTemplateWithItsFiltersAsAMakefileProject()
        {
            string root = ProjectFixture.NewFolder();
            // An empty Demo folder already exists, which makes the wizard ask before going on.
            Directory.CreateDirectory(Path.Combine(root, "Demo"));
            string asked = null;
            // Records the question and answers Yes, so the wizard continues and the test can check
            // afterwards what was asked.
            Dravidor.GUI.Portable.Dialogs.CommonDialogResult Answer(string question)
            {
                asked = question;
                return Dravidor.GUI.Portable.Dialogs.CommonDialogResult.Yes;
            }
            // QuestionHandler is static, so the finally block must clear it; otherwise later tests
            // would be answered Yes without asking.
            ErrorReporter.QuestionHandler = Answer;
            try
            {
                IVCProject project = new VcxprojProjectWizard().CreateProject(StandInSolution(), root, "Demo.vcxproj", Path.Combine(root, "ide") + Path.DirectorySeparatorChar, false, null);

                string path = Path.Combine(root, "Demo", "Demo.vcxproj");
                // The question names the existing Demo folder for deletion.
                Assert.Contains("delete " + Path.Combine(root, "Demo"), asked);
                Assert.Equal(path, project.FullPath);
                Assert.Contains("<ProjectConfiguration Include=\"Debug|Win32\">", File.ReadAllText(path));
                // Only the source and header filters have their extension lists checked; for the
                // resource filter the test checks only that it is added.
                Assert.Contains("Filter Source files.set_Filter(cpp;c;cc;cxx;def;odl;idl;hpj;bat;asm;asmx)", log);
                Assert.Contains("Filter Header files.set_Filter(h;hpp;hxx;hm;inl;inc;xsd)", log);
                Assert.Contains("VCProject.AddFilter(Resource files)", log);
                // typeUnknown is the configuration type the test name calls a makefile project.
                Assert.Contains("Debug.set_ConfigurationType(typeUnknown)", log);
            }
            finally
            {
                ErrorReporter.QuestionHandler = null;
            }
        }

        [Fact]
        public void AFolderWithFilesStopsTheWizard()
        {
            string root = ProjectFixture.NewFolder();
            Directory.CreateDirectory(Path.Combine(root, "Demo"));
            File.WriteAllText(Path.Combine(root, "Demo", "keep.txt"), "");
            // Because the existing Demo folder holds a file, the wizard throws before it reaches
            // AddFromTemplate, as the last assertion confirms.
            var error = Assert.Throws<Exception>(() => new VcxprojProjectWizard().CreateProject(StandInSolution(), root, "Demo.vcxproj", root, false, null));
            Assert.Contains("already has a 'Demo' subdirectory", error.Message);
            Assert.DoesNotContain(log, l => l.StartsWith("Solution.AddFromTemplate"));
        }

        [Fact]
        public void ConfigurationsAreWrappedAsMakefileOrMSBuildConfigurations()
        {
            var solution = StandInSolution();
            var project = new VcxprojProjectWizard().CreateProject(solution, ProjectFixture.NewFolder(), "Conf.vcxproj", "", false, null);

            // Single() holds because the scripted project has only the Debug configuration.
            var make = Assert.IsAssignableFrom<IMakeConfiguration>(project.Configurations.Single());
            make.BuildCommand = "make all";
            // A null include path list is written as an empty IncludeSearchPath.
            make.IncludePaths = null;
            Assert.Equal("bin/Debug", make.ExpandMacros("bin/$(Configuration)"));
            Assert.Contains("VCNMakeTool.set_BuildCommandLine(make all)", log);
            Assert.Contains("VCNMakeTool.set_IncludeSearchPath()", log);

            var msbuild = make.ConvertToMSBuildConfiguration();
            msbuild.SetBasicSettings(false);
            Assert.Contains("Debug.set_ConfigurationType(typeApplication)", log);
            Assert.Contains("VCCLCompilerTool.set_Optimization(optimizeFull)", log);
            Assert.Contains("VCLinkerTool.set_GenerateDebugInformation(True)", log);
            // Rules.Item returns null for any rule other than CL, and the configuration turns that
            // into an ArgumentException.
            Assert.Throws<ArgumentException>(() => msbuild.GetCustomPropertyValue("NoSuchRule", "Name", false));
            // The value comes from the CL rule's GetUnevaluatedPropertyValue, so "$(Prefix)gcc" is
            // returned with the macro unexpanded.
            Assert.Equal("$(Prefix)gcc", msbuild.GetCustomPropertyValue("CL", "Compiler", true));
        }
    }
}
