/*
 * Builds schema-driven forms for creating and editing nodes, plus a searchable editor for a node's
 * aliases. Creation goes ShowNewNodeModal → RenderEmpty, and editing goes ShowModal or ViewAsync →
 * Render. Both fill a field-name-to-TextBox dictionary through EditNodeStack, and their Save
 * handlers read that dictionary back. Each field's editability and validator come from
 * TryToGetValidator, chosen by the field's schema type and type name. The alias editor holds an
 * ObservableList that Reload clears and refills from the server after every add or delete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.Schema;
using Mosaik.Schema.DataImport;
using H5;
using H5.Core;
using Tesserae;
using static Tesserae.UI;
using Mosaik;
using Mosaik.Helpers;
using Newtonsoft.Json;
using TNT;
using UID;

namespace Mosaik.Components
{
	public static class NodeEditor
	{
		/// <summary>
		/// One row of the alias list; it carries the node and alias ids needed to delete itself and
		/// a Reload callback that refreshes the whole list afterwards.
		/// </summary>
		public class SearchableAlias : ISearchableItem
		{
			public UID128 NodeUID;
			public UID128 AliasUID;
			public string Alias;
			public Language Language;
			public Action Reload;

			public SearchableAlias(UID128 nodeUID, UID128 aliasUID, string alias, Language language, Action reload)
			{
				(NodeUID, AliasUID, Alias, Language) = (nodeUID, aliasUID, alias, language);
				Reload = reload;
			}

			public bool IsMatch(string searchTerm)
			{
				// Case-insensitive substring match by lowercasing both sides; an empty search term
				// matches every alias.
				return Alias.ToLower().Contains(searchTerm.ToLower());
			}

			public IComponent Render()
			{
				return
					Card(
						HStack().Children(
							HStack().Children(
								Languages.GetFlagComponent(Language),
								TextBlock(Alias)
									.AlignCenter()
							).Width(100.px())
							.Grow(),
							
							Button("").Danger().Compact().SetIcon(UIcons.Remove)
								.OnClick(async (s, e) =>
								{
									// True only when every character is lowercase, so "paris"
									// gives true, while "Paris" and "new york" give false because
									// a space is not lowercase.
									bool ignoreCase = Alias.All(char.IsLower);

									await Mosaik.API.Nodes.DeleteAlias(NodeUID, AliasUID, Alias, Language, ignoreCase);
									
									// Runs after the delete has finished, so the refreshed list no
									// longer contains this alias.
									Reload.Invoke();
								})
						).S()
					)
				.S();
			}
		}

		/// <summary>
		/// Counts aliases per language code and returns the most frequent one, for example en, en,
		/// de gives English; with no aliases it returns Unspecified. On a tie, the later of the
		/// tied entries in the dictionary's enumeration wins, because the comparison is strictly
		/// greater-than.
		/// </summary>
		public static Language GetProminentLanguage(Alias[] aliases)
		{
			Dictionary<string, int> languageCounts = new Dictionary<string, int>();

			foreach (Alias alias in aliases)
			{
				// A language seen for the first time starts from 0, so its first alias gives a
				// count of 1.
				languageCounts[alias.Language] = languageCounts.GetValueOrDefault(alias.Language, 0) + 1;
			}

			if (languageCounts.Count > 0)
				return Languages.CodeToEnum(languageCounts.Aggregate((l, r) => l.Value > r.Value ? l : r).Key);

			return Language.Unspecified;
		}

		/// <summary>
		/// Fire-and-forget because it is async void: callers cannot await it. Each rebuilt item
		/// gets a closure that calls Reload again with the same list, so deletes keep refreshing
		/// it.
		/// </summary>
		private static async void Reload(UID128 nodeUID, ObservableList<SearchableAlias> aliasesObservable)
		{
			AliasesList updatedList = await Mosaik.API.Nodes.ListAliases(nodeUID);

			// Clearing happens only after the fetch returns, so the list does not sit empty while
			// waiting on the server.
			aliasesObservable.Clear();
			aliasesObservable.AddRange(updatedList.Aliases
				.Select(a => new SearchableAlias(nodeUID, a.UID, a.Value, Languages.CodeToEnum(a.Language), () => Reload(nodeUID, aliasesObservable)))
				.ToArray());
		}

		/// <summary>
		/// Renders asynchronously through Defer. The first fetch is kept only to pick the default
		/// language for new aliases and is not updated after later adds or deletes.
		/// </summary>
		public static IComponent RenderNodeAliasEditor(Node node)
		{
			return Defer(async () =>
			{
				AliasesList aliases = await Mosaik.API.Nodes.ListAliases(node.UID);
				ObservableList<SearchableAlias> aliasesObservable = new ObservableList<SearchableAlias>();
				// Not awaited, so the list can render empty and fill in once the second fetch
				// returns.
				Reload(node.UID, aliasesObservable);

				return
					SearchableList(aliasesObservable)
						.S()
						.AfterSearchBox(
							HStack().AlignItemsCenter().Children(
								Button("").SetIcon(UIcons.Add).SetText(T.t("Add Alias")).OnClick((s, e) =>
								{
									// A new modal is built on each click; Var captures the inputs
									// so SaveAlias can read them when Save is pressed.
									Modal modal = Modal();
									
									modal.SetHeader(TextBlock(T.t("Add Alias")).SemiBold().Primary()).Content(
											VStack().Children(
												Label(T.t("Alias")).SetContent(
													TextBox("").Var(out TextBox textBox)
														.SetPlaceholder(T.t("Alias text ..."))
												),
												
												Label(T.t("Language")).SetContent(
													Mosaik.UI.LanguagesSingleSelectDropdown(null, selectedItem: GetProminentLanguage(aliases.Aliases))
														.Var(out var langDropdown)
												),
												
												Label(T.t("Ignore Case")).SetContent(
													CheckBox(T.t("Ignore Case")).Checked(true).AlignCenter()
														.Var(out var ignoreCaseCheckbox)
												)
											)
										)
										.SetFooterCommands(
											Button(T.t("Save")).SetIcon(UIcons.Check).Primary()
												.Var(out var confirmButton).OnClickSpinWhile(async () =>
											{
												// If AddAlias throws, the reload and hide inside
												// SaveAlias are skipped and the modal stays open.
												await SaveAlias(
													node,
													aliasesObservable,
													textBox,
													langDropdown,
													ignoreCaseCheckbox,
													modal
												);
											})
										)
										.Show();
								})
							)
						)
						.WithNoResultsMessage(() => BackgroundArea(Card(TextBlock(T.t("No Alias found"))).S()));
			}).S();
		}

		/// <summary>
		/// With no language selected, GetValueOrDefault sends the Language enum's default value.
		/// </summary>
		private static async Task SaveAlias(Node node, ObservableList<SearchableAlias> aliasesObservable, TextBox textBox,
			SingleSelectTypedDropdown<Language> langDropdown, CheckBox ignoreCaseCheckbox, Modal modal)
		{
			await Mosaik.API.Nodes.AddAlias(node.UID, textBox.Text, langDropdown.SelectedItem.GetValueOrDefault(),
				ignoreCaseCheckbox.IsChecked);
			Reload(node.UID, aliasesObservable);

			modal.Hide();
		}

		/// <summary>
		/// Adds one labeled text box per schema field and registers each box it shows in fieldsDict
		/// under the field name. Callers read those boxes on save. Add throws if the name is
		/// already present in fieldsDict.
		/// </summary>
		public static Stack EditNodeStack(SchemaDefinition schema, Dictionary<string, TextBox> fieldsDict, Node existingNode = null, HashSet<string> filterFields = null, bool ignoreNonEditable = false)
		{
			Stack stack = Tesserae.UI.Stack(Tesserae.Stack.Orientation.Vertical).Vertical().PR(8);

			if (schema.Fields.Any())
			{
				foreach (FieldDefinition field in schema.Fields)
				{
					// if the filterFields is null (not provided), show all fields
					if(filterFields != null && !filterFields.Contains(field.Name))
						continue;
					
					// The current value is tried as a string first, then as the raw value
					// serialized to JSON, and falls back to empty if both throw.
					string existingValue = "";
					if (existingNode != null)
					{
						try
						{
							existingValue = existingNode.GetString(field.Name);
						}
						catch
						{
							try
							{
								// Non-string values such as a number 5 or a list come out as "5"
								// or a JSON array literal.
								existingValue = H5.Core.es5.JSON.stringify(existingNode.UnsafeGetAs<object>(field.Name));
							}
							catch
							{
								existingValue = "";
							}
						}
					}

					TextBox newTextBox = Tesserae.UI.TextBox(existingValue);
					string label = "[" + field.Type + "]";

					// && binds tighter than ||, so this reads (editing and key field) or hidden. A
					// key field is editable on a new node, but hidden fields are read-only in both
					// cases.
					if (existingNode != null && field.Name == schema.Key || field.Hidden)
					{
						label += " readonly";
						newTextBox.Disabled();
					}
					else
					{
						// A null validator means a reference field or an unrecognised type, and
						// the box is disabled.
						Func<TextBox, string> validator = TryToGetValidator(field);
						if (validator == null)
						{
							label += T.t(" - Edit unavailable");
							newTextBox.Disabled();
						}
						else
						{
							newTextBox.Validation(validator);
						}
					}

					// Skipped boxes also stay out of fieldsDict, so their values are never sent on
					// save.
					if (ignoreNonEditable && newTextBox.IsEnabled == false)
					{
						// skip this field: not editable and nonEditable is true
					}
					else
					{
						fieldsDict.Add(field.Name, newTextBox);

						Label formElement =
							Label(
								HStack().Children(
									TextBlock(field.Name)
										.SemiBold().PR(8),
									TextBlock(label)
								)
							)
							.Inline().AutoWidth()
							.SetContent(newTextBox);

						stack.Add(formElement);
					}
				}
			}
			else
				stack.Add(TextBlock(T.t("There are no editable fields for this node type")).Disabled());
			
			return stack;
		}

		public static void ShowNewNodeModal(string nodeType, Action onDone)
		{
			string nodeDisplayName = NodeRenderer.GetDisplayName(nodeType);
			Modal modal;
			// Var assigns modal before Show, so the completion lambda below can hide the modal it
			// lives in.
			Modal().Width(60.vw()).Height(50.vh()).LightDismiss().Var(out modal)
				.SetHeader(HStack().AlignItemsCenter().Children(
					TextBlock(T.t($"New {nodeDisplayName} node")).SemiBold().Primary()
				))
				.Content(RenderEmpty(nodeType, () =>
				{
					onDone.Invoke();
					modal.Hide();
				}))
				.Show();
		}

		public static void ShowModal(Node node, Action onDone)
		{
			string nodeDisplayName = NodeRenderer.GetDisplayName(node.Type);
			// The modal is created before Render so the onDone closure can hide it.
			Modal modal = Modal().Width(60.vw()).Height(50.vh()).LightDismiss();

			var (content, saveButton) = Render(node, () =>
			{
				onDone.Invoke();
				modal.Hide();
			});

			modal.SetHeader(
					HStack().AlignItemsCenter().Children(
						TextBlock(T.t($"Edit {nodeDisplayName}"))
							.Primary().SemiBold(),
						
						App.IsDesktopApp
							? (IComponent) Empty()
							: TextBlock($"UID: {node.UID}")
								.XSmall().Secondary().PL(8)
					)
				)
				.Content(content);

			// The footer gets a Save button only when the schema has fields.
			if (saveButton.HasValue)
			{
				modal.SetFooterCommands(new IComponent[] {saveButton.Value});
			}

			modal.Show();
		}

		/// <summary>
		/// Creation form. If the schema cannot be found, it returns only a warning card and no save
		/// path.
		/// </summary>
		public static IComponent RenderEmpty(string nodeType, Action onDone)
		{
			if (!SchemaManager.TryGetNodeSchema(nodeType, out SchemaDefinition schema))
			{
				return BackgroundArea(
					Card(
						HStack().Children(
							Tesserae.UI.Icon(UIcons.ExclamationWarning,
								color: "var(--tss-danger-background-color)"),
							TextBlock(T.t($"Couldn't retrieve schema for node type {nodeType}"))
						)
					)
				);
			}

			Dictionary<string, TextBox> fieldsDict = new Dictionary<string, TextBox>();
			
			Stack stack = VStack().S().Scroll();
			
			stack.Add(
				EditNodeStack(schema, fieldsDict).Height(100.px()).Grow()
			);

			if (schema.Fields.Any())
			{
				Button saveButton = Button(T.t("Save")).Primary()
					.SetIcon(UIcons.SignIn).OnClickSpinWhile(async () =>
					{
						// Any invalid box stops the whole save and names that field in a warning.
						foreach (var kv in fieldsDict)
						{
							var (key, textBox) = kv;

							if (textBox == null || textBox.IsInvalid)
							{
								Tesserae.UI.Toast().Warning("Value for " + key + " is invalid");
								return;
							}
						}

						try
						{
							NodesData nodesData = new NodesData();
							// The form submits exactly one row, with whitespace-only text sent as
							// an empty string.
							nodesData.IgnoreInvalid = false;
							nodesData.NodeType = nodeType;
							nodesData.Nodes = new Dictionary<string, string>[]
							{
								fieldsDict.ToDictionary(
									kv => kv.Key,
									kv => string.IsNullOrWhiteSpace(kv.Value.Text) ? "" : kv.Value.Text)
							};

							ImportResponse response = await Mosaik.API.Nodes.ImportNodes(nodesData);

							// One row was sent, so more than one error or UID is treated as a
							// failure and ends in the generic error toast below.
							if (response.Errors.Length > 1 || response.UIDs.Length > 1)
								throw new ApplicationException("returned more than 1 node");

							// On an error, onDone is not called and the form stays open for
							// correction. Success requires exactly one UID, and zero errors with
							// zero UIDs falls through to "unexpected state".
							if (response.Errors.Any())
							{
								Tesserae.UI.Toast().Error("Error when creating node: " + response.Errors.First());
							}
							else if (response.UIDs.Length == 1)
							{
								Tesserae.UI.Toast().Success("Successfully created node!");
								onDone.Invoke();
							}
							else
							{
								throw new ApplicationException("unexpected state");
							}
						}
						catch (Exception ex)
						{
							Tesserae.UI.Toast().Error("Error when creating node!");
							H5.Core.dom.console.log(ex);
						}
					});
				stack.Add(saveButton);
			}

			return stack;
		}

		/// <summary>
		/// Edit form. It returns the content and an optional Save button separately so each caller
		/// can place the button: ShowModal uses the footer, and ViewAsync puts it below the
		/// content.
		/// </summary>
		public static (IComponent Content, Optional<Button> SaveButton) Render(Node node, Action onDone)
		{
			if (!SchemaManager.TryGetNodeSchema(node.Type, out SchemaDefinition schema))
			{
				return (
					BackgroundArea(
						Card(
							HStack().Children(
								Tesserae.UI.Icon(
									UIcons.ExclamationWarning,
									color: "var(--tss-danger-background-color)"),
								TextBlock(T.t($"Couldn't retrieve schema for node type {node.Type}"))
							)
						)
					)
					, Optional<Button>.None()
				);
			}

			Dictionary<string, TextBox> fieldsDict = new Dictionary<string, TextBox>();
			Stack stack = VStack().S().Scroll();
			
			stack.Add(
				EditNodeStack(schema, fieldsDict, node, ignoreNonEditable: App.IsDesktopApp)
					.Height(100.px()).Grow()
			);
			
			Optional<Button> saveButton = Optional<Button>.None();

			if (schema.Fields.Any())
			{
				saveButton = Optional<Button>.Some(
					Button(T.t("Save")).Primary()
						.OnClickSpinWhile(async () =>
						{
							// Unlike creation, an invalid box does not block the save; it is just
							// left out of the update.
							dynamic dataDict = new Dictionary<string, object>();
							foreach (var kv in fieldsDict)
							{
								var (key, textBox) = kv;
								
								if (textBox != null && textBox.IsInvalid == false)
								{
									dataDict[key] = textBox.Text;
								}
							}

							try
							{
								await Mosaik.API.Nodes.UpdateAsync(node.UID, (object) dataDict);
								// onDone runs only after the update succeeds; a failure shows a
								// warning and leaves the form in place.
								onDone.Invoke();
							}
							catch (Exception ex)
							{
								Tesserae.UI.Toast().Warning($"Error when saving node!");
								H5.Core.dom.console.log(ex);
							}
						})
				);
			}

			// Desktop gets the bare form; otherwise a pivot adds an Aliases tab whose editor is
			// created by its own lambda.
			if (App.IsDesktopApp)
			{
				return (stack, saveButton);
			}
			
			return (
				Pivot().S()
				.Pivot("edit-node", Mosaik.UI.PivotTitle(T.t("Node")),
					() => stack, true)
				.Pivot("edit-node-aliases", Mosaik.UI.PivotTitle(T.t("Aliases")),
					() => RenderNodeAliasEditor(node).S())
				, saveButton
			);
		}

		/// <summary>
		/// Schemas are refreshed first so Render's schema lookup sees the latest definitions before
		/// the node is shown as a card page.
		/// </summary>
		public static async Task ViewAsync(UID128 nodeUID)
		{
			await SchemaManager.RefreshSchemasAsync();
			
			Node node = await Mosaik.API.Nodes.GetAsync(nodeUID);

			string nodeType = node["Type"];
			var nodeStyle = NodeRenderer.GetStyle(nodeType);

			var (content, saveButton) = Render(node,
				() =>
				{
					Tesserae.UI.Toast().Information("Edit node successful!");
				});
			
			App.ShowDefaultAsCard(
				VStack().S().Children(
					content.P(16).H(100).Grow(),
					saveButton.HasValue ? (IComponent) saveButton.Value : Empty()
				),
				T.t($"Edit Node - {Labels.Get(node, nodeStyle.LabelField)}")
			);
		}

		/// <summary>
		/// Reference field types return null before the type name is checked. Any type name not
		/// listed also returns null, which EditNodeStack turns into a disabled "Edit unavailable"
		/// box.
		/// </summary>
		private static Func<TextBox, string> TryToGetValidator(FieldDefinition field)
		{
			switch (field.GetSchemaType())
			{
				case FieldSchemaType.NodeRef:
				case FieldSchemaType.OptionalNodeRef:
				case FieldSchemaType.EdgeRef:
					// references are read-only
					return null;
			}

			switch (field.Type)
			{
				case "string":
					return ValidateString;

				case "char":
					return ValidateChar;

				case "bool":
					return ValidateBool;

				case "byte":
					return ValidateByte;
				case "sbyte":
					return ValidateSByte;

				case "int":
					return ValidateInt;
				case "uint":
					return ValidateUInt;

				case "long":
					return ValidateLong;
				case "ulong":
					return ValidateULong;

				case "float":
					return ValidateFloat;
				case "double":
					return ValidateDouble;
				case "decimal":
					return ValidateDecimal;

				case "Time":
					return ValidateTime;

				default:
					return null;
			}
		}

		/// <summary>
		/// Any text is accepted, including empty.
		/// </summary>
		private static string ValidateString(TextBox textBox)
		{
			return null;
		}

		/// <summary>
		/// Exactly one character that is not whitespace: "a" passes, while "", " " and "ab" fail.
		/// </summary>
		private static string ValidateChar(TextBox textBox)
		{
			return !string.IsNullOrWhiteSpace(textBox.Text) && textBox.Text.Length <= 1
				? null
				: T.t("must be only a single character");
		}

		/// <summary>
		/// Each numeric validator rejects empty or whitespace text and then requires TryParse for
		/// its type: "42" passes, "4.2" fails, and "3000000000" fails here but passes ValidateLong.
		/// </summary>
		private static string ValidateInt(TextBox textBox)
		{
			return !string.IsNullOrWhiteSpace(textBox.Text) && int.TryParse(textBox.Text, out var _)
				? null
				: T.t("must be a integer");
		}

		private static string ValidateBool(TextBox textBox)
		{
			// Only text that bool.TryParse accepts passes.
			return !string.IsNullOrWhiteSpace(textBox.Text) && bool.TryParse(textBox.Text, out var _)
				? null
				: T.t("must be a boolean value (true, false)");
		}

		private static string ValidateByte(TextBox textBox)
		{
			// Range 0 to 255, so "256" and "-1" fail.
			return !string.IsNullOrWhiteSpace(textBox.Text) && byte.TryParse(textBox.Text, out var _)
				? null
				: T.t("must be a byte");
		}

		private static string ValidateSByte(TextBox textBox)
		{
			// Range -128 to 127.
			return !string.IsNullOrWhiteSpace(textBox.Text) && sbyte.TryParse(textBox.Text, out var _)
				? null
				: T.t("must be a signed byte");
		}

		private static string ValidateUInt(TextBox textBox)
		{
			// Negative input such as "-1" fails.
			return !string.IsNullOrWhiteSpace(textBox.Text) && uint.TryParse(textBox.Text, out var _)
				? null
				: T.t("must be a unsigned integer");
		}

		private static string ValidateLong(TextBox textBox)
		{
			return !string.IsNullOrWhiteSpace(textBox.Text) && long.TryParse(textBox.Text, out var _)
				? null
				: T.t("must be a integer");
		}

		private static string ValidateULong(TextBox textBox)
		{
			return !string.IsNullOrWhiteSpace(textBox.Text) && ulong.TryParse(textBox.Text, out var _)
				? null
				: T.t("must be a unsigned integer");
		}

		private static string ValidateFloat(TextBox textBox)
		{
			// Float, double and decimal follow the same blank check and then TryParse pattern.
			return !string.IsNullOrWhiteSpace(textBox.Text) && float.TryParse(textBox.Text, out var _)
				? null
				: T.t("must be a floating point number");
		}

		private static string ValidateDouble(TextBox textBox)
		{
			return !string.IsNullOrWhiteSpace(textBox.Text) && double.TryParse(textBox.Text, out var _)
				? null
				: T.t("must be a floating point number");
		}

		private static string ValidateDecimal(TextBox textBox)
		{
			return !string.IsNullOrWhiteSpace(textBox.Text) && decimal.TryParse(textBox.Text, out var _)
				? null
				: T.t("must be a floating point number");
		}

		private static string ValidateTime(TextBox textBox)
		{
			// Time fields pass only when DateTime.TryParse accepts the text.
			return !string.IsNullOrWhiteSpace(textBox.Text) && DateTime.TryParse(textBox.Text, out var _)
				? null
				: T.t("must be a parseable date");
		}
	}
}
