/*
 * Builds a scrollable vertical form that edits a SettingsHolder, with one labelled editor per
 * setting, chosen by the setting's lower-cased type string and, for some types, by its name.
 * Create returns a deferred component, and CreateAsync fills it. CreateAsync sorts the settings by
 * GetOrder and then by name, and routes each one through the local AddSetting, which shares the
 * stack and the focus flag. Most editors write the user's input back into setting.Value as a
 * string, and many then call validator.Revalidate. FieldName is never rendered alone: it is edited
 * together with NodeType.
 */
#pragma warning disable CA1416

using H5;
using H5.Core;
using Mosaik.FrontEnd;
using Mosaik.Helpers;
using Mosaik.Schema;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Microsoft.CSharp;
using Tesserae;
using TNT;
using Mosaik.FrontEnd.Helpers;
using static H5.Core.dom;

namespace Mosaik.Components {

	public static class SettingsHolderEditor {

		/// <summary>
		/// The form is not built here; CreateAsync runs inside UI.Defer, so the settings appear
		/// only once that task completes, including any awaited entity fetch.
		/// </summary>
		public static IComponent Create(Validator validator, SettingsHolder settings, string extraCodeForMonaco = null, string[] codeVerificationEndpoint = null, Action<Stack> beforeSettings = null) {

			return UI.Defer(() => CreateAsync(validator, settings, extraCodeForMonaco, codeVerificationEndpoint, beforeSettings)).WS();
		}

		private static async Task<IComponent> CreateAsync(Validator validator, SettingsHolder settings, string extraCodeForMonaco = null, string[] codeVerificationEndpoint = null, Action<Stack> beforeSettings = null) {

			var stack = UI.Stack().S().ScrollY();
			// Only the very first editor added can take focus. Because the flag is cleared on
			// every call, if that first editor is not a TextBox then no editor gets focus.
			var first = true;

			// The label shows the split field name, plus an info button carrying the help message
			// as its tooltip when one is given. When grow is false the editor becomes the label's
			// content. When grow is true, the label and the editor are added as separate stack
			// children, so the editor can take the remaining height.
			void AddSetting(string fieldName, IComponent editor, string helpMessage, bool isInline = true, bool grow = false) {

				IComponent labelText;

				if (first && editor is TextBox textBox) textBox.Focus();
				first = false;

				if (fieldName == "IgnoreCertificateErrors") {
					labelText = UI.TextBlock(T.t("Disable Certificate Validation (unsafe)"));
				} else {
					labelText = UI.TextBlock(fieldName.InsertSpaceBeforeUpperCase());
				}

				if (!string.IsNullOrWhiteSpace(helpMessage)) {
					labelText = UI.HStack().AlignItemsCenter().Children(labelText, UI.Button("").LessPadding().NoMargin().SetIcon(UIcons.Info).Tooltip(helpMessage));
				}

				var label = UI.Label(labelText);

				if (!grow) {
					if (isInline) label.Inline().AutoWidth(1).AlignStart().WS();
					label.SetContent(editor);
					stack.Add(label);
				} else {
					stack.Add(label.AutoWidth(1).AlignStart());
					stack.Add(editor.WS().H(10).Grow(1));
				}

				// Each row gets a class built from the raw field name, for example
				// "setting-for-Url".
				label.Class("setting-for-" + fieldName);
			}

			// This runs before any setting is added, so whatever it puts on the stack appears
			// above the settings.
			beforeSettings?.Invoke(stack);

			if (settings != null) {

				// Lower ranks come first and ties are broken by name. Url and Bucket both rank
				// 155, so Bucket is shown before Url. Names with no listed rank (100000) follow
				// alphabetically, ahead of the two batch-size settings.
				foreach (var setting in settings.OrderBy(s => GetOrder(s)).ThenBy(s => s.Name)) {

					// Lower-casing lets "String" and "string" reach the same case label, since
					// every case label below is lower case.
					var type = setting.Type.ToLower();

					// special case FieldName ; it's special
					if (setting.Name == "FieldName") continue;

					switch (type) {

						case "string":
						case "string[]":
						case "uid128[]":

							if (setting.Name == "NodeType") {

								// When a FieldName setting exists, NodeType and FieldName are
								// edited as one pair in a single picker.
								if (settings.Any(f => f.Name == "FieldName")) {

									var fieldNameSetting = settings.First(f => f.Name == "FieldName");

									if (setting.IsReadOnly) {

										// In read-only mode the pair is shown as plain text,
										// joining the node display name and the spaced field name
										// with " > ".
										AddSetting(setting.Name, UI.TextBlock(Mosaik.NodeRenderer.GetDisplayName(setting.Value) + " > " + fieldNameSetting.Value.InsertSpaceBeforeUpperCase()), setting.HelpMessage);

									} else {

										var (popup, observable) = Mosaik.UI.NodeTypesAndFieldNamesSingleSelectDropdown(null, (setting.Value, fieldNameSetting.Value), addOptionForEmpty: true, addOptionForAll: false);

										observable.Observe((v) => {

											// Both parts must be non-empty to be stored. A choice
											// with either part empty clears both settings to null,
											// so they never hold half a pair.
											if (!String.IsNullOrEmpty(v.Item1) && !String.IsNullOrEmpty(v.Item2)) {
												setting.Value = v.Item1;
												fieldNameSetting.Value = v.Item2;
											} else {
												setting.Value = null;
												fieldNameSetting.Value = null;
											}

										});

										AddSetting(setting.Name, popup, setting.HelpMessage);
									}

								} else {

									// Without a FieldName setting this is a plain node-type
									// dropdown. Read-only only disables it, rather than replacing
									// it with text.
									var nodesTypesDropdown = Mosaik.UI.NodeTypesSingleSelectDropdown(null, setting.Value, addOptionForEmpty: true, addOptionForAll: false);
									if (setting.IsReadOnly) nodesTypesDropdown.IsEnabled = false;
									nodesTypesDropdown.AsObservable().Observe((v) => setting.Value = v.Value);
									AddSetting(setting.Name, nodesTypesDropdown, setting.HelpMessage);

								}

							} else if (type == "string" && setting.Name.Contains("Code") && codeVerificationEndpoint != null && extraCodeForMonaco != null) {

								// As the user types, the editor text is POSTed as the request body
								// to the verification endpoint and compile errors are expected
								// back. The same extra code is passed to both the checker and
								// completion.
								var codeEditorRun = new Mosaik.Helpers.CodeEditor().SetLanguage("csharp").SetText(setting.Value ?? setting.Default ?? "")
									.ShowCompilationErrorsAsContentIsEntered(verifier: (code) => REQ.New(codeVerificationEndpoint).WithStringBody(code).PostAsync<ReadOnlyArray<CompileError>>(), extraCode: extraCodeForMonaco)
									.OnCompletion((m, p) => Mosaik.Helpers.CodeEditor.DefaultCSharpCompletion(m, p, extraCodeForMonaco));
								codeEditorRun.OnChanged(() => setting.Value = codeEditorRun.Text);
								
								if (setting.IsReadOnly) codeEditorRun.ReadOnly();

								// The editor is built 70vw wide and 200px high, and added with
								// grow so that it gets a row of its own.
								var editor = codeEditorRun.Build(null, "70vw", "200px");

								AddSetting(setting.Name, editor, setting.HelpMessage, false, true);

							} else if (type.EndsWith("[]")) {

								switch (type) {

									case "string[]":

										if (setting.Name == "NodeTypes" || setting.Name == "NodesToFollow") {

											// A null value, like in EdgesToFollow and
											// EntityTypesToIgnore, preselects nothing.
											var nodesTypesDropdown = Mosaik.UI.NodeTypesMultiSelectDropdown(null, setting.Value?.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>(), true);
											// The selection is stored ';'-joined, so choosing A
											// and B stores "A;B".
											nodesTypesDropdown.AsObservable().Observe((v) => setting.Value = string.Join(";", v));
											if (setting.IsReadOnly) nodesTypesDropdown.IsEnabled = false;
											AddSetting(setting.Name, nodesTypesDropdown, setting.HelpMessage);

										} else if (setting.Name == "EdgesToFollow") {

											var edgesTypesDropdown = Mosaik.UI.EdgeTypesMultiSelectDropdown(null, setting.Value?.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>());
											edgesTypesDropdown.AsObservable().Observe((v) => setting.Value = string.Join(";", v));
											if (setting.IsReadOnly) edgesTypesDropdown.IsEnabled = false;
											AddSetting(setting.Name, edgesTypesDropdown, setting.HelpMessage);


										} else if (setting.Name == "EntityTypesToIgnore") {

											// The whole form waits on this fetch. If it fails, the
											// exception surfaces from CreateAsync.
											var entities = await API.NLP.GetEntities();
											var current = setting.Value?.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();

											// Stored names that are missing from the fetched
											// entities are not preselected. Once the selection
											// changes, the value is rebuilt from the selection
											// alone, so those names drop out.
											var selectedEntities = entities.Where(e => current.Contains(e.Name)).ToArray();

											var entitiesDropdown = Mosaik.UI.EntitiesMultiSelectDropdown(preselected: selectedEntities);
											entitiesDropdown.AsObservable().Observe((v) => setting.Value = string.Join(";", v.Select(s => s.Name)));
											if (setting.IsReadOnly) entitiesDropdown.IsEnabled = false;

											AddSetting(setting.Name, entitiesDropdown, setting.HelpMessage);

										} else {

											// The list editor splits and joins on ';', and its
											// combined text is stored unchanged.
											AddSetting(setting.Name, new StringArrayEditor(setting.Value ?? setting.Default ?? "", ';').SetPlaceHolderFromSetting(setting).OnChange((input) => setting.Value = input.Value).Disabled(setting.IsReadOnly).WS(), setting.HelpMessage);


										}

										break;

									default:

										AddSetting(setting.Name, new StringArrayEditor(setting.Value ?? setting.Default ?? "", ';').SetPlaceHolderFromSetting(setting).OnChange((input) => setting.Value = input.Value).Disabled(setting.IsReadOnly).WS(), setting.HelpMessage);

										break;

								}

							} else {

								if (setting.Name == "Password") {

									AddSetting(setting.Name, UI.TextBox(setting.Value ?? setting.Default ?? "")
										.Password()
										.SetPlaceHolderFromSetting(setting)
										.OnInput((tb, a) => {
											setting.Value = tb.Text;
											validator.Revalidate();
										})
										, setting.HelpMessage);

								} else if (setting.Name.Contains("PromptTemplate")) {

									// Read-only prompt templates are shown as secondary text;
									// otherwise an 80-high text area is used.
									AddSetting(setting.Name, UI.If(setting.IsReadOnly,
										() => UI.TextBlock(setting.Value).P(8).Secondary(),
										() => UI.TextArea(setting.Value ?? setting.Default ?? "")
										.SetPlaceHolderFromSetting(setting)
										.H(80)
										.OnInput((tb, a) => {
											setting.Value = tb.Text;
											validator.Revalidate();
										})
									), setting.HelpMessage);

								} else {

									AddSetting(setting.Name, UI.If(setting.IsReadOnly,
										() => UI.TextBlock(setting.Value).P(8).Secondary(),
										() => UI.TextBox(setting.Value ?? setting.Default ?? "")
										.SetPlaceHolderFromSetting(setting)
										.OnInput((tb, a) => {
											setting.Value = tb.Text;
											validator.Revalidate();
										})
									), setting.HelpMessage);

								}

							}

							break;

						case "enum[]":

							// Stored as a ';'-separated list. Empty segments are dropped, so
							// "A;;B" preselects A and B; a null value preselects nothing.
							var values = setting.Value?.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToArray() ?? Array.Empty<string>();

							// Items are the raw ValidValues, unlike the single enum case, which
							// inserts spaces into the displayed names.
							var enumDropdown = new MultiSelectTypedDropdown<string>(
								ObservableListOfGroupedItems.ForFlatListOfItems(setting.ValidValues.AsReadOnlyArray()),
								(s) => UI.DropdownItem(s, ""),
								false,
								values,
								null
							);

							enumDropdown.AsObservable().Observe((selected) => {
								setting.Value = String.Join(";", selected);
							});

							AddSetting(setting.Name, enumDropdown, setting.HelpMessage);

							break;

						case "link":

							IComponent linkselector = null;

							// A blank link shows a note instead of a button, so the click handler
							// below normally sees a value. It still throws in case the value is
							// blanked after rendering.
							if (string.IsNullOrWhiteSpace(setting.Value)) linkselector = UI.TextBlock("- Not available yet -").Secondary();
							else linkselector = UI.Button(T.t("Click here")).SetIcon(UIcons.Share).Success().Compact().OnClickSpinWhile(async () => {

								if (string.IsNullOrWhiteSpace(setting.Value)) throw new Exception("Got a 'link' setting with null/blank value");

								// Paths that begin with "api/" after any leading slashes are first
								// fetched, and the response text becomes the target. For example,
								// "/api/x" is requested and the browser then goes to the returned
								// address; any other value is navigated to directly.
								if (setting.Value.TrimStart('/').StartsWith("api/")) {

									var destination = window.location;

									var relative = await REQ.FromURL(setting.Value).GetAsync();

									destination.href = relative;

								} else {

									window.location.href = setting.Value;

								}

							});

							AddSetting(setting.Name, linkselector, setting.HelpMessage);

							break;

						case "uid128":

							AddSetting(setting.Name, UI.TextBox(setting.Value ?? setting.Default ?? "")
								.SetPlaceHolderFromSetting(setting)
								.OnInput((tb, a) => setting.Value = tb.Text)
								.Validation(tb => UID.UID128.IsValid(tb.Text) ? null : "Invalid UID128", validator)
								.Disabled(setting.IsReadOnly)
								, setting.HelpMessage);

							break;

						case "byte":

							AddSetting(setting.Name, UI.TextBox(setting.Value ?? setting.Default ?? "")
								.SetPlaceHolderFromSetting(setting)
								.Validation(tb => String.IsNullOrWhiteSpace(tb.Text) || byte.TryParse(tb.Text, out var result) ? null : "Invalid number", validator)
								.OnInput((tb, a) => setting.Value = byte.TryParse(tb.Text, out var o) ? tb.Text : "")
								.Disabled(setting.IsReadOnly)
								, setting.HelpMessage);

							break;

						case "uint":

							// Same pattern as byte, but with uint's range, so "-1" is rejected and
							// stored as "".
							AddSetting(setting.Name, UI.TextBox(setting.Value ?? setting.Default ?? "")
								.SetPlaceHolderFromSetting(setting)
								.Validation(tb => String.IsNullOrWhiteSpace(tb.Text) || uint.TryParse(tb.Text, out var result) ? null : "Invalid number", validator)
								.OnInput((tb, a) => setting.Value = uint.TryParse(tb.Text, out var o) ? tb.Text : "")
								.Disabled(setting.IsReadOnly)
								, setting.HelpMessage);

							break;

						case "ulong":

							AddSetting(setting.Name, UI.TextBox(setting.Value ?? setting.Default ?? "")
								.SetPlaceHolderFromSetting(setting)
								.Validation(tb => String.IsNullOrWhiteSpace(tb.Text) || ulong.TryParse(tb.Text, out var result) ? null : "Invalid number", validator)
								.OnInput((tb, a) => setting.Value = ulong.TryParse(tb.Text, out var o) ? tb.Text : "")
								.Disabled(setting.IsReadOnly)
								, setting.HelpMessage);

							break;

						case "int":

							// As above for int: "3000000000" overflows int, so it is flagged and
							// stored as "", while the long case below accepts it.
							AddSetting(setting.Name, UI.TextBox(setting.Value ?? setting.Default ?? "")
								.SetPlaceHolderFromSetting(setting)
								.Validation(tb => String.IsNullOrWhiteSpace(tb.Text) || int.TryParse(tb.Text, out var result) ? null : "Invalid number", validator)
								.OnInput((tb, a) => setting.Value = int.TryParse(tb.Text, out var o) ? tb.Text : "")
								.Disabled(setting.IsReadOnly)
								, setting.HelpMessage);

							break;

						case "long":

							AddSetting(setting.Name, UI.TextBox(setting.Value ?? setting.Default ?? "")
								.SetPlaceHolderFromSetting(setting)
								.Validation(tb => String.IsNullOrWhiteSpace(tb.Text) || long.TryParse(tb.Text, out var result) ? null : "Invalid number", validator)
								.OnInput((tb, a) => setting.Value = long.TryParse(tb.Text, out var o) ? tb.Text : "")
								.Disabled(setting.IsReadOnly)
								, setting.HelpMessage);

							break;

						case "float":
						case "double":

							// A float is parsed as float and a double as double, and an accepted
							// value is stored as typed.
							AddSetting(setting.Name, UI.TextBox(setting.Value ?? setting.Default ?? "")
								.SetPlaceHolderFromSetting(setting)
								.Validation(tb => String.IsNullOrWhiteSpace(tb.Text) || (type == "float" ? float.TryParse(tb.Text, out _) : double.TryParse(tb.Text, out _)) ? null : "Invalid number", validator)
								.OnInput((tb, a) => setting.Value = (type == "float" ? float.TryParse(tb.Text, out _) : double.TryParse(tb.Text, out _)) ? tb.Text : "")
								.Disabled(setting.IsReadOnly)
								, setting.HelpMessage);

							break;

						case "bool":

							// A null or unparseable value starts unchecked. The parse ignores
							// case, so "true" and "True" both start checked, and the value is
							// written back as "True" or "False".
							var initialValue = bool.TryParse(setting.Value, out var validbool) ? validbool : false;
							AddSetting(setting.Name, UI.Toggle().Checked(initialValue)
								.OnChange((t, a) => {

									// feature flag? do not allow enabling feature if not licensed
									if (App.InterfaceSettings.Features.FeatureEnabled(setting.FeatureFlagName)) {

										setting.Value = t.IsChecked ? "True" : "False";

									} else {

										// The toggle reverts to the value it had when the form was
										// rendered, not to the last stored value, and the setting
										// is left unchanged.
										t.Checked(initialValue);
										LicenseFeatureFlagCheckModal.ShowLicenseCheck(setting.FeatureFlagName);

									}
									validator.Revalidate();
								})
								.Disabled(setting.IsReadOnly)
								, setting.HelpMessage);

							break;


						case "enum":

							// Value takes precedence over Default, and with neither set the first
							// item is marked as selected without storing anything. A value missing
							// from ValidValues gives index -1, so no item is marked.
							var selectedIndex =
								!String.IsNullOrEmpty(setting.Value) ? Array.IndexOf(setting.ValidValues, setting.Value) :
								!String.IsNullOrEmpty(setting.Default) ? Array.IndexOf(setting.ValidValues, setting.Default) : 0;

							var items = setting.ValidValues.Select((v, i) =>

									UI.DropdownItem(v.InsertSpaceBeforeUpperCase(), "")
										.SelectedIf(i == selectedIndex)
										.OnSelected(_ => {
											setting.Value = v;
											validator.Revalidate();
										})

								).ToArray();

							var dropdown = UI.Dropdown().Items(items).Disabled(setting.IsReadOnly);

							AddSetting(setting.Name, dropdown, setting.HelpMessage);

							break;

						case "timespan":

							// No format check is done; the raw text is stored as typed.
							AddSetting(setting.Name, UI.TextBox(setting.Value ?? setting.Default ?? "")
								.SetPlaceHolderFromSetting(setting)
								.OnInput((tb, a) => setting.Value = tb.Text)
								.Disabled(setting.IsReadOnly)
								, setting.HelpMessage);

							break;

						case "permissionssetting":

							// A blank value starts from an empty PermissionsSetting; otherwise the
							// stored JSON is deserialized.
							var permissionsSetting = (String.IsNullOrWhiteSpace(setting.Value)) ? new PermissionsSetting() : JsonConvert.DeserializeObject<PermissionsSetting>(setting.Value);

							// these comes in as an array that might be sorted differently than the one we provide
							// to create the initial <select> options. Because we don't re-render settings
							// once rendered the first time, if we don't sort the array assigned to
							// setting.Value, we won't detect change that aren't actually there
							// if we simply change the order via drag and drop. we need to sort first.
							var initialList = permissionsSetting.UsersAndAccessGroupsToRestrictTo != null ? new ReadOnlyArray<UID.UID128>(permissionsSetting.UsersAndAccessGroupsToRestrictTo.OrderBy(u => u).ToArray()) : new ReadOnlyArray<UID.UID128>(new UID.UID128[]{});

							
							AddSetting(setting.Name, SettingsHolderRenderer.RenderPermissions(initialList, setting.IsReadOnly, (newOwners) => {
								
								// sort for comparison, because the array gets sorted by drag and drop but ignores the actual
								// array order in which it was settings
								if (!initialList.SequenceEqual(newOwners.OrderBy(u => u))) setting.Value = JsonConvert.SerializeObject(new PermissionsSetting { UsersAndAccessGroupsToRestrictTo = newOwners, NeedsResync = true });

							}), setting.HelpMessage);

							break;

						case "json":

							// Existing JSON is re-indented with two spaces for display, and a
							// missing value and default render as "null". Input is stored as typed
							// even when it fails to parse; only the validator reports it.
							AddSetting(setting.Name, UI.If(setting.IsReadOnly,
								() => UI.TextBlock(H5.Core.es5.JSON.stringify(H5.Core.es5.JSON.parse(setting.Value ?? setting.Default ?? "null"), null, 2)).P(8).Secondary(),
								() => UI.TextArea(H5.Core.es5.JSON.stringify(H5.Core.es5.JSON.parse(setting.Value ?? setting.Default ?? "null"), null, 2))
								.MinHeight(300.px())
								.SetPlaceHolderFromSetting(setting)
								.Validation((textBox) => {

									try {
										H5.Core.es5.JSON.parse(textBox.Text);
										return null;
									} catch(Exception) {
										return "entered value is not a proper json value";
									}

								}, validator)
								.OnInput((tb, a) => {
									setting.Value = tb.Text;
								})
							), setting.HelpMessage);

							break;

						// Object settings get no editor and no row.
						case "object":

							break;

						default:

							// An unknown type raises an error toast and is skipped, and the
							// remaining settings still render.
							UI.Toast().Error("Error rendering property " + setting.Name + " of type " + setting.Type + ".");
							break;

					}

			}}

			return stack;

		}

		/// <summary>
		/// These ranks drive the form order. MinimumBatchSize and MaximumBatchSize sit at the top
		/// of the int range, so they come last, with Minimum just before Maximum. The FieldName
		/// rank has no effect, because that setting is never rendered on its own.
		/// </summary>
		static int GetOrder(Setting s) {

			switch (s.Name) {
				case "IndexName":
					return 100;
				case "TaskName":
					return 100;
				case "Source":
					return 120;
				case "Schedule":
					return 130;
				case "Permissions":
					return 150;
				case "Url":
					return 155;
				case "Bucket":
					return 155;
				case "UserName":
					return 160;
				case "Password":
					return 170;
				case "SecretKey":
					return 170;
				case "NodeType":
					return 200;
				case "FieldName":
					return 300;
				case "Code":
					return 400;
				case "TaskCode":
					return 410;
				case "ConditionCode":
					return 420;
				case "MinimumBatchSize":
					return Int32.MaxValue-1;
				case "MaximumBatchSize":
					return Int32.MaxValue-0;
				default:
					return 100000;
			}
		}

		/// <summary>
		/// The same placeholder is applied to all three editor kinds that can show one.
		/// </summary>
		static TextBox SetPlaceHolderFromSetting(this TextBox source, Setting setting) => source.SetPlaceholder(GetPlaceHolderMessage(setting));
		static TextArea SetPlaceHolderFromSetting(this TextArea source, Setting setting) => source.SetPlaceholder(GetPlaceHolderMessage(setting));
		static StringArrayEditor SetPlaceHolderFromSetting(this StringArrayEditor source, Setting setting) => source.SetPlaceholder(GetPlaceHolderMessage(setting));


		/// <summary>
		/// Shows the default, or the translated "[empty]" when the default is blank. The final text
		/// is passed through translation again with the value already inserted.
		/// </summary>
		static string GetPlaceHolderMessage(Setting setting) {

			var placeHolderMessage = string.IsNullOrWhiteSpace(setting.Default) ? T.t("[empty]") : setting.Default;
			return T.t($"Default: {placeHolderMessage}");

		}
	}
}

#pragma warning restore CA1416
