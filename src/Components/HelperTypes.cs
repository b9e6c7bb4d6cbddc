using H5;

namespace Mosaik.Helpers
{
    /// <summary>
    /// Extra data the server attaches to a code completion item; it is carried back unchanged when
    /// the item is resolved.
    /// </summary>
    [ObjectLiteral]
    public class AutocompleteSuggestion
    {
        public string Text;
        public string Description;
        public string Type;
    }

    /// <summary>
    /// One token of a parsed query, as the query editor reports it.
    /// </summary>
    [ObjectLiteral]
    public class QueryToken
    {
        public string Text;
        public string Type;
        public int Start;
        public int End;
    }

    /// <summary>The kind of a completion item, with the numbers the monaco editor uses.</summary>
    public enum CompletionItemKind
    {
        Method = 0,
        Function = 1,
        Constructor = 2,
        Field = 3,
        Variable = 4,
        Class = 5,
        Struct = 6,
        Interface = 7,
        Module = 8,
        Property = 9,
        Event = 10,
        Operator = 11,
        Unit = 12,
        Value = 13,
        Constant = 14,
        Enum = 15,
        EnumMember = 16,
        Keyword = 17,
        Text = 18,
        Color = 19,
        File = 20,
        Reference = 21,
        Customcolor = 22,
        Folder = 23,
        TypeParameter = 24,
        User = 25,
        Issue = 26,
        Snippet = 27
    }

    /// <summary>How the editor inserts the text of a completion item.</summary>
    public enum CompletionItemInsertTextRule
    {
        None = 0,
        KeepWhitespace = 1,
        InsertAsSnippet = 4
    }

    /// <summary>The severity of an editor marker.</summary>
    public enum MarkerSeverity
    {
        Hint = 1,
        Info = 2,
        Warning = 4,
        Error = 8
    }

    /// <summary>Keys reported by editor keyboard events (the ones the code can meet).</summary>
    public enum KeyCode
    {
        Unknown = 0,
        Backspace = 1,
        Tab = 2,
        Enter = 3,
        Shift = 4,
        Ctrl = 5,
        Alt = 6,
        Escape = 9,
        Space = 10,
        LeftArrow = 15,
        UpArrow = 16,
        RightArrow = 17,
        DownArrow = 18,
        Delete = 20
    }

    /// <summary>The part of the editor a mouse event happened on.</summary>
    public enum MouseTargetType
    {
        Unknown = 0,
        Textarea = 1,
        GutterGlyphMargin = 2,
        GutterLineNumbers = 3,
        GutterLineDecorations = 4,
        GutterViewZone = 5,
        ContentText = 6,
        ContentEmpty = 7,
        ContentViewZone = 8,
        ContentWidget = 9,
        OverviewRuler = 10,
        Scrollbar = 11,
        OverlayWidget = 12,
        OutsideEditor = 13
    }
}
