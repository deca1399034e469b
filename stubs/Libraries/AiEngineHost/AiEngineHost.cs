// Plain stand-in for the AI coding engine (AiEngine) and its list of chat services: it holds the
// chat-service drivers the package hands it; the chat itself is the engine's GUI and is not rebuilt.
using System.Collections.Generic;
using CommonAIClients;
using DravidorAICodingEngine.Interfaces;

/// <summary>The engine's GUI services (what the package passes from PopupServices).</summary>
public partial interface hg5
{
}

/// <summary>The engine's optional start-up context.</summary>
public partial interface y61
{
}

/// <summary>The kind of IDE the engine runs in.</summary>
public enum jr5
{
    VisualStudio,
}

/// <summary>The chat services the engine offers, built-in ones first.</summary>
public partial class iq4
{
    public readonly List<IChatCompletionServiceDriver> Drivers = new List<IChatCompletionServiceDriver>();

    public void l(IChatCompletionServiceDriver driver) => Drivers.Add(driver);
}

/// <summary>A chat service described by a profile file.</summary>
public partial class a84 : IChatCompletionServiceDriver
{
    readonly AIServiceClientProfile _Profile;

    public a84(AIServiceClientProfile profile)
    {
        _Profile = profile;
    }

    public ChatCompletionClientDriverBackend CreateDriver(LogHandler logger, ChatCompletionServiceParameters parameters) => new ChatCompletionClientDriverBackend(logger, parameters, _Profile);
}

/// <summary>The chat open in the engine's window.</summary>
public partial class ChatSession
{
    public readonly List<string> CheckedOutDocuments = new List<string>();
    public string ActiveDocument;

    /// <summary>Adds the active document to what the chat may edit.</summary>
    public void OpenCheckedOutActiveDocument()
    {
        if (ActiveDocument != null && !CheckedOutDocuments.Contains(ActiveDocument))
            CheckedOutDocuments.Add(ActiveDocument);
    }
}

public partial class AiEngine
{
    public readonly iq4 j = new iq4();
    readonly ChatSession _Chat = new ChatSession();

    public AiEngine(object services, object ide, object context, string directory, LanguageProviderBase languageProvider, jr5 host)
    {
    }

    public ChatSession ChatToolWindow() => _Chat;

    /// <summary>The solution was closed: the chat's checked-out documents go with it.</summary>
    public void o1() => _Chat.CheckedOutDocuments.Clear();
}

namespace DravidorAICodingEngine.GUI.ToolWindows
{
    /// <summary>The engine's chat session window (WPF, not rebuilt).</summary>
    public partial class AdvancedLinearSessionWindow
    {
        public partial class ModelImpl
        {
        }
    }

    /// <summary>The engine's context fine-tuning window (WPF, not rebuilt).</summary>
    public partial class ContextFineTuningWindow
    {
        public partial class ModelImpl
        {
        }
    }

    /// <summary>The engine's diagnostics window (WPF, not rebuilt).</summary>
    public partial class AIDiagnosticsToolWindow
    {
        public partial class ViewModel
        {
        }
    }
}
