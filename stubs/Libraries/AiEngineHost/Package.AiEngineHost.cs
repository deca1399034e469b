// Stand-in for the back end's package-side objects and settings (VisualGDB) where the AI engine host reads them: project events, open documents, AI settings.
using System;
using System.Collections.Generic;
using DravidorDevTools.Documents;

namespace VisualGDB
{
    /// <summary>Reports the IDE's project events; the IDE (or a test playing it) raises them.</summary>
    public partial class ProjectLoadMonitor
    {
        public event Action OnSaved;
        public event Action OnReloaded;
    }

    public partial class OpenDocument
    {
        public DocumentPath FilePath;
    }

    /// <summary>Tracks the documents open in the IDE.</summary>
    public partial class DocumentManager
    {
        public readonly List<OpenDocument> OpenDocuments = new List<OpenDocument>();
    }

    public partial class VisualGDBSettings
    {
        public AISettings AI = new AISettings();
    }

    public partial class AISettings
    {
        public int CodeSizeLimitPerRequest = 16384;
        /// <summary>Symbols the assistant is not shown, separated by ';'.</summary>
        public string ExcludedSymbols;
    }
}
