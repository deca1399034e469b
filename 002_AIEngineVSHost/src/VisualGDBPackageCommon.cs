using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualGDB.VSPackage
{
	/// <summary>
	/// The package that the IDE loads. InitializeAsync (VisualGDBPackageCommon.Host.cs) creates IdePackageHost with the
	/// DTE and the global services and calls its InitializeUi.
	/// </summary>
	[PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
	[ProvideAutoLoad(VSConstants.UICONTEXT.NoSolution_string, PackageAutoLoadFlags.BackgroundLoad)]
	[ProvideAutoLoad(VSConstants.UICONTEXT.SolutionExists_string, PackageAutoLoadFlags.BackgroundLoad)]
	[ProvideLanguageService(typeof(CompletionHost), CompletionHost.LanguageName, 0)]
	[ProvideService(typeof(CompletionHost), ServiceName = CompletionHost.LanguageName)]
	[ProvideLanguageExtension(typeof(CompletionHost), ".c")]
	[ProvideLanguageExtension(typeof(CompletionHost), ".cpp")]
	[ProvideLanguageExtension(typeof(CompletionHost), ".h")]
	[Guid(PackageGuidString)]
	[ProvideMenuResource("Menus.ctmenu", 1)]
	public partial class VisualGDBPackageCommon : AsyncPackage, PopupServices.IPackageImplementation, DravidorDevGUI.IShellEventSource
	{
		public const string PackageGuidString = "5b7a7f1e-6c1d-4f38-9d1a-3c0e2b8f4a61";

		static VisualGDBPackageCommon activeInstance;

		/// <summary>The loaded package; the IDE loads it when asked to (load) and it is not loaded yet.</summary>
		public static VisualGDBPackageCommon ProvideActiveInstance(bool load, IVsShell shell = null)
		{
			if (activeInstance == null && load && shell != null)
			{
				Guid guid = typeof(VisualGDBPackageCommon).GUID;
				shell.LoadPackage(ref guid, out _);
			}
			return activeInstance;
		}

		public DTE DTE { get; private set; }

		/// <summary>Set once the host and its tool windows are up.</summary>
		public bool Initialized { get; private set; }

		/// <summary>Services registered in place of the IDE's (by a test playing the IDE); the others come from the IDE.</summary>
		public readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();

		public bool IsThisMainThread => ThreadHelper.CheckAccess();

		public TI GetService<TS, TI>() where TI : class => Services.TryGetValue(typeof(TS), out var service) ? service as TI : GetService(typeof(TS)) as TI;

		public IVsOutputWindow VSOutputWindow => GetService<SVsOutputWindow, IVsOutputWindow>();

		public DocumentManager DocumentManager { get; } = new DocumentManager();

		public IFontsAndColorsReader FontsAndColorsReader { get; set; }

		public static void ReportMissingVCPPTools(string message, Exception exception)
		{
			Diagnostics2.Default2.LogException(exception, message + ". Please check that the C/C++ tools of the IDE are installed");
		}

		public CppLanguageService.CppLanguageServiceObject GetCppLanguageServiceInstance() => CppLanguageService.CppLanguageServiceObject.ActiveService;

		public ProjectLoadMonitor ProjectLoadMonitor { get; } = new ProjectLoadMonitor();

		/// <summary>Raised when the IDE closes the package.</summary>
		public event EventHandler Closing;

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Closing?.Invoke(this, EventArgs.Empty);
			base.Dispose(disposing);
		}

		public PopupServices.IDevelopmentEnvironment DTE_TryGetOrAttachIfNeeded() => DTE == null ? null : new DevelopmentEnvironment(DTE);

		/// <summary>Opens files in the IDE's editor through the DTE.</summary>
		class DevelopmentEnvironment : PopupServices.IDevelopmentEnvironment
		{
			readonly DTE m_DTE;

			public DevelopmentEnvironment(DTE dte)
			{
				m_DTE = dte;
			}

			public void OpenFileAndGoToLine(string file, int line, int column, SourceOpenMode mode)
			{
				m_DTE.ItemOperations.OpenFile(file);
				(m_DTE.ActiveDocument?.Selection as TextSelection)?.GotoLine(line, false);
			}
		}

		CompletionHost languageService;

		/// <summary>
		/// Starts the C/C++ code engine and makes it the one the package hands out, unless one is registered already: the
		/// engine answers with the package's services and project events, and the package's project tracker is its project
		/// manager. Then offers the editor the package's C/C++ language service.
		/// </summary>
		public void RegisterLanguageServices(DTE dte)
		{
			if (CppLanguageService.CppLanguageServiceObject.ActiveService == null)
			{
				var engine = new CppProjectEngine.CppEngineService();
				var service = new CppLanguageService.CppLanguageServiceObject { DTE = dte, InnerService = engine, InnerHost = new CppLanguageService.CodeEngineHost(engine), Package = this, ProjectLoadMonitor = ProjectLoadMonitor };
				CppLanguageService.CppLanguageServiceObject.ActiveService = service;
				var tracker = new ProjectTracker(service, dte, new zb2(), new xg4());
				service.ProjectManager = tracker;
				tracker.AddExistingProjects();
				Closing += (sender, e) => tracker.Dispose();
			}
			if (languageService != null)
				return;
			languageService = new CompletionHost();
			languageService.SetSite(this);
			((System.ComponentModel.Design.IServiceContainer)this).AddService(typeof(CompletionHost), languageService, true);
			Closing += (sender, e) => languageService.Dispose();
		}

		/// <summary>Checks out the licensed features and shows their welcome messages: the licence stand-ins grant none, so there is nothing to show.</summary>
		public void CheckoutFeaturesAndShowWelcomeMessages()
		{
		}

		/// <summary>
		/// The package's Fonts and Colors items (its editor formats) are declared by its registration and MEF parts; reading the
		/// text editor's items through the DTE makes the IDE create every declared item, so the storage has them.
		/// </summary>
		public void EnsureAllFontsAndColorsItemsExist(DTE dte)
		{
			var items = (FontsAndColorsItems)dte.get_Properties("FontsAndColors", "TextEditor").Item("FontsAndColorsItems").Object;
			Diagnostics2.Default2.Log("Text editor colour items: " + items.Count);
		}

		/// <summary>Shows one of the advanced tool windows (a WPF window of the IDE) and returns its control.</summary>
		public TControl ShowAdvancedToolWindow<TControl, TWindow>(int resourceId) where TControl : class
		{
			var pane = FindToolWindow(typeof(TWindow), resourceId, true);
			(pane?.Frame as IVsWindowFrame)?.Show();
			return pane?.Content as TControl;
		}
	}
}

namespace VisualGDB.VSPackage.OptionsPages
{
	[Guid("0C6A5A43-8D0C-4E0A-8E85-5D38A6B4C101")]
	public partial class AdvancedBuildLogOptionsPage
	{
	}

	[Guid("0C6A5A43-8D0C-4E0A-8E85-5D38A6B4C102")]
	public partial class EmbeddedOptionsPage
	{
	}
}

namespace VisualGDB.VSPackage.OptionsPages.CppLanguageService
{
	[Guid("0C6A5A43-8D0C-4E0A-8E85-5D38A6B4C103")]
	public partial class CodeJumpsOptionsPage
	{
	}
}
