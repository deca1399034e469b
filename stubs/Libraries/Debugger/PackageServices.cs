// Stands in for the extension's common package object (VisualGDB.VSPackage.VisualGDBPackageCommon) where the
// debugger integration calls it: IDE services, the Output window, the document manager and the advanced tool windows.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualGDB.VSPackage
{
	public partial class VisualGDBPackageCommon
	{
		/// <summary>The IDE's services by service type; the IDE (or a test playing it) registers them.</summary>
		public readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();

		public bool IsThisMainThread { get; set; } = true;

		public TI GetService<TS, TI>() where TI : class => Services.TryGetValue(typeof(TS), out var service) ? service as TI : null;

		public IVsOutputWindow VSOutputWindow => GetService<SVsOutputWindow, IVsOutputWindow>();

		public DocumentManager DocumentManager { get; } = new DocumentManager();

		public IFontsAndColorsReader FontsAndColorsReader { get; set; }

		public static void ReportMissingVCPPTools(string message, Exception exception)
		{
			Diagnostics2.Default2.LogException(exception, message + ". Please check that the C/C++ tools of the IDE are installed");
		}

		/// <summary>Shows one of the advanced tool windows (a WPF window of the IDE); there is none here.</summary>
		public TControl ShowAdvancedToolWindow<TControl, TWindow>(int resourceId) where TControl : class => null;
	}
}

namespace VisualGDB.VSPackage.OptionsPages
{
	[System.Runtime.InteropServices.Guid("0C6A5A43-8D0C-4E0A-8E85-5D38A6B4C101")]
	public partial class AdvancedBuildLogOptionsPage
	{
	}

	[System.Runtime.InteropServices.Guid("0C6A5A43-8D0C-4E0A-8E85-5D38A6B4C102")]
	public partial class EmbeddedOptionsPage
	{
	}
}

namespace VisualGDB.VSPackage.OptionsPages.CppLanguageService
{
	[System.Runtime.InteropServices.Guid("0C6A5A43-8D0C-4E0A-8E85-5D38A6B4C103")]
	public partial class CodeJumpsOptionsPage
	{
	}
}
