// Stand-in for the AI coding engine's contracts with its language providers (global namespace, DravidorAICodingEngine.*):
// what a provider is asked for (outlines, searches, review documents, actionable items) and the settings it reads.
using System;
using System.Collections.Generic;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations;
using Dravidor.GUI.Portable.Theming;
using DravidorAICodingEngine.GUI.DialogWindows.AgreementDialog;
using DravidorAICodingEngine.Settings;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Parsing.SemanticOutline;

/// <summary>A language's services as the AI engine calls them.</summary>
public partial interface LanguageProviderBase
{
    ICodeAnnotationPresenterFactoryCollection CodeAnnotationPresenters { get; }
    IEnumColorManager ColorManager { get; }
    string DisplayText { get; }
    event EventHandler Changed;
    IChangesetSource CreateChangesetSource(ChangesetQuery query);
    DocumentEditor CreateDocumentEditor(string path);
    LanguageDescriptor[] GetLanguages();
    AgreementSummary EvaluationAgreement { get; }
    void NotifyOpened(DocumentOpenedInfo info);
    void PublishChanges(ChangedFile[] files, ChangeProgress[] progress, OperationContext finishCallback);
    ISemanticDocument GetSemanticOutline(DocumentPath path, bool forceReparse, DocumentPath contextPath);
    IOutlinePresenter CreateOutlinePresenter(RootedSemanticOutlineNode node, OutlineOptions options);
    CodeTrimmingSettings CreateTrimmingSettings(ReviewPreferenceSource<AIEditingPreferences> editingSettings);
    void HandleReviewEvent(ReviewEventKind mode);
    ActionableItem[] GetActionableItems(ActionRequest request, DocumentPath sourcePath);
}

public partial class LanguageDescriptor
{
    public LanguageDescriptor(string id, string name)
    {
    }
}

public partial class DocumentEditor
{
}

public partial class DocumentOpenedInfo
{
}

/// <summary>A file the assistant changed; files of one group are announced together.</summary>
public partial class ChangedFile
{
    public int GroupID;
    public bool Sessionless;

    public bool IsSessionless() => Sessionless;
}

public partial class ChangeProgress
{
}

/// <summary>Announces changed files to the code engine, which reparses them.</summary>
public partial class ChangesetNotifier
{
    readonly CppProjectEngine.CppEngineService _Engine;

    public ChangesetNotifier(CppProjectEngine.CppEngineService engine)
    {
        _Engine = engine;
    }

    public void Notify(ChangedFile[] files, ChangeProgress[] progress, OperationContext context) => _Engine.ChangedFiles.AddRange(files);
}

public enum ReviewEventKind
{
    Query,
    Completed,
}

public partial class ActionRequest
{
    public bool IsHistorical;
}

/// <summary>A place the assistant can be pointed at.</summary>
public partial class ActionableReference
{
}

public partial interface ActionableItem
{
    string Title { get; }
    ActionableReference[] ActionableReferences { get; }
    bool IsBlocking { get; }
}

public partial class ErrorActionItem : ActionableItem
{
    public ErrorActionItem(string title, ActionableReference[] references)
    {
        Title = title;
        ActionableReferences = references;
    }

    public string Title { get; }
    public ActionableReference[] ActionableReferences { get; }
    public bool IsBlocking => false;

    public override string ToString() => Title;
}

/// <summary>Plain stand-in for the product's usage telemetry: nothing is sent.</summary>
public static partial class Telemetry
{
    public enum TelemetryEvent
    {
        IntellisenseAgentOpened,
        IntellisenseAgentCompleted,
    }

    public static void Report(TelemetryEvent e)
    {
    }
}

namespace Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations
{
    public partial interface ICodeAnnotationPresenterFactoryCollection
    {
    }
}

namespace Dravidor.GUI.Portable.Theming
{
    public partial interface IEnumColorManager
    {
        int Generation { get; }
        System.Windows.Media.Color? GetTokenColor(object token);
    }
}

namespace DravidorAICodingEngine.GUI.DialogWindows.AgreementDialog
{
    public partial class AgreementSummary
    {
        public string Title, URL;
    }
}

namespace DravidorAICodingEngine.GUI.Models.PromptEditor
{
    /// <summary>A tag in the prompt editor.</summary>
    public partial class PromptTagType
    {
    }
}

namespace DravidorAICodingEngine.Settings
{
    public partial class AIEditingPreferences
    {
        public bool SkipWellKnownFiles;
    }

    public partial class CodeTrimmingSettings
    {
        public int SnippetSizeLimit;
        public string[] IgnoredSymbolSpecifiers;
        public bool IgnoreSymbolsFromSystemDirectories;
    }
}

namespace DravidorDevTools.Parsing.SemanticOutline
{
    /// <summary>An outline node with where it stands in its file.</summary>
    public partial class RootedSemanticOutlineNode
    {
        public SourceCoordinates PrimaryLocation;
    }
}

namespace DravidorDevTools.Parsing.BuildLog
{
    public enum BuildLogCategory
    {
        Build,
        Other,
    }

    public enum ParsedBuildMessageType
    {
        Error,
        Warning,
        Message,
    }

    public partial class BuildLogSnapshot
    {
    }

    /// <summary>A build's parsed messages.</summary>
    public partial class BuildOutput : BuildLogSnapshot
    {
        public BuildMessage[] AllMessages;
    }

    public partial class BuildMessage
    {
        public BuildRecord Record;
    }

    public partial class BuildRecord
    {
        public ParsedBuildMessageType Type;

        public ActionableReference GetActionableReference() => new ActionableReference();
    }
}

/// <summary>The build log of the IDE: its entries as they come.</summary>
public partial class BuildLog
{
    public partial class BuildLogEntry
    {
        public DravidorDevTools.Parsing.BuildLog.BuildLogCategory? Category;
        public DravidorDevTools.Parsing.BuildLog.BuildLogSnapshot Build;
    }
}
