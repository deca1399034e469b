/*
 * Connects the AI coding engine to the C/C++ language service inside Visual Studio. It answers
 * requests for semantic outlines, changeset sources, actionable errors and document bindings by
 * querying the language service, the editor adapters and the shell's open documents. The
 * constructor wires the shared services and throws if the language service or a required editor
 * component is missing, then registers with the text view listener so that views created later can
 * be matched to documents bound before they opened. Build-log entries update the snapshot read by
 * GetBuildErrorsItem, and project save or reload raises Changed.
 */
using CppLanguageService;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using AIEngineVSHost;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations;
using Dravidor.GUI.Portable.Theming;
using Dravidor.ObjectSystem.Keyboard;
using DravidorAICodingEngine.GUI.DialogWindows.AgreementDialog;
using DravidorAICodingEngine.GUI.Models.PromptEditor;
using DravidorAICodingEngine.Settings;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Parsing.BuildLog;
using DravidorDevTools.Parsing.SemanticOutline;
using VisualGDB;
using VisualGDB.VSPackage;

public class ClangLanguageProvider : LanguageProviderBase
{
	public readonly VisualGDBPackageCommon VisualGDBPackage;
	public readonly EnvDTE.DTE Dte;
	private readonly IdePackageHost _Plugin;
	internal readonly CppLanguageServiceObject CppService;
	public readonly ServiceProvider ServiceProvider;
	public readonly IVsEditorAdaptersFactoryService EditorAdaptersFactory;
	public readonly ITextUndoHistoryRegistry UndoHistoryRegistry;
	public readonly IComponentModel ComponentModel;
	internal readonly ChangesetAdornmentTagger ChangesetAdornment;
	public const string LastBuildLabel = "last build";
	private readonly IEnumColorManager _ThemeManager;
	private BuildLogSnapshot _LastBuild;
	private BackgroundScanItem _BackgroundScanIssues;
	/// <summary>
	/// Bindings created while their file had no open view, keyed by full path with case ignored;
	/// entries are removed only by RemoveDocumentBinding.
	/// </summary>
	private Dictionary<string, UndoableDocument> _PendingDocuments = new Dictionary<string, UndoableDocument>(StringComparer.OrdinalIgnoreCase);

	internal ClangLanguageProvider(VisualGDBPackageCommon aPackage, IdePackageHost aPlugin)
	{
		_Plugin = aPlugin;
		_BackgroundScanIssues = new BackgroundScanItem(this);
		CppService = aPackage.GetCppLanguageServiceInstance();
		// Built from the DTE's OLE service provider and used by every VsShellUtilities call below.
		ServiceProvider = new Microsoft.VisualStudio.Shell.ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)aPlugin.Dte);
		// Checked before any service is queried, so a provider is never constructed without a
		// running language service.
		if (CppService?.InnerHost == null)
			throw new Exception("Clang Language Service is not running");
		_ThemeManager = new DefaultColorManager();
		VisualGDBPackage = aPackage;
		Dte = aPlugin.Dte;

		// All editor services below come from the component model obtained through the language
		// service.
		ComponentModel = CppService.GetService<SComponentModel, IComponentModel>();

		EditorAdaptersFactory = ComponentModel.GetService<IVsEditorAdaptersFactoryService>()
			?? throw new Exception("Failed to query IVsEditorAdaptersFactoryService");
		UndoHistoryRegistry = ComponentModel.GetService<ITextUndoHistoryRegistry>();

		var listener = ComponentModel.GetService<TextViewListener>();
		if (listener == null)
			throw new Exception("Missing TextView listener");
		ChangesetAdornment = ComponentModel.GetService<ChangesetAdornmentTagger>() ?? throw new Exception("Missing changeset adorner");
		listener.SetHost(this);
		ChangesetAdornment.ReviewPreferences = ((ServiceLocator)PopupServices.GetServiceLocator()).GetPreferences<ChangeReviewPreferences>();

		CppService.ServiceWrapper.KeyPress += CppService_KeyPress;
		aPackage.ProjectLoadMonitor.OnSaved += ProjectLoadMonitor_OnSaved;
		aPackage.ProjectLoadMonitor.OnReloaded += ProjectLoadMonitor_OnReloaded;
	}

	private void CppService_KeyPress(object aSender, KeyPressEventArgs aArgs)
	{
		// Only Insert acts, opening the active document in the chat tool window when a chat host
		// and window exist.
		if (aArgs.Key == PortableKeyCode.Insert)
			_Plugin.ChatHost?.ChatToolWindow()?.OpenCheckedOutActiveDocument();
	}

	/// <summary>
	/// Re-queried on each read, so it is null while the language service or its inner service is
	/// unavailable.
	/// </summary>
	public CppLanguageSessionWrapper CppSession => VisualGDBPackage.GetCppLanguageServiceInstance()?.InnerService?.GetSessionWrapper();

	public ICodeAnnotationPresenterFactoryCollection CodeAnnotationPresenters => CppService.InnerService.GetCodeAnnotationFactories();

	public IEnumColorManager ColorManager => _ThemeManager;

	public string DisplayText => throw new NotSupportedException();

	public event EventHandler Changed;

	public IChangesetSource CreateChangesetSource(ChangesetQuery aQuery)
	{
		return new SymbolSearchProvider(this, aQuery);
	}

	public DocumentEditor CreateDocumentEditor(string aPath)
	{
		throw new NotSupportedException();
	}

	public LanguageDescriptor[] GetLanguages()
	{
		return new[] { new LanguageDescriptor("cpp", "C/C++") };
	}

	public AgreementSummary EvaluationAgreement
	{
		get
		{
			return new AgreementSummary()
			{
				Title = "Evaluation Model Access",
				URL = "https://models.example/ai/models/terms.xml",
			};
		}
	}

	internal FileSymbolIndex ActiveState { get; set; }

	public void NotifyOpened(DocumentOpenedInfo aInfo)
	{
	}

	public void PublishChanges(ChangedFile[] aFiles, ChangeProgress[] aProgress, OperationContext aFinishCallback)
	{
		// Sessionless files are dropped and the rest are notified per GroupID, e.g. GroupIDs 1, 1,
		// 2 give two notifications. Abort is checked before each group, so cancellation stops
		// between groups, not inside one.
		foreach (var msgGroup in aFiles.Where(m => !m.IsSessionless()).GroupBy(m => m.GroupID))
		{
			if (aFinishCallback != null && aFinishCallback.IsAborted())
				return;
			new ChangesetNotifier(CppService.InnerService).Notify(msgGroup.ToArray(), aProgress, aFinishCallback);
		}
	}

	public ISemanticDocument GetSemanticOutline(DocumentPath aPath, bool aForceReparse, DocumentPath aContextPath)
	{
		// The owning project, which may be null for files outside any project, is refreshed before
		// any text is read.
		CodeProject project = CppService.InnerHost.FindProjectForSourceFile(aPath.ToFullPath());
		project?.RefreshState();
		string fn = aPath.ToFullPath();
		ProjectFile file = null;
		SourceText text = null;
		IVsUIHierarchy hierarchy;
		uint itemId;
		IVsWindowFrame windowFrame;
		// For an open document the editor buffer is preferred over disk so unsaved edits are
		// included; the ProjectFile comes from the code window's presenter model when the buffer
		// has one.
		if (VsShellUtilities.IsDocumentOpen(ServiceProvider, fn, Guid.Empty, out hierarchy, out itemId, out windowFrame))
		{
			IVsTextView textView = VsShellUtilities.GetTextView(windowFrame);
			IVsTextLines lines = null;
			if (textView != null)
				textView.GetBuffer(out lines);
			var source = new PropertyStore(lines).GetValue(typeof(CodeWindowSource)) as CodeWindowSource;
			if (source != null)
				file = source.Presenter?.Model?.SemanticObject as ProjectFile;
			string content = lines != null ? SpanConverter.GetRangeContents(lines, SourceRange.EntireDocument, false) : null;
			if (content != null)
				text = new SourceText(content);
		}
		var request = new SourceDocumentRequest(aPath, file, aContextPath);
		// Fallback order is open buffer, then the project's source text, then the file on disk.
		if (text == null)
			text = project?.GetSourceText(fn) ?? new SourceText(File.ReadAllText(fn));
		// Null when no ProjectFile was found through the open editor.
		WrappedSemanticOutline outline = file?.GetWrappedOutline();
		return new SemanticOutlineProvider(request, CppService.InnerService.OutlineProvider, text, project, outline);
	}

	internal ChangesetView GetDocumentBinding(DocumentPath aPath, ChangeReviewContext aContext, AnnotationSettings aSettings)
	{
		string fn = aPath.ToFullPath();
		IWpfTextView textView = null;
		IVsUIHierarchy hierarchy;
		uint itemId;
		IVsWindowFrame windowFrame;
		// A binding gets a view only if the document is already open; otherwise it waits in
		// _PendingDocuments until OnTextViewCreated sees a view for the same path.
		if (VsShellUtilities.IsDocumentOpen(ServiceProvider, fn, Guid.Empty, out hierarchy, out itemId, out windowFrame))
		{
			IVsTextView textViewCurrent = VsShellUtilities.GetTextView(windowFrame);
			textView = EditorAdaptersFactory.GetWpfTextView(textViewCurrent);
		}
		var doc = new UndoableDocument(this, aPath, aContext, aSettings, textView);
		if (textView == null)
			_PendingDocuments[fn] = doc;
		return doc;
	}

	internal void RemoveDocumentBinding(DocumentPath aPath)
	{
		_PendingDocuments.Remove(aPath.ToFullPath());
	}

	internal void OnTextViewCreated(IWpfTextView textView)
	{
		// Views whose buffer has no ITextDocument or whose path has no pending binding are
		// ignored; a matched binding stays in the dictionary after its view is attached.
		if (textView.TextBuffer.Properties.TryGetProperty<ITextDocument>(typeof(ITextDocument), out var td)) {
			var path = td?.FilePath;
			if (path != null && _PendingDocuments.TryGetValue(path, out var val))
				val.SetTextView(textView);
		}
	}

	public IWpfTextView OpenTextView(DocumentPath aPath)
	{
		var fn = aPath.ToFullPath();
		IVsUIHierarchy hierarchy;
		uint itemId;
		IVsWindowFrame windowFrame;
		// Opens the document through the shell and converts its native text view to the WPF view
		// through the editor adapters.
		VsShellUtilities.OpenDocument(ServiceProvider, fn, Guid.Empty, out hierarchy, out itemId, out windowFrame);
		IVsTextView textViewCurrent = VsShellUtilities.GetTextView(windowFrame);
		return EditorAdaptersFactory.GetWpfTextView(textViewCurrent);
	}

	public IOutlinePresenter CreateOutlinePresenter(RootedSemanticOutlineNode aNode, OutlineOptions aOptions)
	{
		// A null node yields a presenter positioned at SourceCoordinates.Invalid.
		return new SemanticOutlineTagger(this, aNode?.PrimaryLocation ?? SourceCoordinates.Invalid, aOptions);
	}

	public CodeTrimmingSettings CreateTrimmingSettings(ReviewPreferenceSource<AIEditingPreferences> anEditingSettings)
	{
		VisualGDBSettings vs = PopupServices.SettingsSource.GetSettings();
		// Excluded symbols are a semicolon-separated list, e.g. "foo;bar" gives two specifiers; a
		// null setting leaves IgnoredSymbolSpecifiers null.
		return new CodeTrimmingSettings
		{
			SnippetSizeLimit = vs.AI.CodeSizeLimitPerRequest,
			IgnoredSymbolSpecifiers = vs.AI.ExcludedSymbols?.Split(new char[] { ';' }),
			IgnoreSymbolsFromSystemDirectories = anEditingSettings.GetValue().SkipWellKnownFiles,
		};
	}

	public void HandleReviewEvent(ReviewEventKind aNewMode)
	{
		// Query is reported as opening the agent; every other event kind is reported as
		// completion.
		if (aNewMode == ReviewEventKind.Query)
		{
			Telemetry.Report(Telemetry.TelemetryEvent.IntellisenseAgentOpened);
			return;
		}
		Telemetry.Report(Telemetry.TelemetryEvent.IntellisenseAgentCompleted);
	}

	public ActionableItem[] GetActionableItems(ActionRequest aRequest, DocumentPath aSourcePath)
	{
		List<ActionableItem> items = new List<ActionableItem>();
		// Last-build errors are offered only for non-historical requests.
		if (!aRequest.IsHistorical)
		{
			var buildErrors = GetBuildErrorsItem();
			if (buildErrors != null)
				items.Add(buildErrors);
		}
		try
		{
			// Stops at the first project file matching the source path and adds the background
			// scan item only if that file has at least one error change; any exception is logged
			// and the items gathered so far are still returned.
			foreach (var file in CppService.InnerService.GetProjectSnapshots().SelectMany(p => p.GetFiles()))
			{
				if (PathUtil.IsSameFile(file.FilePath, aSourcePath.FullPath))
				{
					if (BackgroundScanItem.GetActionableReferences(file).Length == 0)
						break;
					items.Add(_BackgroundScanIssues);
					break;
				}
			}
		}
		catch (Exception ex)
		{
			CppService.InnerService.LogInternalException(ex, "failed to compute actionable errors");
		}
		return items.ToArray();
	}

	public ActionableItem GetBuildErrorsItem()
	{
		// Null until a build-category entry arrives. Only errors and warnings count, e.g. 3
		// errors, 2 warnings and 10 info messages give one item with 5 references; with none, null
		// is returned.
		var messages = ((BuildOutput)_LastBuild)?.AllMessages;
		var errorsAndWarnings = messages?.ArrayWhere(w => w.Record.Type == ParsedBuildMessageType.Error || w.Record.Type == ParsedBuildMessageType.Warning);
		if (errorsAndWarnings?.Length > 0)
			return new ErrorActionItem(LastBuildLabel, errorsAndWarnings.ArraySelect(m => m.Record.GetActionableReference()));
		return null;
	}

	public void OnBuildLogEntry(BuildLog.BuildLogEntry aEntry)
	{
		// Only build-category entries that carry a Build replace the snapshot.
		if (aEntry.Category.GetValueOrDefault() == BuildLogCategory.Build)
			if (aEntry.Build != null)
				_LastBuild = aEntry.Build;
	}

	private void ProjectLoadMonitor_OnSaved()
	{
		Changed?.Invoke(this, EventArgs.Empty);
	}

	private void ProjectLoadMonitor_OnReloaded()
	{
		Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Colours prompt tag tokens blue and returns null for all other tokens; Generation stays 0.
	/// </summary>
	private class DefaultColorManager : IEnumColorManager
	{
		public int Generation => 0;

		public Color? GetTokenColor(object aToken)
		{
			if (aToken is PromptTagType)
				return Colors.Blue;
			return null;
		}
	}

	private class BackgroundScanItem : ActionableItem
	{
		private ClangLanguageProvider _Provider;

		public BackgroundScanItem(ClangLanguageProvider aProvider)
		{
			_Provider = aProvider;
		}

		public string Title => "background scan";

		public override string ToString()
		{
			return Title;
		}

		/// <summary>
		/// Rescans every project file on each read; a file whose parse throws is skipped, so one
		/// failing file does not empty the list.
		/// </summary>
		public ActionableReference[] ActionableReferences
		{
			get
			{
				List<ActionableReference> references = new List<ActionableReference>();
				foreach (var file in _Provider.CppService.InnerService.GetProjectSnapshots().SelectMany(p => p.GetFiles()))
				{
					try
					{
						references.AddRange(GetActionableReferences(file));
					}
					catch { }
				}
				return references.ToArray();
			}
		}

		public bool IsBlocking => false;

		public static ActionableReference[] GetActionableReferences(ProjectFile aFile)
		{
			// The parse scope is disposed when the using block ends; only changes whose target is
			// an error in this same file are kept, so errors reported against other files are
			// dropped.
			using (ParseSession.ParseScopeHandle scope = aFile.OpenParseScope(false, false))
			{
				return DataExtensions.EnsureNotNull(scope?.GetModel()?.Changes?.Items)
					.ArrayWhere(c => c.Target.Kind == MatchKind.Error && PathUtil.IsSameFile(c.Target.FilePath, aFile.FilePath))
					.ArraySelect(c => c.ToActionableReference());
			}
		}
	}
}
