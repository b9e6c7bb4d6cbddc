using System;
using System.Linq;
using System.Threading.Tasks;
using Tesserae;
using H5;
using static H5.Core.dom;
using static Tesserae.UI;

using Mosaik.Schema;

namespace Mosaik.Helpers
{
	public class CodeEditor
	{
		HTMLElement _editorDiv;
		object _monaco;
		string _text;
		string _language = "";
		double _lastTimeoutID;
		bool _checkImmediately;

		Func<string, Task<ReadOnlyArray<CompileError>>> _verifier;
		string _extraCode;
		Action _onChanged;

		Func<object, object, IPromise> _onCompletion;
		Func<object, object, CompletionItem, object, CompletionItem> _onResolveCompletion;

		bool _readOnly;
		readonly bool _autoresizeToDisableVerticalScrolling;

		public CodeEditor(bool autoresizeToDisableVerticalScrolling = false)
		{
			_autoresizeToDisableVerticalScrolling = autoresizeToDisableVerticalScrolling;
		}

		public string Text
		{
			get
			{
				if (_monaco != null) return H5.Script.Write<string>("{0}.getValue()", _monaco);
				else return _text;

			}
			set
			{
				if (_monaco != null) H5.Script.Write("{0}.setValue({1})", _monaco, value);
				else _text = value;
			}
		}

		public CodeEditor SetText(string text)
		{
			// Setting the same value again is skipped, since setValue would fire a content change
			// and trigger the change handlers and an error check.
			if (Text != text)
			{
				Text = text;
			}
			return this;
		}

		public IPosition GetPosition()
		{
			return H5.Script.Write<IPosition>("{0}.getPosition()", _monaco);
		}

		public void SetPosition(IPosition position)
		{
			H5.Script.Write("{0}.setPosition({1})", _monaco, position);
		}

		public CodeEditor SetLanguage(string lang)
		{
			_language = lang;
			if (_monaco != null)
			{
				H5.Script.Write("monaco.editor.setModelLanguage({0}.getModel(), {1})", _monaco, lang);
			}
			return this;
		}

		public CodeEditor OnChanged(Action onChanged)
		{
			// Handlers are chained rather than replaced, so the verifier hooked in by
			// ShowCompilationErrorsAsContentIsEntered keeps running alongside any later handler.
			// The newest handler runs first.
			if (_onChanged == null) _onChanged = onChanged;
			else
			{
				var previousOnChanged = _onChanged;
				_onChanged = () =>
				{
					onChanged();
					previousOnChanged();
				};
			}

			return this;
		}

		public void ReadOnly(bool readOnly = true)
		{
			_readOnly = readOnly;
		}

		public CodeEditor OnCompletion(Func<object, object, IPromise> onCompletion)
		{
			_onCompletion = onCompletion;
			return this;
		}

		public CodeEditor OnResolveCompletion(Func<object, object, CompletionItem, object, CompletionItem> onResolveCompletion)
		{
			_onResolveCompletion = onResolveCompletion;
			return this;
		}

		public static IPromise DefaultCSharpCompletion(object model, object position, string extraCode = "", bool isEndpoint = false, bool isQuery = false)
		{
			var p = new SimplePromise();

			Task.Run(async () =>
			{
				var line = ((dynamic)position).lineNumber;
				var col = ((dynamic)position).column;
				// Only the text up to the cursor is sent, so the cursor offset equals the code
				// length.
				string code = ((dynamic)model).getValueInRange(new { startLineNumber = 1, startColumn = 1, endLineNumber = line, endColumn = col });

				if (!string.IsNullOrEmpty(extraCode))
				{
					// Prepended code is joined with a newline, so the user's first line never
					// merges with its last line.
					code = extraCode + "\n" + code;
				}

				var req = new CodeCompletionRequest()
				{
					Code = code,
					Position = code.Length,
				};

				var completions = await REQ
					.New("code", "autocomplete", "code")
					.WithParameter("isEndpoint", isEndpoint.ToString())
					.WithParameter("isQuery", isQuery.ToString())
					.WithBody(req)
					.WithObjectLiteralResponse()
					.PostAsync<CompletionItem[]>()
					// A failed request gives no suggestions, so the promise below still settles.
					.ContinueWith(t => t.IsFaulted ? new CompletionItem[0] : t.Result);

				// Monaco expects an object with a suggestions array, not a bare array.
				p.Resolve(new { suggestions = completions });
			})
			.FireAndForget();

			return p;
		}

		/// <summary>
		/// Displays errors as markers in the gutter of the code editor, using the Monaco Editor API.
		/// </summary>
		public void SetModelMarkers(ReadOnlyArray<CodeEditorMarker> markers)
		{
			if (_monaco == null) return;
			H5.Script.Write("monaco.editor.setModelMarkers({0}.getModel(), 'server-validation', {1})", _monaco, markers);
		}

		public IComponent Build(Action<CodeEditor> onRendered = null, string width = "100%", string height = "100%", Action<object> options = null)
		{
			// Build may run only once, because it owns one editor element and one resize observer.
			if (_editorDiv != null) throw new Exception("Already built");

			_editorDiv = DIV();
			_editorDiv.style.width = width;
			_editorDiv.style.height = height;
			_editorDiv.style.overflow = "hidden";

			var resizeObserver = new ResizeObserver();
			resizeObserver.Observe(_editorDiv);
			// automaticLayout is off, so the editor is sized only through this observer and the
			// autoresize code.
			resizeObserver.OnResize = () => Refresh();

			DomObserver.WhenMounted(_editorDiv, () =>
			{
				Task.Run(async () =>
				{
					await Require.LoadScriptAsync("assets/js/monaco/vs/loader.min.js");

					// This is a hack to allow the monaco-loader to finish loading, because it uses Node-style "globals".
					await Task.Delay(300);

					// Assuming a reasonable amount of time has passed, then it should be safe to assume the element is still on the page.
					// However the developer did choose to remove it in less than 300 ms, so we can't really rely on the DomObserver alone.
					if (_editorDiv.IsMounted())
					{
						Init(onRendered, options);
					}
				})
				.FireAndForget();
			});

			return Raw(_editorDiv);
		}

		/// <summary>
		/// Attempts to force refresh of the editor's size.
		/// </summary>
		public void Refresh()
		{
			if (_monaco != null) H5.Script.Write("{0}.layout()", _monaco);
		}

		public CodeEditor ShowCompilationErrorsAsContentIsEntered(
			Func<string, Task<ReadOnlyArray<CompileError>>> verifier,
			string extraCode,
			bool checkImmediately = true
		)
		{
			if (verifier == null) return this;

			// A trailing newline is appended so the user's code always starts on a fresh line,
			// keeping the delta in SetModelMarkers equal to the number of prepended lines.
			_extraCode = string.IsNullOrWhiteSpace(extraCode) ? "" : extraCode + "\n";

			OnChanged(CheckForErrors);

			_checkImmediately = checkImmediately;
			_verifier = verifier;

			return this;
		}

		void CheckForErrors()
		{
			// Clear existing markers before checking new content.
			SetModelMarkers(new CodeEditorMarker[0]);

			clearTimeout(_lastTimeoutID);

			var code = Text;

			// Don't send an empty string.
			if (code.Trim() == "") return;

			// Each change cancels the pending check, so the verifier runs only once typing has
			// paused for 1000 ms.
			_lastTimeoutID = setTimeout((_) =>
			{
				_verifier(_extraCode + code)
					.ContinueWith((t) =>
					{
						var errors = t.Result;
						if (!_editorDiv.IsMounted())
						{
							// Prevents markers from being erroneously set after Monaco disposes the model.
							return;
						}

						// The check is skipped if the text changed while the verifier ran, so
						// markers never point into text they were not computed for.
						if (Text != code)
						{
							// Prevents markers from being set after *new* code has been entered.
							return;
						}

						// Markers were cleared before the check, so an empty result needs no call.
						if (errors.Any())
						{
							SetModelMarkers(errors, _extraCode);
						}
					});
			}, 1000);
		}

		public void SetModelMarkers(ReadOnlyArray<CompileError> errors, string extraCode)
		{
			// Each newline in the prepended code shifts server line numbers down by one. With
			// extraCode "a\nb\n" (delta 2), a server error on 0-based line 2 lands on Monaco line
			// 2 + 1 - 2 = 1.
			var delta = extraCode.Count(c => c == '\n');

			SetModelMarkers(errors.Select(error => new CodeEditorMarker()
			{
				// Monaco uses a 1-based index for this.
				startLineNumber = error.Location.Start.Line + 1 - delta,
				startColumn = error.Location.Start.Character + 1,

				endLineNumber = error.Location.End.Line + 1 - delta,
				endColumn = error.Location.End.Character + 1,

				message = error.Message,
				severity = MarkerSeverity.Error
			}).ToArray());
		}

		void Init(Action<CodeEditor> onRendered, Action<object> options)
		{
			// We have to cache this value in a local, because this value might-or-might-not be set
			// by the caller *after* this function is called; such changes are applied once the
			// editor exists.
			var text = _text;
			var language = _language;
			// The options object is built from values captured now; a later SetLanguage or Text
			// set before Monaco is created only updates the fields, which the editor takes on once
			// it is created.
			dynamic model = new
			{
				value = text,
				language,
				automaticLayout = false,
				minimap = new { enabled = false },
				fixedOverflowWidgets = true,

				theme = UI.Theme.IsDark ? "ui-dark" : "ui-light",

				renderLineHighlight = "inline",
				contextmenu = new { },
				readOnly = _readOnly,
				hover = new { enabled = true },
				lightbulb = new { enabled = true },
				lineDecorationsWidth = 10
			};

			// With autoresize the editor never scrolls vertically, so the mouse wheel is left to
			// scroll the page.
			if (_autoresizeToDisableVerticalScrolling) H5.Script.Write("{0}.scrollbar = {1}", model, new { alwaysConsumeMouseWheel = false });

			// Callers may change or add Monaco creation options here before the editor is created.
			options?.Invoke(model);

			Action onDidChangeModelContent = () =>
			{
				_onChanged?.Invoke();
			};

			// Monaco's intellisense options require both a return value *and* an argument, unlike our
			// no-argument delegates, so we're wrapping the options in separated delegates.
			//
			// Additonally, the `object`s are used instead of strong typing on the callbacks, because
			// someone at Microsoft decided to borrow types from the TypeScript compiler source, and
			// those types just straight-up do not compile, because <= isn't a valid operator in .NET.
			dynamic registerCompletionItemProvider = null;

			Action<dynamic> onInit = (e) =>
			{
				_monaco = e;
				// Text or language set while the editor script loaded only reached the fields, so
				// they are applied to the editor now.
				if (_text != text) Text = _text;
				if (_language != language) SetLanguage(_language);
				// Both themes use the background from the page's CSS variable. They are defined only
				// now, after the editor was created with one of their names, so that theme is set again.
				var bg = ToHex(Color.EvalVar("var(--tss-secondary-background-color)"));
				H5.Script.Write("monaco.editor.defineTheme('ui-light', { base: 'vs',      inherit: true, rules: [], colors: { 'editor.background': {0} } })", bg);
				H5.Script.Write("monaco.editor.defineTheme('ui-dark',  { base: 'vs-dark', inherit: true, rules: [], colors: { 'editor.background': {0} } })", bg);
				H5.Script.Write("monaco.editor.setTheme({0}.theme)", model);

				onRendered?.Invoke(this);

				Func<dynamic, dynamic, IPromise> provideCompletionItems = (model, position) =>
				{
					// Completion providers are registered per language, not per editor, so with
					// several editors on a page each one must answer only for its own model.
					if (e.getModel() != model) return null;

					return _onCompletion?.Invoke(model, position);
				};

				Func<dynamic, dynamic, CompletionItem, dynamic, CompletionItem> resolveCompletionItem = (model, position, item, token) =>
				{
					// When no resolver is set, the item is returned unchanged so Monaco still
					// shows it.
					return _onResolveCompletion?.Invoke(model, position, item, token) ?? item;
				};

				registerCompletionItemProvider = H5.Script.Write<object>(
					"monaco.languages.registerCompletionItemProvider(language, { provideCompletionItems: (model, position) => {0}(model, position), resolveCompletionItem: (model, position, item, token) => {1}(model, position, item, token) });",
					provideCompletionItems, resolveCompletionItem);

				// The editor is disposed once its element leaves the DOM, which releases the model
				// and fires the disposal handler above.
				DomObserver.WhenRemoved(_editorDiv, () =>
				{
					if (_monaco != null)
					{
						H5.Script.Write("{0}.dispose()", _monaco);
					}
				});

				if (_checkImmediately)
				{
					CheckForErrors();
				}
			};

			// When the editor is disposed, its completion provider is unregistered so it stops
			// answering for the language.
			Action onInitDisposed = () =>
			{
				if (registerCompletionItemProvider != null)
				{
					registerCompletionItemProvider.dispose();
					registerCompletionItemProvider = null;
				}
			};
			var autoresize = _autoresizeToDisableVerticalScrolling;
			var editorDiv = _editorDiv;
			H5.Script.Write(
				@"
                require.config({paths: {'vs': './assets/js/monaco/vs' } });
                require(['vs/editor/editor.main'], function() {
                    var edt = monaco.editor.create({0}, {1});
                    edt.onDidChangeModelContent({2});
                    edt.onDidDispose({3});
                    onInit(edt);
                    if ({4}) {
                        var prevHeight = 0;

                        var updateEditorHeight = function () {
                            var editorElement = edt.getDomNode();
                            if (!editorElement) { return; }
                            var lineHeight = edt.getOption(monaco.editor.EditorOption.lineHeight);
                            var lineCount = edt.getModel() == null ? 1 : edt.getModel().getLineCount();
                            var height = edt.getTopForLineNumber(lineCount + 1) + lineHeight;

                            if (prevHeight !== height) {
                                prevHeight = height;
                                editorElement.style.height = height + 'px';
                                edt.layout();
                            }
                        };

                        edt.onDidChangeModelDecorations(function () {
                            updateEditorHeight(); // typing
                            requestAnimationFrame(updateEditorHeight); // folding
                        });
                    }
                });", editorDiv, model, onDidChangeModelContent, onInitDisposed, autoresize);
		}

		static string ToHex(string rgb)
		{
			// Hex values and unknown formats pass through unchanged. Only "rgb(r, g, b)" is
			// converted, and after splitting, part 0 is "rgb".
			if (rgb.StartsWith("#")) return rgb;
			else if (rgb.StartsWith("rgb("))
			{
				var cs = rgb.Split(new[] { '(', ',', ')' }, StringSplitOptions.RemoveEmptyEntries);
				return Color.FromArgb(byte.Parse(cs[1]), byte.Parse(cs[2]), byte.Parse(cs[3])).ToHex();
			}
			else return rgb;
		}
	}
}
