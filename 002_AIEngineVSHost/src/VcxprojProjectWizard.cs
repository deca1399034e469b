/*
 * Creates a Visual C++ project by choosing a .vcxproj template, adding it to the solution through
 * Solution.AddFromTemplate, adding standard file filters and wrapping the result in a
 * VcxprojProject. When importing, the template is the package's version-specific one. Otherwise it
 * is the package's NMake template if present, and failing that a default.vcxproj searched for
 * under the IDE directory and beside this assembly. A missing template or a COM failure is
 * reported through ReportMissingVCPPTools and ends in OperationCanceledException. ResolveProject
 * wraps existing projects the same way.
 */
using EnvDTE;
using Microsoft.VisualStudio.VCProjectEngine;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using VisualGDB;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.VSPackage;

/// <summary>
/// Creates Visual C++ projects from the default.vcxproj templates.
/// </summary>
public class VcxprojProjectWizard : genericVCProject, IProjectResolver
{
    public string Extension => "vcxproj";

    /// <summary>
    /// Adds a named filter whose Filter property holds a semicolon-separated extension list.
    /// </summary>
    static VCFilter AddFilter(VCProject project, string name, string filterExtensions)
    {
        var filter = (VCFilter)project.AddFilter(name);
        filter.Filter = filterExtensions;
        return filter;
    }

    public IVCProject CreateProject(Solution solution, string vcProjectRootDirectory, string projectName, string ideDirectory, bool shouldAddToWSStore, VisualGDBJsonProjectImportReport importReport)
    {
        string actualProjectFile = null;
        bool isNmake = false;

        if (importReport != null)     //Import is requested. Prefer custom project files.
        {
            // The version-specific template is used without checking that it exists, so the
            // fallback search below is skipped.
            actualProjectFile = Path.Combine(Path.GetDirectoryName(PopupServices.GetPackageDirectory()),
                string.Format(@"ProjectTemplates\vs{0}.vcxproj", PopupServices.PackageHelper.GetVSVersion()));
        }
        else   //Prefer NMake hybrid projects
        {
            string nmakeProject = Path.Combine(Path.GetDirectoryName(PopupServices.GetPackageDirectory()),
                string.Format(@"ProjectTemplates\vs{0}-NMake.vcxproj", PopupServices.PackageHelper.GetVSVersion()));

            if (File.Exists(nmakeProject))
            {
                actualProjectFile = nmakeProject;
                // isNmake later keeps the configurations' type from being reset.
                isNmake = true;
            }
        }

        if(actualProjectFile == null)   //Fallback
        {
            // This is plain string concatenation, so ideDirectory must end with a path separator;
            // this candidate lies two levels above it.
            actualProjectFile = ideDirectory + @"..\..\VC\VCWizards\default." + Extension;

            if (!File.Exists(actualProjectFile))
            {
                // Tried in order: the VCWizards folder under ideDirectory itself, then
                // default.vcxproj beside this assembly. The first existing file wins.
                foreach (var candidate in new[] { ideDirectory + @"VC\VCWizards\default." + Extension, 
                    Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "default.vcxproj") })
                    if (File.Exists(candidate))
                    {
                        actualProjectFile = candidate;
                        break;
                    }

                // If no candidate existed, actualProjectFile still holds the first path, and that
                // is the one reported.
                if (!File.Exists(actualProjectFile))
                {
                    Diagnostics2.Log.WriteLine("Missing " + actualProjectFile);
                    VisualGDBPackageCommon.ReportMissingVCPPTools($"Failed to create a project from {actualProjectFile} ({actualProjectFile} does not exist)", null);
                    throw new OperationCanceledException();
                }
            }   
        }

        Project project;

        try
        {
            string destinationFolder = Path.Combine(vcProjectRootDirectory, Path.GetFileNameWithoutExtension(projectName));
            // An existing subdirectory named after the project blocks creation. An empty one may
            // be deleted after asking the user, and if the user declines, creation is still
            // attempted. A non-empty one raises a plain Exception, which the COMException handler
            // does not catch.
            if (Directory.Exists(destinationFolder))
            {
                string error = "Visual Studio will not be able to create a project in " + vcProjectRootDirectory + " because it already has a '" + Path.GetFileNameWithoutExtension(projectName) + "' subdirectory.";
                if (Directory.GetFiles(destinationFolder).Length == 0 && Directory.GetDirectories(destinationFolder).Length == 0)
                {
                    if (ErrorReporter.AskUserYesNo(error + "\nDo you want to delete " + destinationFolder + "?"))
                        Directory.Delete(destinationFolder);
                }
                else
                    throw new Exception(error);
            }
            project = solution.AddFromTemplate(actualProjectFile, vcProjectRootDirectory, projectName, shouldAddToWSStore);
        }
        catch(COMException e)
        {
            VisualGDBPackageCommon.ReportMissingVCPPTools($"Failed to create a project from {actualProjectFile}", e);
            throw new OperationCanceledException();
        }

        if (project == null)
            return null;

        // This is a hard cast, so an Object of another type throws, while a null Object returns
        // null.
        var vcProject = (VCProject)project.Object;
        if (vcProject == null)
            return null;

        AddFilter(vcProject, @"Source files", @"cpp;c;cc;cxx;def;odl;idl;hpj;bat;asm;asmx");
        AddFilter(vcProject, @"Header files", @"h;hpp;hxx;hm;inl;inc;xsd");
        AddFilter(vcProject, @"Resource files", @"rc;ico;cur;bmp;dlg;rc2;rct;bin;rgs;gif;jpg;jpeg;jpe;resx;tiff;tif;png;wav");

        // For a fresh non-NMake project, every configuration's type is set to typeUnknown.
        if (importReport == null && !isNmake)   //When importing a project, we cannot reset the project type!
            foreach (VCConfiguration config in (IVCCollection)vcProject.Configurations)
                config.ConfigurationType = ConfigurationTypes.typeUnknown;
        return new VcxprojProject(solution, vcProject, project.FullName);
    }

    internal static VcxprojProject WrapProject(Solution solution, Project project)
    {
        // Unlike CreateProject, this uses as, so a project that is not Visual C++ gives null
        // instead of throwing.
        VCProject vcProject = project.Object as VCProject;
        if (vcProject == null)
            return null;
        return new VcxprojProject(solution, vcProject, project.FullName);
    }

    public IVCProject ResolveProject(Solution solution, Project project)
    {
        return WrapProject(solution, project);
    }
}
