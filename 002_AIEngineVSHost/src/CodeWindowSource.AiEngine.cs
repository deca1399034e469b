using CppLanguageService;
using DravidorDevTools.Editor;

/// <summary>The AI engine host's members of a C/C++ buffer's source: the review session shown over it and the code engine's view of its file.</summary>
partial class CodeWindowSource
{
	/// <summary>A session that shows its own popups over the buffer's lines (the assistant's review).</summary>
	public interface IParseClient
	{
		PopupContent GetParseResult(int line);
	}

	public IParseClient ActiveSession { get; set; }

	/// <summary>Reparses the buffer on request.</summary>
	public CodeWindowSource ParseController => this;

	public void Invalidate(ParseInvalidationKind kind) => BeginParse();

	/// <summary>The code engine's file object of this buffer; null when no project holds the file.</summary>
	object EngineFile => CppLanguageServiceObject.ActiveService?.InnerService?.FindFile(GetFilePath());

	public FileSession Session => new FileSession { Project = new FileSessionProject { File = EngineFile } };

	public FilePresenter Presenter => new FilePresenter { Model = new FilePresenterModel { SemanticObject = EngineFile } };
}
