/*
 * A plain object describing one editor diagnostic: the line and column span it covers, its
 * message, and a MarkerSeverity.
 */
using H5;

namespace Mosaik.Helpers
{
    [ObjectLiteral]
    public sealed class CodeEditorMarker
    {
        public int startLineNumber;
        public int startColumn;
        public int endLineNumber;
        public int endColumn;
        public string message;
        public MarkerSeverity severity;
    }
}
