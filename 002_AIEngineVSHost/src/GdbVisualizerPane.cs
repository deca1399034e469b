/*
 * Declares, with no method bodies, the enums, value structs, delegates and interfaces that other
 * code implements and consumes. Several types cross a COM boundary. The two info structs marshal
 * their strings as BSTRs, the [PreserveSig] interfaces hand back raw HRESULT ints, and HResultCode
 * spells out code values as unsigned numbers. The other interfaces connect through their
 * signatures: ILanguageService creates a LanguageService for a SourceDocument through
 * CreateSourceFileExtension and exposes an ICodeParser whose ParseFile receives an IParseContext.
 * The Tokenizer types carry a ref state from one call to the next. Beyond what these signatures
 * require, nothing here sets a call order.
 */
using CppProjectEngine.Interfaces;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.VCProjectEngine;
using Dravidor.LanguageServices.Interfaces;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using DravidorDevTools.Editor.Coordinates;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using VisualGDB;
using VisualGDB.Interfaces.Plugins;

/// <summary>
/// These values are what LanguageService.CanExecute and Execute receive to pick a command;
/// default(CommandKind) is MetadataGoto because it is 0.
/// </summary>
public enum CommandKind
{
    MetadataGoto = 0,
    ContextAction = 1,
    Rename = 2,
    FuncFinder = 3,
}

/// <summary>
/// ItemKind is the Kind field of both info structs; as an int-based enum it marshals as a 4-byte
/// integer, and a zeroed struct reads Kind0.
/// </summary>
public enum ItemKind
{
    Kind0 = 0,
    Kind1 = 1,
    Kind2 = 2,
    Kind3 = 3,
    Kind4 = 4,
    Kind5 = 5,
}

/// <summary>
/// Because the delegate declares showMessage = true, code invoking an instance may pass only the
/// exception; the compiler inserts true at that call site from this declaration.
/// </summary>
public delegate void ErrorReportedHandler(Exception exception, bool showMessage = true);

internal interface IProjectFileSource : IdeProjectInfo, ProjectModel
{
    IEnumerable<VCFile> Files { get; }

    VCProject Project { get; }

    /// <summary>
    /// The caller owns the returned IDisposable; a using block disposes it when the scope exits,
    /// even when an exception is thrown.
    /// </summary>
    IDisposable CreateSuspension();
}

/// <summary>
/// Under C#'s default sequential layout, fields keep declaration order, and the interop marshaler
/// follows it when this struct goes out through IComStatusHandler.GetStatus; reordering or retyping
/// a field changes the layout the native side reads.
/// </summary>
public struct ProjectItemInfo
{
    /// <summary>
    /// SymbolFlags is int-based, so this field takes 4 bytes; its Unknown member is -1, with all
    /// bits set.
    /// </summary>
    public SymbolFlags Flags;
    public uint Id;
    public uint ParentId;
    public uint Revision;
    /// <summary>
    /// Each BStr field is marshaled as a length-prefixed BSTR; a null string travels as a null
    /// pointer, and under COM rules strings returned through an out parameter belong to the
    /// receiver, which frees them.
    /// </summary>
    [MarshalAs(UnmanagedType.BStr)]
    public string FilePath;
    [MarshalAs(UnmanagedType.BStr)]
    public string DisplayName;
    [MarshalAs(UnmanagedType.BStr)]
    public string Owner;
    [MarshalAs(UnmanagedType.BStr)]
    public string Culture;
    public uint Size;
    public ItemKind Kind;
}

/// <summary>
/// Deriving from CommandHost means an implementer carries two CommandState properties, Editor from
/// the base and Document here, and two events, Changed and Saved.
/// </summary>
internal interface ExtraCommandHost : CommandHost
{
    void OnDocumentChanged();

    CommandState Document { get; }

    event EventHandler Saved;
}

public interface ICodeParser
{
    ParseResult ParseFile(IParseContext context, bool isBackground);
}

internal interface IProjectEngineHost
{
    ILanguageService Settings { get; }

    void OnIdle(bool periodic);

    bool HandleMessage(IntPtr message);

    EditorEnvironment Environment { get; }

    string GetFilePath(IVsTextLines buffer);

    void ApplyParseOptions(ParseOptions options);

    IOpenedSourceFileEditor OpenFile(string path, SourceRange range, bool activate = true, bool preview = false);

    bool IsDebugging { get; }

    object GetService(Type serviceType);

    ExpansionContext Expansions { get; }

    ILanguageServiceImageList ImageList { get; }

    object GetProperty(string name);

    void UpdateCommentTasks(string filePath, CommentBasedTaskCollection[] tasks);

    EditorPreferences Preferences { get; }

    HostOptions Options { get; }

    SourceDocument[] OpenDocuments { get; }
}

/// <summary>
/// InterfaceIsIUnknown gives a vtable of the three IUnknown slots followed by GetStatus, with no
/// IDispatch; the Guid is the identity QueryInterface matches, so changing it stops existing
/// callers from finding the interface.
/// </summary>
[ComVisible(true)]
[Guid("8FD7F3BB-C09E-4c0c-830F-114FFA8BF4F8")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IComStatusHandler
{
    /// <summary>
    /// PreserveSig keeps the int return as the raw HRESULT, so a failure code comes back as a value
    /// rather than being turned into a managed exception.
    /// </summary>
    [PreserveSig]
    int GetStatus(uint id, out ProjectItemInfo info);
}

public interface IProjectResolver
{
    IVCProject ResolveProject(EnvDTE.Solution solution, EnvDTE.Project project);
}

internal interface UIContextListener
{
    bool IsEnabled { get; set; }
}

internal interface ExpressionResolver : ILanguageService, IDisposable, ITrackingListener
{
    /// <summary>
    /// Following the Try pattern, the bool says whether start and end hold a usable range; as out
    /// parameters they must still be assigned on every return path, including when false is
    /// returned.
    /// </summary>
    bool TryGetFullExpression(string text, int position, out int start, out int end);
}

/// <summary>
/// With [Flags], members combine bitwise: HideInitially | Persistent is 8 + 16 = 24, and ToString
/// on 24 prints both names separated by a comma.
/// </summary>
[Flags]
public enum ToolWindowOptions
{
    None = 0,
    Bit0 = 1,
    Bit1 = 2,
    ShownDuringInitialization = 4,
    HideInitially = 8,
    Persistent = 16,
    KeyboardInput = 32,
    MultiInstance = 64,
}

/// <summary>
/// The first ten fields repeat ProjectItemInfo's types in the same order, so under sequential
/// layout the leading part has the same shape; Timestamp, Attributes and Order follow. The two
/// structs are still distinct types, and neither converts to the other.
/// </summary>
public struct ProjectFileInfo
{
    public SymbolFlags Flags;
    public uint Id;
    public uint ParentId;
    public uint Revision;
    [MarshalAs(UnmanagedType.BStr)]
    public string FilePath;
    [MarshalAs(UnmanagedType.BStr)]
    public string DisplayName;
    [MarshalAs(UnmanagedType.BStr)]
    public string Owner;
    [MarshalAs(UnmanagedType.BStr)]
    public string Culture;
    public uint Size;
    public ItemKind Kind;
    /// <summary>
    /// Four 4-byte fields, four BSTR pointers, then Size and Kind put Timestamp at offset 40 with
    /// 4-byte pointers or 56 with 8-byte pointers, an 8-byte boundary either way, so no padding
    /// comes before it.
    /// </summary>
    public ulong Timestamp;
    public uint Attributes;
    public int Order;
}

/// <summary>
/// Several values carry two names, for example 0 as Kind0 and Kind0Alias. A switch cannot list both
/// as case labels because they are the same constant, and ToString or Enum.GetName for such a value
/// returns one of the two names with no guaranteed choice.
/// </summary>
public enum ElementKind
{
    Kind0 = 0,
    Kind0Alias = 0,
    Kind1 = 1,
    Kind1Alias = 1,
    Kind2 = 2,
    Kind2Alias = 2,
    Kind3 = 3,
    Kind4 = 4,
    Kind5 = 5,
    Kind6 = 6,
    Kind7 = 7,
    Kind8 = 8,
    Kind9 = 9,
    Kind10 = 10,
    Kind11 = 11,
    Kind12 = 12,
    Kind13 = 13,
    Kind14 = 14,
    Kind15 = 15,
    Kind16 = 16,
    Kind17 = 17,
    Kind17Alias = 17,
    Kind18 = 18,
    Kind19 = 19,
    Kind20 = 20,
    Kind21 = 21,
    Kind22 = 22,
    Kind23 = 23,
    Kind24 = 24,
    Kind25 = 25,
    Kind26 = 26,
}

public enum ViewMode
{
    Mode0 = 0,
    Mode1 = 1,
    Mode2 = 2,
}

internal interface ICommandItem
{
    void Execute();
}

/// <summary>
/// Bit0 | Bit1 is 3; HasFlag(None) is true for every value, since None is 0.
/// </summary>
[Flags]
public enum OptionFlags
{
    None = 0,
    Bit0 = 1,
    Bit1 = 2,
}

/// <summary>
/// Listener has only a setter, so callers can hand in a listener but cannot read it back through
/// this interface.
/// </summary>
public interface ITrackable : IStateSource
{
    ITrackingListener Listener { set; }
}

/// <summary>
/// The values are powers of two but the enum has no [Flags] attribute, so Bit0 | Bit2 (5) still
/// works with &amp; and |, yet ToString prints 5 rather than member names; None is listed last but
/// is still the zero value and the default.
/// </summary>
internal enum ParseFlags
{
    Bit0 = 1,
    Bit1 = 2,
    Bit2 = 4,
    Bit3 = 8,
    Bit4 = 16,
    Bit5 = 32,
    Bit6 = 64,
    None = 0,
}

public interface IDiagnosticImageList
{
    int ErrorImageIndex { get; }

    int WarningImageIndex { get; }

    int NoteImageIndex { get; }

    /// <summary>
    /// The returned Windows Forms ImageList is a component that implements IDisposable.
    /// </summary>
    System.Windows.Forms.ImageList CreateImageList();
}

/// <summary>
/// ILanguageService.CreateSourceFileExtension returns an instance of this for a given
/// SourceDocument, and most members here take the SourceView they act on.
/// </summary>
public interface LanguageService : IDisposable
{
    void ApplyEdit(SourceView view, EditOperation edit, TextChangeInfo change);

    void Notify(ISourceFileEditorWithSnippets editor, char typedChar);

    /// <summary>
    /// The ref flag is shared with the caller: an implementation can read its incoming value and
    /// set it, and the caller sees the new value once the call returns.
    /// </summary>
    void OnTypeChar(SourceView view, char typedChar, ref bool handled);

    bool IsDirty { get; }

    int QueryCommandStatus(SourceView view, ViewCommandId command);

    int ExecuteCommand(SourceView view, ViewCommandId command, uint options, IntPtr input, IntPtr output);

    void OnPositionChanged(SourceView view, int position);

    ScannedToken GetCompletionDetails(TextSourceBase source, string text);

    string[] GetTooltipInformation(SourceView view, SourceCoordinates position, int count);

    SourceRange GetExtentAt(SourceView view, SourceCoordinates position);

    string GetTooltip(SourceView view, int line, out string details);

    /// <summary>
    /// Because changedRange is an out parameter, an implementation cannot be an iterator using
    /// yield return; it must build the marker sequence and assign changedRange before returning.
    /// Since its type is nullable, that assignment may be null.
    /// </summary>
    IEnumerable<SourceMarker> Format(SourceView view, SourceRange range, FormatMode mode, out SourceRange? changedRange);

    ExtensionOwner Owner { get; }

    ILineSource Tokens { get; }

    RequestHandler CreateHandler(HandlerRequest request);

    bool CanExecute(CommandKind kind, SourceView view);

    void Execute(CommandKind kind, SourceView view, ExpansionContext context);

    void GetState(SourceView view, out object state);

    void SetState(SourceView view, object state);

    /// <summary>
    /// System.Drawing.Point is written in full because that namespace is not imported; ThreadStart
    /// is the parameterless void delegate from System.Threading.
    /// </summary>
    bool TryPostInvoke(System.Drawing.Point point, ThreadStart callback);

    bool AdjustSpan(ISourceFileEditorWithSnippets editor, ref TextSpan span, bool expand);

    Guid ExtensionId { get; }

    IFileEncodingManager FileEncodingManager { set; }

    bool IsAvailable { get; }

    SemanticModel SemanticModel { get; }
}

public interface ICodeMapBackend
{
    CodeMapNode Root { get; }

    CodeMapSymbol[] Symbols { get; }

    Guid BackendId { get; }

    int Version { get; }

    int Depth { get; }

    bool IsReady { get; }

    /// <summary>
    /// Changed is a plain Action&lt;string&gt; rather than an EventHandler, so handlers receive one
    /// string and no sender.
    /// </summary>
    event Action<string> Changed;
}

internal interface RegisteredItem
{
    void Start();

    bool TryHandle(CommandContext context, CommandArgs args, CommandResult result);

    void Stop();

    void Reset();
}

/// <summary>
/// Always is 0, so an unset field or default(CommandAvailability) reads as Always, not Disabled.
/// </summary>
public enum CommandAvailability
{
    Always = 0,
    Never = 1,
    ExpertOnly = 2,
    AndroidMenusOnly = 3,
    AndroidOnly = 4,
    Disabled = 5,
}

/// <summary>
/// default(ParseOptions) has all three flags false.
/// </summary>
public struct ParseOptions
{
    public bool Enabled;
    public bool Verbose;
    public bool Strict;
}

/// <summary>
/// The values are sparse: a cast such as (CommandSetKind)261 compiles and runs but names no member,
/// so Enum.IsDefined is how to tell whether an id is one of the eighteen listed.
/// </summary>
public enum CommandSetKind
{
    Command259 = 259,
    Command260 = 260,
    Command262 = 262,
    Command263 = 263,
    Command265 = 265,
    Command272 = 272,
    Command276 = 276,
    Command279 = 279,
    Command289 = 289,
    Command290 = 290,
    Command291 = 291,
    Command293 = 293,
    Command296 = 296,
    Command299 = 299,
    Command301 = 301,
    Command516 = 516,
    Command530 = 530,
    Command531 = 531,
}

/// <summary>
/// The struct enforces no relation among its numbers; default(ReparseSettings) has Enabled false
/// and Delay, MinLength, MaxLength and Threshold all zero.
/// </summary>
public struct ReparseSettings
{
    public bool Enabled;
    public int Delay;
    public int MinLength;
    public int MaxLength;
    public int Threshold;
}

internal interface IBrowseObjectHost
{
    /// <summary>
    /// The OLE interop IServiceProvider is written out in full; plain IServiceProvider would
    /// resolve through using System to System.IServiceProvider, a different interface.
    /// </summary>
    Microsoft.VisualStudio.OLE.Interop.IServiceProvider ServiceProvider { get; }

    object GetCurrentOrStaticBrowseObject(Type declaringType);
}

internal interface CommandHost
{
    /// <summary>
    /// Items and Current are typed object, so callers cast them, and the types alone do not tie
    /// Current to an element of Items.
    /// </summary>
    object[] Items { get; }

    object Current { get; set; }

    CommandState Editor { get; }

    event EventHandler Changed;
}

/// <summary>
/// In default(CommenterInfo) all three strings are null and UseLineComments is false.
/// </summary>
public struct CommenterInfo
{
    public string LineStart;
    public string BlockStart;
    public string BlockEnd;
    public bool UseLineComments;
}

public interface IToolWindowLifecycle
{
    object GetInnerControlObject();
}

public interface Tokenizer
{
    /// <summary>
    /// C# forbids ref parameters on iterator methods, so an implementation cannot use yield return.
    /// It must build its tokens before returning, and the value left in state is visible to the
    /// caller as soon as the call returns, before any token is enumerated.
    /// </summary>
    IEnumerable<ScannedToken> TokenizeLine(TextSourceBase source, string line, ref int state, LanguageService service);
}

/// <summary>
/// Values start at 1, so default(ColorCategory) is 0 and matches no member.
/// </summary>
public enum ColorCategory
{
    Category1 = 1,
    Category2 = 2,
    Category3 = 3,
    Category4 = 4,
    Category5 = 5,
}

public interface IParseContext
{
    SemanticModel Source { get; }

    CompletionRequestInfo Document { get; }

    void SetPosition(int position);

    ITextSource Reason { get; }

    ParseReasonWrapper ParseReason { get; }

    SourceScanner Scanner { get; }

    ParseSession Session { get; }
}

public interface IHierarchyEvents
{
    event Action<IVsHierarchy, bool> ProjectOpened;

    event Action<IVsHierarchy, bool> ProjectClosed;

    event Action SolutionOpened;

    event Action SolutionClosed;
}

/// <summary>
/// Strings in COM interop interface methods marshal as BSTR by default, so GetName returns a BSTR
/// the native caller frees, and SetName receives one. Every method here is PreserveSig and returns
/// its HRESULT directly.
/// </summary>
[ComVisible(true)]
[Guid("8590DD4C-BF52-4AEF-8348-E0DAC9C65268")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IComProjectInfo
{
    [PreserveSig]
    int GetFileInfo(uint index, out ProjectFileInfo info);

    [PreserveSig]
    int GetCount(out uint count);

    [PreserveSig]
    int RemoveItem(uint id);

    [PreserveSig]
    int Refresh();

    [PreserveSig]
    int GetName(out string name);

    [PreserveSig]
    int SetName(string name);
}

internal delegate void ProjectLoadedHandler(GDBDebugEngine engine);

internal interface PresenterFactory
{
    PopupRequest GetTokenAt(IVsTextView view, SourceCoordinates position);
}

/// <summary>
/// ComImport ties this declaration to an existing COM interface by its IID. The Guid, the method
/// order and each parameter's size must match the native definition: COM's message filter.
/// </summary>
[ComImport]
[Guid("00000016-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMessageFilter
{
    [PreserveSig]
    int HandleInComingCall(int callType, IntPtr taskCaller, int tickCount, IntPtr interfaceInfo);

    [PreserveSig]
    int RetryRejectedCall(IntPtr taskCallee, int tickCount, int rejectType);

    [PreserveSig]
    int MessagePending(IntPtr taskCallee, int tickCount, int pendingType);
}

public interface StartupProjectListener
{
    void Write(VisualGDBProjectSettings2 settings);
}

internal interface IPresenterHost : ILanguageService, IDisposable, ITrackingListener
{
    CustomPresenterFactory CustomSuggestionPresenterFactory { get; }

    void BindSessionParametersToPersistentSettings(CompletionSessionData data);
}

internal interface ILanguageService : IDisposable, ITrackingListener
{
    ICodeParser Parser { get; }

    CommenterInfo Commenter { get; }

    ColorableItem[] ColorableItems { get; }

    Tokenizer GetTokenizer();

    string Name { get; }

    string FormatFilterList { get; }

    /// <summary>
    /// This links the two levels: an ILanguageService produces the LanguageService for the
    /// SourceDocument passed in.
    /// </summary>
    LanguageService CreateSourceFileExtension(SourceDocument document);

    ExtentProvider DebugLogger { get; }

    bool SupportsExtendedCompletionInterfaces { get; }

    void OnWrapperAttached(CompletionHost host);

    ImageEnumInfo[] ExtraImageEnumsForImageList { get; }

    bool SupportAutoBracesAroundSelection { get; }

    IDiagnosticImageList ImageListProvider { get; }

    ICodeMapBackend CodeMapBackend { get; }

    bool SupportsSecondaryParsingThread { get; }

    ReparseSettings AdaptiveReparseSettings { get; }

    /// <summary>
    /// ShouldCancelParse takes the same ParseReasonWrapper type that IParseContext.ParseReason
    /// exposes, so a context's reason can be passed straight in.
    /// </summary>
    bool ShouldCancelParse(ParseReasonWrapper reason);

    /// <summary>
    /// The caller owns the returned IDisposable and should dispose it, for example with a using
    /// block.
    /// </summary>
    IDisposable SuppressTopLevelBarChanges();
}

public interface TextSourceBase
{
    object Tag { get; }

    string GetText();

    int Length { get; }

    int GetOffset(int line);

    string GetTextInRange(SourceRange range);
}

/// <summary>
/// The values sit four bits apart, each a single bit, so they combine without overlap: Bit0 | Bit8
/// is 0x101, or 257. With no [Flags] attribute, ToString of that prints 257.
/// </summary>
public enum ParseCapabilities
{
    Bit0 = 0x1,
    Bit4 = 0x10,
    Bit8 = 0x100,
    Bit12 = 0x1000,
    Bit16 = 0x10000,
    Bit20 = 0x100000,
}

public interface IExtendedTokenizer : Tokenizer
{
    /// <summary>
    /// An implementer must also supply TokenizeLine from Tokenizer, and the same rule against ref
    /// parameters in iterators applies here.
    /// </summary>
    IEnumerable<ScannedToken> TokenizeLineEx(TextSourceBase source, int lineNumber, string line, ref int state, LanguageService service, bool isFinal);
}

/// <summary>
/// With no zero member, default(ExportFlags) and any cleared combination hold 0, a value no name
/// matches.
/// </summary>
internal enum ExportFlags
{
    Bit0 = 1,
    Bit1 = 2,
    Bit2 = 4,
    Bit3 = 8,
}

internal interface ICodeSenseManager : IDisposable
{
    void ReplaceFlags(CompilerFlagChunkForCodeSense oldChunk, CompilerFlagChunkForCodeSense newChunk);

    /// <summary>
    /// A list of pairs, unlike a dictionary, keeps its order and may hold the same macro name more
    /// than once.
    /// </summary>
    void SetDefines(List<KeyValuePair<string, MacroDefinition>> defines);

    void SetEnabled(string name, bool enabled);

    void AddFlag(string flag);

    void SetFlag(string flag, bool enabled);

    void SetIncludes(List<string> includes);

    List<string> GetIncludes();

    bool ApplySettings(PerProjectCodeSenseSettings settings);

    string[] Flags { get; }

    string Path { get; }

    bool IsActive { get; }

    void Rebuild();

    bool Contains(string path);

    SemanticModel[] Chunks { get; }
}

internal interface ICodeSenseFactory
{
    ICodeSenseManager Create(CodeSenseContext context, CodeSenseHost host, CodeSenseProfile profile);
}

internal interface ItemSource
{
    ICommandItem[] Helpers { get; }
}

public struct EditorPreferences
{
    public bool InsertTabs;
    public int TabSize;
    public int IndentSize;
}

/// <summary>
/// The enum is uint-based because values such as 0x80040001 exceed int.MaxValue. Casting one to
/// int, for comparison with a [PreserveSig] int result, gives a negative number, -2147221503 for
/// 0x80040001, and a constant cast needs unchecked. Values prefixed with S have the top bit clear
/// and stay non-negative as int.
/// </summary>
internal enum HResultCode : uint
{
    S_00040004 = 0x00040004u,
    S_00040005 = 0x00040005u,
    S_000400B0 = 0x000400B0u,
    S_000400B5 = 0x000400B5u,
    S_000400C0 = 0x000400C0u,
    S_000400C1 = 0x000400C1u,
    S_00040106 = 0x00040106u,
    S_00040120 = 0x00040120u,
    S_00040121 = 0x00040121u,
    S_00040125 = 0x00040125u,
    S_00040146 = 0x00040146u,
    S_00040150 = 0x00040150u,
    S_00040151 = 0x00040151u,
    S_00040531 = 0x00040531u,
    S_00040541 = 0x00040541u,
    S_00040551 = 0x00040551u,
    S_00040561 = 0x00040561u,
    S_00040571 = 0x00040571u,
    S_00040591 = 0x00040591u,
    S_00040B02 = 0x00040B02u,
    E_80040001 = 0x80040001u,
    E_80040002 = 0x80040002u,
    E_80040003 = 0x80040003u,
    E_80040005 = 0x80040005u,
    E_80040006 = 0x80040006u,
    E_80040007 = 0x80040007u,
    E_80040008 = 0x80040008u,
    E_80040009 = 0x80040009u,
    E_8004000A = 0x8004000Au,
    E_8004000B = 0x8004000Bu,
    E_8004000C = 0x8004000Cu,
    E_8004000D = 0x8004000Du,
    E_8004000E = 0x8004000Eu,
    E_80040010 = 0x80040010u,
    E_80040016 = 0x80040016u,
    E_80040017 = 0x80040017u,
    E_80040018 = 0x80040018u,
    E_80040019 = 0x80040019u,
    E_8004001A = 0x8004001Au,
    E_80040020 = 0x80040020u,
    E_80040021 = 0x80040021u,
    E_80040022 = 0x80040022u,
    E_80040023 = 0x80040023u,
    E_80040024 = 0x80040024u,
    E_80040025 = 0x80040025u,
    E_80040026 = 0x80040026u,
    E_80040027 = 0x80040027u,
    E_80040028 = 0x80040028u,
    E_80040029 = 0x80040029u,
    E_8004002A = 0x8004002Au,
    E_8004002B = 0x8004002Bu,
    E_8004002C = 0x8004002Cu,
    E_8004002D = 0x8004002Du,
    E_8004002E = 0x8004002Eu,
    E_8004002F = 0x8004002Fu,
    E_80040030 = 0x80040030u,
    E_80040031 = 0x80040031u,
    E_80040032 = 0x80040032u,
    E_80040033 = 0x80040033u,
    E_80040034 = 0x80040034u,
    E_80040035 = 0x80040035u,
    E_80040036 = 0x80040036u,
    E_80040037 = 0x80040037u,
    E_80040038 = 0x80040038u,
    E_80040039 = 0x80040039u,
    E_80040040 = 0x80040040u,
    E_80040041 = 0x80040041u,
    E_80040042 = 0x80040042u,
    E_80040043 = 0x80040043u,
    E_80040060 = 0x80040060u,
    E_80040070 = 0x80040070u,
    E_80040071 = 0x80040071u,
    E_80040072 = 0x80040072u,
    E_80040075 = 0x80040075u,
    E_80040080 = 0x80040080u,
    E_80040090 = 0x80040090u,
    E_800400A0 = 0x800400A0u,
    E_800400B1 = 0x800400B1u,
    E_800400B3 = 0x800400B3u,
    E_800400B4 = 0x800400B4u,
    E_800400C2 = 0x800400C2u,
    E_800400C3 = 0x800400C3u,
    E_800400D0 = 0x800400D0u,
    E_800400E0 = 0x800400E0u,
    E_800400F0 = 0x800400F0u,
    E_80040100 = 0x80040100u,
    E_80040101 = 0x80040101u,
    E_80040102 = 0x80040102u,
    E_80040103 = 0x80040103u,
    E_80040104 = 0x80040104u,
    E_80040105 = 0x80040105u,
    E_80040107 = 0x80040107u,
    E_80040108 = 0x80040108u,
    E_80040109 = 0x80040109u,
    E_8004010A = 0x8004010Au,
    E_8004010B = 0x8004010Bu,
    E_8004010C = 0x8004010Cu,
    E_80040110 = 0x80040110u,
    E_80040111 = 0x80040111u,
    E_80040121 = 0x80040121u,
    E_80040125 = 0x80040125u,
    E_80040126 = 0x80040126u,
    E_80040127 = 0x80040127u,
    E_80040128 = 0x80040128u,
    E_80040129 = 0x80040129u,
    E_80040130 = 0x80040130u,
    E_80040135 = 0x80040135u,
    E_80040136 = 0x80040136u,
    E_80040137 = 0x80040137u,
    E_80040138 = 0x80040138u,
    E_80040139 = 0x80040139u,
    E_8004013A = 0x8004013Au,
    E_8004013B = 0x8004013Bu,
    E_8004013C = 0x8004013Cu,
    E_80040140 = 0x80040140u,
    E_80040141 = 0x80040141u,
    E_80040142 = 0x80040142u,
    E_80040143 = 0x80040143u,
    E_80040145 = 0x80040145u,
    E_80040201 = 0x80040201u,
    E_80040202 = 0x80040202u,
    E_80040203 = 0x80040203u,
    E_80040204 = 0x80040204u,
    E_80040205 = 0x80040205u,
    E_80040206 = 0x80040206u,
    E_80040207 = 0x80040207u,
    E_80040208 = 0x80040208u,
    E_80040209 = 0x80040209u,
    E_8004020A = 0x8004020Au,
    E_8004020B = 0x8004020Bu,
    E_8004020C = 0x8004020Cu,
    E_8004020D = 0x8004020Du,
    E_8004020E = 0x8004020Eu,
    E_8004020F = 0x8004020Fu,
    E_80040210 = 0x80040210u,
    E_80040211 = 0x80040211u,
    E_80040212 = 0x80040212u,
    E_80040215 = 0x80040215u,
    E_80040216 = 0x80040216u,
    E_80040217 = 0x80040217u,
    E_80040218 = 0x80040218u,
    E_80040219 = 0x80040219u,
    E_8004021B = 0x8004021Bu,
    E_8004021C = 0x8004021Cu,
    E_8004021D = 0x8004021Du,
    E_8004021E = 0x8004021Eu,
    E_8004021F = 0x8004021Fu,
    E_80040220 = 0x80040220u,
    E_80040221 = 0x80040221u,
    E_80040222 = 0x80040222u,
    E_80040223 = 0x80040223u,
    E_80040224 = 0x80040224u,
    E_80040225 = 0x80040225u,
    E_80040227 = 0x80040227u,
    E_80040401 = 0x80040401u,
    E_80040402 = 0x80040402u,
    E_80040403 = 0x80040403u,
    E_80040404 = 0x80040404u,
    E_80040405 = 0x80040405u,
    E_80040406 = 0x80040406u,
    E_80040407 = 0x80040407u,
    E_80040408 = 0x80040408u,
    E_80040501 = 0x80040501u,
    E_80040511 = 0x80040511u,
    E_80040521 = 0x80040521u,
    E_80040522 = 0x80040522u,
    E_80040523 = 0x80040523u,
    E_80040561 = 0x80040561u,
    E_80040581 = 0x80040581u,
    E_800405A1 = 0x800405A1u,
    E_800405A2 = 0x800405A2u,
    E_800405A3 = 0x800405A3u,
    E_800405A4 = 0x800405A4u,
    E_800405A5 = 0x800405A5u,
    E_800405A6 = 0x800405A6u,
    E_800405A7 = 0x800405A7u,
    E_800405A8 = 0x800405A8u,
    E_800405A9 = 0x800405A9u,
    E_800405AA = 0x800405AAu,
    E_800405AB = 0x800405ABu,
    E_800405B0 = 0x800405B0u,
    E_80040700 = 0x80040700u,
    E_80040701 = 0x80040701u,
    E_80040702 = 0x80040702u,
    E_80040703 = 0x80040703u,
    E_80040704 = 0x80040704u,
    E_80040705 = 0x80040705u,
    E_80040706 = 0x80040706u,
    E_80040707 = 0x80040707u,
    E_80040708 = 0x80040708u,
    E_80040709 = 0x80040709u,
    E_8004070A = 0x8004070Au,
    E_8004070B = 0x8004070Bu,
    E_8004070C = 0x8004070Cu,
    E_8004070D = 0x8004070Du,
    E_8004070E = 0x8004070Eu,
    E_8004070F = 0x8004070Fu,
    E_80040750 = 0x80040750u,
    E_80040751 = 0x80040751u,
    E_80040752 = 0x80040752u,
    E_80040755 = 0x80040755u,
    E_80040756 = 0x80040756u,
    E_80040757 = 0x80040757u,
    E_80040758 = 0x80040758u,
    E_80040759 = 0x80040759u,
    E_8004075A = 0x8004075Au,
    E_8004075B = 0x8004075Bu,
    E_8004075C = 0x8004075Cu,
    E_8004075D = 0x8004075Du,
    E_8004075E = 0x8004075Eu,
    E_8004075F = 0x8004075Fu,
    E_80040760 = 0x80040760u,
    E_80040800 = 0x80040800u,
    E_80040801 = 0x80040801u,
    E_80040802 = 0x80040802u,
    E_80040803 = 0x80040803u,
    E_80040901 = 0x80040901u,
    E_80040910 = 0x80040910u,
    E_80040911 = 0x80040911u,
    E_80040912 = 0x80040912u,
    E_80040913 = 0x80040913u,
    E_80040914 = 0x80040914u,
    E_80040920 = 0x80040920u,
    E_80040921 = 0x80040921u,
    E_80040922 = 0x80040922u,
    E_80040923 = 0x80040923u,
    E_80040924 = 0x80040924u,
    E_80040A00 = 0x80040A00u,
    E_80040A01 = 0x80040A01u,
    E_80040A02 = 0x80040A02u,
    E_80040A03 = 0x80040A03u,
    E_80040A04 = 0x80040A04u,
    E_80040A05 = 0x80040A05u,
    E_80040A06 = 0x80040A06u,
    E_80040A07 = 0x80040A07u,
    E_80040A08 = 0x80040A08u,
    E_80040B00 = 0x80040B00u,
    E_80040B01 = 0x80040B01u,
    E_80040BAD = 0x80040BADu,
    E_80040C00 = 0x80040C00u,
    E_80040C01 = 0x80040C01u,
}

/// <summary>
/// Unknown is -1 with all 32 bits set, so Unknown &amp; x equals x for any member, and
/// Unknown.HasFlag(Bit3) is true; there is no zero member, so default(SymbolFlags) is 0 with no
/// name.
/// </summary>
public enum SymbolFlags
{
    Unknown = -1,
    Bit0 = 1,
    Bit1 = 2,
    Bit2 = 4,
    Bit3 = 8,
    Bit4 = 16,
    Bit5 = 32,
    Bit6 = 64,
    Bit7 = 128,
    Bit8 = 256,
    Bit9 = 512,
    Bit10 = 1024,
}

internal enum CommandState
{
    State0 = 0,
    State1 = 1,
    State2 = 2,
}

/// <summary>
/// As with ColorCategory, values start at 1, so default(ViewKind) is an unnamed 0.
/// </summary>
public enum ViewKind
{
    Kind1 = 1,
    Kind2 = 2,
    Kind3 = 3,
    Kind4 = 4,
    Kind5 = 5,
}
