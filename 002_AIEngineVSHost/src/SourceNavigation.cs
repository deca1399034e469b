/*
 * Builds a sorted symbol list for one source file from a binary blob produced by its project file,
 * and searches both that list and project and open file names for a typed token. The search
 * provider keeps the parsed index in the language provider's ActiveState, shared between searches,
 * and rebuilds it when the document or its last-modified time differs. Each match is reported
 * through ResultFound as it is found, and the best-ranked match is returned at the end.
 */
using System;
using System.Collections.Generic;
using Dravidor.Core.Tools;
using DravidorDevTools.Documents;
using DravidorDevTools.Parsing.SemanticOutline;

public class FileSymbolIndex
{
	public readonly SearchResult.SymbolMatch[] Symbols;
	public readonly DocumentPath Document;
	public readonly DateTime Timestamp;

	/// <summary>
	/// Reads two header integers, the symbol count and then the file table offset. It then reads
	/// the file table at that offset, followed by the symbol records that come right after the
	/// header. A null project file gives an empty list and a default Timestamp.
	/// </summary>
	public FileSymbolIndex(ProjectFile a_SourceMetadataProvider, DocumentPath a_FileName)
	{
		Document = a_FileName;
		if (a_SourceMetadataProvider == null)
			Symbols = new SearchResult.SymbolMatch[0];
		else
		{
			Timestamp = a_SourceMetadataProvider.GetLastModifiedTime();
			// The engine lock is held across both the query and the whole parse of its result.
			using (a_SourceMetadataProvider.AcquireEngineLock(true, true))
			{
				using (var info = a_SourceMetadataProvider.QuerySourceInformation(ProjectFile.SourceInformationType.GlobalSymbols, true))
				{

					// A null raw result becomes an exception rather than an empty symbol list.
					var reader = new BinaryDataReader(info.GetResult().GetRawData() ?? throw new Exception("Could not query the global symbol list from the current file"), 0, -1);

					int symbolCount = reader.ReadInt();

					int fileTableOffset = reader.ReadInt();

					var fileTableReader = new BinaryDataReader(reader.Data, fileTableOffset, -1);
					int fileEntryCount = fileTableReader.ReadInt();
					// The table holds fileEntryCount entries, each with its own slot index, so the array size
					// is read separately and slots that are never listed stay null.
					string[] files = new string[fileTableReader.ReadInt()];
					for (int i2 = 0; i2 < fileEntryCount; i2++)
					{
						int slot = fileTableReader.ReadInt();
						string path = fileTableReader.ReadString();
						files[slot] = path;
					}


					var symbols = new List<SearchResult.SymbolMatch>();
					for (int i = 0; i < symbolCount; i++)
					{
						// Each record is read as flags, a serialized kind object, an index into
						// the file table and a name string, in that order.
						int flags = reader.ReadInt();
						SourceSymbolTypes kind = (SourceSymbolTypes)reader.ReadObject();
						string fileName = files.TryGet(reader.ReadInt());
						string path = reader.ReadString();

						string displayName = null, parent = null;
						bool isBest = false;
						DriverSpecificSymbolID resolvedId;
						// The mask keeps the two highest bits. Only when both are set is the
						// string parsed as a symbol ID and shown unchanged; otherwise it is parsed
						// as a qualified name and shown by its short name.
						if ((flags & -1073741824) == -1073741824)
						{
							resolvedId = QualifiedSymbolName.ParseSymbolID(path);
							displayName = path;
						}
						else
						{
							var names = QualifiedSymbolName.Parse(path);
							resolvedId = QualifiedSymbolName.MakeDriverSpecificID(path);
							displayName = names.GetShortName(SymbolNameParts.LocalShortName);
							// A parent label is built only when the name has more than one
							// namespace component.
							if (names.Namespaces?.Length > 1)
								parent = $"in {names.GetParentName().GetShortName(SymbolNameParts.ParentShortName)}";
						}
						// Names beginning with '<', such as "<lambda>", are left out of the index.
						if (displayName.StartsWith("<"))
							continue;
						// Symbols that got no parent label are flagged as best matches.
						isBest = parent == null;
						symbols.Add(new SearchResult.SymbolMatch(new DocumentPath(fileName), resolvedId, SymbolKindConverter.Convert(kind), "cpp", displayName, parent, isBest));


					}

					// The index is ordered by the primary name of each symbol ID, not by the
					// blob's order.
					symbols.Sort((a, b) => a.SymbolID.PrimaryName.CompareTo(b.SymbolID.PrimaryName));
					Symbols = symbols.ToArray();
				}
			}
		}
	}
}


public class SymbolSearchProvider : IChangesetSource, IDisposable
{
	ClangLanguageProvider provider;
	DocumentPath fileName;
	readonly string token;

	private ProjectFile m_Metadata;
	private HashSet<DocumentPath> m_KnownFiles = new HashSet<DocumentPath>();
	private HashSet<DocumentPath> m_OpenDocuments = new HashSet<DocumentPath>();
	private int HitLimitForFileCompletion = 100;

	/// <summary>
	/// File names from all tracked projects plus open documents are gathered only when the query
	/// includes current-file references. The project metadata is kept only when the query includes
	/// current-file symbols and the metadata is a ProjectFile; otherwise Search skips the symbol
	/// part.
	/// </summary>
	public SymbolSearchProvider(ClangLanguageProvider provider, ChangesetQuery source)
	{
		this.provider = provider;
		this.fileName = source.FileName;
		token = source.Token;
		if (source.Includes(NameMatchTypes.AllCurrentFileReferences))
		{
			foreach (ProjectTracker.ITrackedProject manager in provider.CppService.ProjectManager.GetProjectWrappers())
				manager.CollectSourceFiles(m_KnownFiles);
			foreach (var doc in provider.VisualGDBPackage.DocumentManager.OpenDocuments)
			{
				m_OpenDocuments.Add(doc.FilePath);
				m_KnownFiles.Add(doc.FilePath);
			}
		}
		if (source.Includes(NameMatchTypes.CurrentFileSymbols))
		{
			var metadata = source.Metadata as ProjectFile;
			if (metadata != null)
				m_Metadata = metadata;
		}
	}

	public event Action<SearchResult> ResultFound;

	public void Dispose()
	{
	}

	public SemanticCompletionResult Search(OperationContext a_Context)
	{
		// The matcher gets the token's first character lowercased, or '\0' for a null or empty
		// token.
		var firstChar = string.IsNullOrEmpty(token) ? '\x0' : char.ToLower(token[0]);
		var bestMatchType = CompletionResultSet.MatchType.NoMatch;
		SearchResult bestMatch = null;

		foreach (var doc in m_KnownFiles)
		{
			var matchType = CompletionResultSet.Match(doc.FileName, token, firstChar).GetValueOrDefault(CompletionResultSet.MatchType.NoMatch);
			if (matchType != CompletionResultSet.MatchType.NoMatch)
			{
				var fileMatch = new SearchResult.FileMatch(doc, m_OpenDocuments.Contains(doc));
				ResultFound?.Invoke(fileMatch);
				// Lower MatchType values rank higher, and a later match of equal rank does not
				// replace the earlier one.
				if (matchType < bestMatchType)
				{
					bestMatchType = matchType;
					bestMatch = fileMatch;
				}
			}
		}
		bool isIncomplete = false;

		if (m_Metadata != null)
		{
			var sourceInfo = provider.ActiveState;
			// The index is rebuilt when none exists, when it belongs to another document or when
			// the file's modification time changed; otherwise the shared index is reused.
			if (sourceInfo == null || sourceInfo.Document != fileName || sourceInfo.Timestamp != m_Metadata.GetLastModifiedTime())
				//Should be rebuilt because of file time update
				provider.ActiveState = sourceInfo = new FileSymbolIndex(m_Metadata, fileName);
			int i = 0;
			foreach (var m in sourceInfo.Symbols)
			{
				var matchType = CompletionResultSet.Match(m.DisplayName, token, firstChar).GetValueOrDefault(CompletionResultSet.MatchType.NoMatch);
				if (matchType == CompletionResultSet.MatchType.NoMatch)
					continue;
				ResultFound?.Invoke(m);
				if (matchType < bestMatchType)
				{
					bestMatchType = matchType;
					bestMatch = m;
				}
				// With an empty token the loop breaks at the 101st match, the first time i exceeds
				// 100. That match has already been reported, and the result is flagged incomplete.
				// A non-empty token is never capped.
				if (++i > HitLimitForFileCompletion &&
				    string.IsNullOrEmpty(token))
				{
					isIncomplete = true;
					break;
				}
			}
		}
		return new SemanticCompletionResult() { FileCompletionIsIncomplete = isIncomplete, BestMatch = bestMatch };
	}
}
