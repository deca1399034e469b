/*
 * Tests the C/C++ language provider's search and its review checkpoints on files written to a
 * temporary folder. The constructor makes the provider without running its constructor and sets by
 * reflection only what the tests touch: the language service, and an empty table of pending
 * documents. Each test then wires in what its feature reads. The search gets a package with a
 * document manager and the service's project list, and the checkpoint gets an undo manager.
 * Dispose removes the folder and everything in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using CppLanguageService;
using Ide;
using Microsoft.VisualStudio.OLE.Interop;
using CppProjectEngine;
using DravidorDevTools.Documents;
using DravidorDevTools.Parsing.SemanticOutline;
using VisualGDB;
using VisualGDB.VSPackage;
using Xunit;

namespace Tests.AiEngineHost
{
    /// <summary>
    /// The language provider as IdePackageHost creates it, with its C/C++ language service and package object set; its
    /// constructor needs a live IdePackageHost and the editor's WPF parts, which don't load under Mono.
    /// </summary>
    public class LanguageProviderTests : IDisposable
    {
        /// <summary>Plays the package's project tracker: each project lists its source files.</summary>
        public class Projects
        {
            readonly object[] _Wrappers;

            public Projects(params object[] wrappers)
            {
                _Wrappers = wrappers;
            }

            public object[] GetProjectWrappers() => _Wrappers;
        }

        /// <summary>A tracked project that, like the tracker's own, the caller sees only through the public interface.</summary>
        internal class Project : ProjectTracker.ITrackedProject
        {
            /// <summary>
            /// The paths that CollectSourceFiles adds. ContainsFile is false for every path and
            /// CompilerArgs is null, so this project supplies nothing but its file list.
            /// </summary>
            public string[] Files;

            public x CompilerArgs => null;

            public bool ContainsFile(string path) => false;

            public void CollectSourceFiles(HashSet<DocumentPath> files)
            {
                foreach (var file in Files)
                    files.Add(new DocumentPath(file));
            }
        }

        /// <summary>
        /// Each test instance gets a fresh folder, so runs never share files.
        /// </summary>
        readonly string _Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly ClangLanguageProvider _Provider;
        readonly CppLanguageServiceObject _Service;

        public LanguageProviderTests()
        {
            Directory.CreateDirectory(_Dir);
            _Service = new CppLanguageServiceObject { InnerService = new CppEngineService() };
            _Service.InnerHost = new CodeEngineHost(_Service.InnerService);
            // GetUninitializedObject skips the constructor, so every field stays at its default
            // except the two set below.
            _Provider = (ClangLanguageProvider)FormatterServices.GetUninitializedObject(typeof(ClangLanguageProvider));
            typeof(ClangLanguageProvider).GetField("CppService", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(_Provider, _Service);
            // Keys are compared ordinally and ignoring case.
            typeof(ClangLanguageProvider).GetField("_PendingDocuments", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(_Provider, new Dictionary<string, UndoableDocument>(StringComparer.OrdinalIgnoreCase));
        }

        public void Dispose() => Directory.Delete(_Dir, true);

        /// <summary>
        /// Writes the text to a file with this name in the test's folder and returns the file's
        /// full path.
        /// </summary>
        string Write(string name, string text)
        {
            string path = Path.Combine(_Dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ASearchFindsAFileOfAnyProjectOrOpenDocumentByPartOfItsNameAndASymbolOfTheCurrentFileByItsName()
        {
            // main.cpp defines calc_total, which contains "calc", and run inside namespace app,
            // which does not.
            string main = Write("main.cpp", "int calc_total(int a)\n{\n    return a;\n}\n\nnamespace app\n{\nvoid run()\n{\n}\n}\n");
            string util = Write("calculator.cpp", "int twice(int a)\n{\n    return 2 * a;\n}\n");
            // calculator.cpp belongs to the second project and scratch_calc.h only to the open
            // documents. Both have "calc" in their names, while main.cpp does not.
            string header = Write("scratch_calc.h", "#pragma once\n");
            var package = (VisualGDBPackageCommon)FormatterServices.GetUninitializedObject(typeof(VisualGDBPackageCommon));
            // The package is made without its constructor, so DocumentManager is set through its
            // backing field.
            typeof(VisualGDBPackageCommon).GetField("<DocumentManager>k__BackingField", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(package, new DocumentManager());
            typeof(ClangLanguageProvider).GetField("VisualGDBPackage").SetValue(_Provider, package);
            // Two projects that each list one file; the header is known only as an open document.
            _Service.ProjectManager = new Projects(new Project { Files = new[] { main } }, new Project { Files = new[] { util } });
            package.DocumentManager.OpenDocuments.Add(new OpenDocument { FilePath = new DocumentPath(header) });

            // FileName and Metadata both point at main.cpp, which makes it the current file. Types
            // asks for matches of "calc" among files and among the current file's symbols.
            var source = _Provider.CreateChangesetSource(new ChangesetQuery
            {
                FileName = new DocumentPath(main),
                Token = "calc",
                Types = NameMatchTypes.AllCurrentFileReferences | NameMatchTypes.CurrentFileSymbols,
                Metadata = new ProjectFile(main),
            });
            var found = new List<SearchResult>();
            source.ResultFound += found.Add;
            // Matches arrive through ResultFound while Search runs. Its return value carries the
            // best match and whether file completion was cut short.
            var result = source.Search(new OperationContext());

            Assert.Equal(new[] { "calculator.cpp", "scratch_calc.h" }, found.OfType<SearchResult.FileMatch>().Select(f => f.Document.FileName).OrderBy(n => n));
            Assert.True(found.OfType<SearchResult.FileMatch>().Single(f => f.Document.FileName == "scratch_calc.h").IsOpen);
            // Only calc_total matches, because run's name does not contain "calc".
            Assert.Equal(new[] { "calc_total" }, found.OfType<SearchResult.SymbolMatch>().Select(s => s.DisplayName));
            Assert.Same(found.OfType<SearchResult.FileMatch>().Single(f => f.Document.FileName == "calculator.cpp"), result.BestMatch);
            Assert.False(result.FileCompletionIsIncomplete);
        }

        /// <summary>An undo unit of the stand-in editor: the text before its edit, and the units added into it.</summary>
        static IOleParentUndoUnit EditUnit(List<string> log, string before, List<IOleUndoUnit> children) => (IOleParentUndoUnit)new IdeObject(log, "unit")
            .Answer("Add", a => { children.Add((IOleUndoUnit)a[0]); return null; })
            .Answer("FindUnit", a => children.Contains((IOleUndoUnit)a[0]) ? 0 : 1)
            .Answer("GetDescription", a => { a[0] = before; return null; }).Object;

        [Fact]
        public void AReviewBindingTakesACheckpointAndRevertsTheEditsMadeSinceToItsText()
        {
            // The checkpoint is taken over a one-line file, and the edits after it are simulated
            // on the text variable and the stack of undo units.
            string path = Write("review.cpp", "int value = 1;\n");
            var log = new List<string>();
            string text = File.ReadAllText(path);
            // A unit's description is the text as it was before its edit, so undoing a unit
            // restores that text. The base unit's description is empty.
            var stack = new List<IOleParentUndoUnit> { EditUnit(log, "", new List<IOleUndoUnit>()) };
            var undoManager = new IdeObject(log, "undo")
                .Answer("EnumUndoable", a =>
                {
                    // Each enumeration copies the stack bottom first. Next hands out one unit per
                    // call and reports 1 fetched until the copy runs out, then 0.
                    var items = new Queue<IOleParentUndoUnit>(stack);
                    a[0] = new IdeObject(log, "enum").Answer("Next", n =>
                    {
                        n[2] = (uint)(items.Count > 0 ? 1 : 0);
                        if (items.Count > 0)
                            ((IOleUndoUnit[])n[1])[0] = items.Dequeue();
                        return 0;
                    }).Object;
                    return null;
                })
                .Answer("Exec", a =>
                {
                    // Exec undoes the top unit: the text goes back to that unit's description, and
                    // the unit leaves the stack.
                    stack[stack.Count - 1].GetDescription(out text);
                    stack.RemoveAt(stack.Count - 1);
                    return 0;
                }).Object;
            // The binding gets the undo manager from the bound editor's buffer; an editor view (WPF) can't be made under Mono.
            var document = new UndoableDocument(_Provider, new DocumentPath(path), new ChangeReviewContext(), AnnotationSettings.None, null);
            typeof(UndoableDocument).GetField("undoManager", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(document, undoManager);

            // The checkpoint records the file's current text and the undo stack as it stands, one
            // unit deep.
            var checkpoint = document.CreateCheckpoint(null);
            Assert.Equal("int value = 1;\n", checkpoint.Text);
            Assert.False(checkpoint.UndoState.HasEditsSince);
            foreach (var edit in new[] { "int value = 2;\n", "int value = 3;\n" })
            {
                // Each simulated edit pushes a unit that remembers the text before it, then
                // changes the text. After the loop the stack holds three units and the text is
                // "int value = 3;\n".
                stack.Add(EditUnit(log, text, new List<IOleUndoUnit>()));
                text = edit;
            }
            Assert.True(checkpoint.UndoState.HasEditsSince);

            // Reverting to the checkpoint takes two Exec calls, which pop the two newer units. The
            // second pop restores "int value = 1;\n" and leaves only the base unit.
            checkpoint.UndoState.RevertToState();
            Assert.Equal(checkpoint.Text, text);
            Assert.Single(stack);
            Assert.False(checkpoint.UndoState.HasEditsSince);
        }
    }
}
