/*
 * Checks that an annotation keeps following its line's text while the buffer is edited. Each
 * buffer change is turned into line-and-column coordinates and handed to the panel, which moves
 * its placements to match.
 */
using System.Linq;
using DravidorDevTools.Editor.Coordinates;
using Ide;
using Microsoft.VisualStudio.Text;
using VisualGDBExtensibility;
using Xunit;

namespace Tests.Adornments
{
    public class CodeAnnotationTests
    {
        /// <summary>
        /// An annotation that always reports the coordinate it was given in At; the test reads back
        /// only where the panel places it.
        /// </summary>
        class Annotation : ILineAdornment
        {
            public SourceCoordinates At;
            public SourceCoordinates GetLocationInEditorCoordinates() => At;
            public double GetHeight() => 15;
        }

        // A document's panel gets each buffer edit as CoordinateConverter's buffer handler converts it (the view that
        // draws the panel is WPF, which Mono lacks).
        [Fact]
        public void AnAnnotationStaysOnItsLineWhenALineIsInsertedAbove()
        {
            var buffer = new TextBuffer("a\nb\nc\nint x;\n");
            var panel = new AdornmentElement();
            panel.SetAnnotations(new[] { new Annotation { At = new SourceCoordinates(3, 0) } });
            buffer.Changed += (s, e) =>
            {
                // Old start and old end are read from the snapshot before the edit and the new end
                // from the one after, because each position indexes only the text of its own
                // snapshot.
                foreach (var c in e.Changes)
                    panel.TrackEdits(CoordinateConverter.ToSourceCoordinates(new SnapshotPoint(e.Before, c.OldPosition)),
                        CoordinateConverter.ToSourceCoordinates(new SnapshotPoint(e.Before, c.OldEnd)),
                        CoordinateConverter.ToSourceCoordinates(new SnapshotPoint(e.After, c.NewEnd)));
            };

            buffer.Insert(2, "new line\n");
            // This appends to the end of the annotation's own line, after column 0, so the
            // annotation stays at (4, 0), as the asserts check.
            buffer.Insert(buffer.CurrentSnapshot.GetLineFromLineNumber(4).End, " // y");

            var at = panel.Placements.Single().Value;
            Assert.Equal(new SourceCoordinates(4, 0), at);
            Assert.Equal("int x; // y", buffer.CurrentSnapshot.GetLineFromLineNumber(at.Line).GetText());
        }
    }
}
