// Stands in for the language-service library's contracts (Dravidor.LanguageServices.Interfaces).
using System;
using System.Runtime.InteropServices;

namespace Dravidor.LanguageServices.Interfaces
{
    /// <summary>The language extension's own editor commands; the enum's GUID is their command group.</summary>
    [Guid("3C3B6A0E-8B57-4F3A-9B7E-2D8C5E7F1A40")]
    public enum ViewCommandId : uint
    {
        GoToDefinition = 1,
        FindAllReferences = 2,
    }

    public enum FormatMode
    {
        FormatTightly = 0,
        WholeLinesAtBothEnds = 1,
    }

    /// <summary>Why a parse is requested.</summary>
    public partial class ParseReasonWrapper
    {
        public static readonly ParseReasonWrapper QuickInfo = new ParseReasonWrapper();
    }

    public partial class ExtensionOwner
    {
    }

    public partial class RequestHandler
    {
    }

    public partial class HandlerRequest
    {
    }

    public partial class ExpansionContext
    {
    }

    public partial class ColorableItem
    {
    }

    public partial class ImageEnumInfo
    {
    }

    public partial class PopupRequest
    {
    }

    /// <summary>A source file that the language extension works on.</summary>
    public partial interface SourceDocument
    {
    }

    public partial class SourceScanner
    {
    }

    public partial class ParseResult
    {
    }

    public partial class EditorEnvironment
    {
    }

    public partial class CommentBasedTaskCollection
    {
    }

    public partial class HostOptions
    {
    }

    public partial interface ITrackingListener
    {
    }

    public partial interface IStateSource
    {
    }
}
