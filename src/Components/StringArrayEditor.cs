using System;
using System.Collections.Generic;
using System.Linq;
using H5.Core;
using Tesserae;
using static H5.Core.dom;

namespace Mosaik.Components
{
    /// <summary>
    /// Edits a list of strings as lines of text, one value per line. Value joins the non-empty
    /// lines with the separator; Values holds them as an array.
    /// </summary>
    public class StringArrayEditor : IComponent
    {
        private readonly Tesserae.TextArea _textArea;
        private readonly char _separator;

        public StringArrayEditor(string value, char separator)
        {
            _separator = separator;
            var values = (value ?? "").Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).Where(v => v.Length > 0);
            _textArea = Tesserae.UI.TextArea(string.Join("\n", values));
        }

        public StringArrayEditor(string[] values) : this(values, ';')
        {
        }

        public StringArrayEditor(string[] values, char separator)
        {
            _separator = separator;
            _textArea = Tesserae.UI.TextArea(string.Join("\n", (values ?? Array.Empty<string>()).Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim())));
        }

        /// <summary>The values, one per non-empty line, trimmed.</summary>
        public string[] Values => (_textArea.Text ?? "")
            .Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(v => v.Trim())
            .Where(v => v.Length > 0)
            .ToArray();

        /// <summary>The values joined with the separator.</summary>
        public string Value => string.Join(_separator.ToString(), Values);

        public StringArrayEditor SetPlaceholder(string placeholder)
        {
            _textArea.SetPlaceholder(placeholder);
            return this;
        }

        public StringArrayEditor Required()
        {
            _textArea.Required();
            return this;
        }

        /// <summary>Validates the joined value; the message returned (or null) is shown under the field.</summary>
        public StringArrayEditor Validation(Func<string, string> validate, Validator validator = null)
        {
            _textArea.Validation(_ => validate(Value), validator);
            return this;
        }

        public StringArrayEditor OnChange(Action<StringArrayEditor> onChange)
        {
            _textArea.OnInput((_, __) => onChange(this));
            return this;
        }

        public StringArrayEditor Disabled(bool disabled = true)
        {
            _textArea.Disabled(disabled);
            return this;
        }

        public HTMLElement Render() => _textArea.Render();
    }
}
