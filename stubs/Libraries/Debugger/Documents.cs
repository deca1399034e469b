// Stands in for the GUI library's document tracking and editing helpers that the debugger integration uses: the
// document manager's frame events, the source bar contracts, and the edited-document and file-proxy contracts.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualGDB
{
	[Flags]
	public enum SourceOpenMode
	{
		None = 0,
		Default = 0,
		Designer = 1,
		OnlyIfAlreadyOpened = 2,
		UseExistingViewIfAvailable = 4,
		TemporaryIndependentTab = 8,
	}

	public enum DocumentCloseResult
	{
		ClosedImplicitly,
		ClosedCleanly,
		ClosedWithErrors,
	}

	[Flags]
	public enum SaveAllFlags
	{
		None = 0,
		CloseMemoryFiles = 1,
	}

	/// <summary>An exception that names the file it happened on.</summary>
	public partial class FilePreservingException : Exception
	{
		public FilePreservingException(Exception inner, string fileName)
			: base(inner.Message + " (" + fileName + ")", inner)
		{
		}
	}

	/// <summary>A document opened in the IDE's editor, edited line by line (0-based).</summary>
	public partial interface IEditableDocument
	{
		string GetText();
		string[] GetLines();
		string GetLine(int lineNumber);
		void ReplaceLine(int lineNumber, string newText);
		void InsertAtLine(int beforeLine, string newText);
		void InsertLine(int line, string newText);
		void ReplaceLines(int startLineNumber, int numLines, string[] newLines);
		void Save();
	}

	public partial interface IIDEFileProxy
	{
	}

	/// <summary>An editor's document view that can hand out its services.</summary>
	public partial interface ILanguageSourceDocument
	{
		T Bind<T>() where T : class;
	}

	public partial class TrackedFile
	{
		public string FullPath;
	}

	/// <summary>A document that the document manager tracks.</summary>
	public partial class TrackedDocument
	{
		public TrackedFile File = new TrackedFile();
	}

	public partial class FrameEventArgs : EventArgs
	{
		public IVsWindowFrame Frame;
	}

	public partial class DocumentEventArgs : FrameEventArgs
	{
		public TrackedDocument Document;
	}

	/// <summary>Tracks the IDE's document frames; the IDE (or a test playing it) raises the events.</summary>
	public partial class DocumentManager
	{
		public event EventHandler<FrameEventArgs> FrameShown;
		public event EventHandler<FrameEventArgs> FrameClosed;
		public event EventHandler<DocumentEventArgs> DocumentSaved;

		public TrackedDocument ActiveDocument { get; set; }

		public IVsWindowFrame ActiveFrame { get; set; }
	}

	/// <summary>The bar of provider content shown over the editors.</summary>
	public partial interface ISourceBar
	{
		event EventHandler ActiveDocumentChanged;
		bool ShowInSeparateWindow { get; set; }
		string ActiveDocumentPath { get; }
		IDisposable AddProvider(ISourceBarProvider provider);
	}

	public partial interface ISourceBarProvider
	{
		ISourceBarContent CreateContent(string path);
	}

	public partial interface ISourceBarProviderWithNotifications : ISourceBarProvider
	{
		void AddChangeHandler(EventHandler handler);
		void RemoveChangeHandler(EventHandler handler);
	}

	public partial interface ISourceBarContent : IDisposable
	{
		System.Windows.FrameworkElement Element { get; }
		bool AttachToBack { get; }
		void OnDocumentSaved();
	}
}
