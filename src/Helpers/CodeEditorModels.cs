/*
 * Plain JavaScript object shapes for editor content-change events, mouse and keyboard events,
 * positions, ranges and suggest options, so C# handlers can read them field by field. Each is an
 * object literal, so its field names are the JavaScript property names and renaming one breaks the
 * mapping. IRange.New is the only member that builds an editor object itself. RangeAndToken pairs
 * a range with a QueryToken.
 */
using H5;
using H5.Core;
using Mosaik.Schema;
using System;

namespace Mosaik.Helpers
{
    [ObjectLiteral]
    public class IModelContentChangedEvent
    {
        public IModelContentChange[] changes;
        public string eol;
        public bool isFlush;
        public bool isRedoing;
        public bool isUndoing;
        public int versionId;
    }

    [ObjectLiteral]
    public class IModelContentChange
    {
        public IRange range;
        public int rangeLength;
        public int rangeOffset;
        public string text;
    }


    [ObjectLiteral]
    public class IMouseEvent
    {
        public IMouseTarget target;
        public IEvent @event;
    }

    [ObjectLiteral]
    public class IKeyboardEvent
    {
        public bool altKey;
        public bool ctrlKey;
        public bool metaKey;
        public bool shiftKey;
        public dom.Event browserEvent;
        public dom.HTMLElement target;
        public string code;
        public KeyCode keyCode;
    }

    [ObjectLiteral]
    public class IEvent
    {
        public bool altKey;
        public object browserEvent;
        public bool ctrlKey;
        public int detail;
        public object editorPos;
        public bool leftButton;
        public bool metaKey;
        public bool middleButton;
        public object pos;
        public int posx;
        public int posy;
        public bool rightButton;
        public bool shiftKey;
        public dom.HTMLElement target;
        public float timestamp;
    }

    [ObjectLiteral]
    public class IMouseTarget
    {
        public object detail;
        public dom.HTMLElement element;
        public int mouseColumn;
        public IPosition position;
        public IRange range;
        public MouseTargetType type;
    }

    [ObjectLiteral]
    public class IPosition
    {
        public int lineNumber;
        public int column;
    }

    [ObjectLiteral]
    public class IRange
    {
        public int endColumn;
        public int endLineNumber;
        public int startColumn;
        public int startLineNumber;

        public static IRange New(int x, int y) => Script.Write<IRange>("new monaco.Range(1,{0},1,{1})", x, y);
    }

    [ObjectLiteral]
    public class RangeAndToken
    {
        public IRange range;
        public QueryToken Token;
    }

    [ObjectLiteral]
    public class ISuggestOptions
    {
        /// <summary>
        /// Only maxVisibleSuggestions has a default, 12. The flags stay false unless set.
        /// </summary>
        public int maxVisibleSuggestions = 12;
        public bool filterGraceful;
        public bool shareSuggestSelections;
        public bool localityBonus;
        public bool showIcons;
    }
}
