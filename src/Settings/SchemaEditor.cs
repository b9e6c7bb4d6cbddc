/*
 * Builds a modal editor for node and edge schemas and sends the result to the server.
 * ShowNewSchema and ShowEditSchema both go through ShowSchemaEditor, which places the form from
 * GetEditorFor in a modal. When persist is set, it calls TryCreateSchema or TryUpdateSchema before
 * handing the schema to the caller's onDone and hiding the modal. The form keeps lists of fields
 * added and deleted in the session, updated by the field rows' delete callbacks and the Add Field
 * button. Its validators return null for valid input or a message to show.
 */
using H5;
using H5.Core;
using Mosaik.Helpers;
using Mosaik.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Tesserae;
using System.Text.RegularExpressions;
using TNT;
using static TNT.T;
using static H5.Core.dom;

// This file handles the schema editor for both node- and edge schemas,
// with a shared look but slightly different behavior.

namespace Mosaik.Settings
{
	static class SchemaEditor
	{
		public static void ShowNewSchema (bool isNodeSchema, Func<SchemaDefinition, Task> onDone)
		{
			// Starts from an empty schema with prefilledSchema and isUpdating both false, so the
			// name and key boxes show placeholders and stay editable.
			var schema = SchemaDefinition.GetEmpty (isNodeSchema ? "Node" : "Edge");
			ShowSchemaEditor (schema, isNodeSchema, false, false, onDone);
		}

		/// <summary>
		/// Passing true for both flags makes the name and key boxes read-only and sends persistence
		/// through TryUpdateSchema.
		/// </summary>
		public static void ShowEditSchema (SchemaDefinition schema, bool isNodeSchema, Func<SchemaDefinition, Task> onDone)
			=> ShowSchemaEditor (schema, isNodeSchema, true, true, onDone);

		/// <summary>
		/// Shows the schema editor modal.
		/// </summary>
		/// <param name="schema"> The schema to be pre-populated into the editor. </param>
		/// <param name="isNodeSchema"> Flag set when the editor should be open in node edit mode, false when the editor should be in edge-mode. </param>
		/// <param name="prefilledSchema"> Flag set when the schema comes "prefilled with values". </param>
		/// <param name="isUpdating"> Flag set when the user is editing an existing schema, otherwise it's not set. </param>
		public static void ShowSchemaEditor (SchemaDefinition schema, bool isNodeSchema, bool prefilledSchema, bool isUpdating, Func<SchemaDefinition, Task> onDone, bool persist = true)
		{
			var title = isNodeSchema ? t ("Node") : t ("Edge");
			// Node editors get a modal of 80% of the viewport because they hold the field editor,
			// while edge editors get a fixed 600 by 300 pixel box. The modal variable is captured
			// by the completion callback so it can hide itself after saving.
			UI.Var (UI.Modal (UI.TextBlock (isUpdating ? t ($"Edit {title} Schema") : t ($"New {title} Schema")).Medium ().SemiBold ())
				.Height (isNodeSchema ? 80.vh () : 300.px ())
				.Width (isNodeSchema ? 80.vw () : 600.px ())
				.NoLightDismiss ()
				.Dark (), out var modal)
				.Content (GetEditorFor (schema, isNodeSchema, prefilledSchema, isUpdating, createdOrUpdatedSchema => Task.Run (async () =>
				{
					// With persist false, the server calls and the toast are skipped and the
					// schema goes straight to onDone.
					if (persist) {
						if (isUpdating) {
							// Only the difference is sent: fields of the new schema that Except
							// finds missing from the original, plus names deleted in this session.
							// On failure the callback returns early and the modal stays open for
							// another try.
							if (await TryUpdateSchema (createdOrUpdatedSchema.Name, createdOrUpdatedSchema.Fields.Except (schema.Fields).ToArray (), createdOrUpdatedSchema.DeletedFieldNames) == false)
								return;
						} else {
							if (await TryCreateSchema (createdOrUpdatedSchema) == false)
								return;
						}
						UI.Toast ().Success ($"Schema {(isUpdating ? "updated" : "created")}");
					}
					// onDone runs before the modal is hidden, so if it throws, Hide is not reached
					// and the modal stays open.
					await onDone (createdOrUpdatedSchema);
					modal.Hide ();
				}))).Show ();
		}

		static IComponent GetEditorFor (SchemaDefinition schema, bool isNodeSchema, bool prefilledSchema, bool isUpdating, Func<SchemaDefinition, Task> onDone)
		{
			// validatorSchema covers the name and key boxes and gates the submit button, while
			// validatorAddField covers only the new-field box and gates Add Field, so an empty
			// new-field box does not block submitting.
			var validatorSchema = UI.Validator ();
			var validatorAddField = UI.Validator ();
			var ui = UI.Stack (Stack.Orientation.Vertical).WS ();

			var schemaName = UI.TextBox ("");
			if (isUpdating && prefilledSchema) {
				schemaName.SetText (schema.Name).ReadOnly ().Disabled (true);
			} else if (prefilledSchema) {
				schemaName.SetText (schema.Name).Validation (ValidSchemaName, validatorSchema).Required ();
			} else {
				schemaName.SetPlaceholder (t ("Schema Name")).Validation (ValidSchemaName, validatorSchema).Required ();
			}

			// fieldsAddedThisSession holds fields added with Add Field that are still listed, and
			// fieldNamesDeletedThisSession holds names of fields that existed before and were
			// removed. fields drives the searchable list and becomes the submitted field array.
			var fieldsAddedThisSession = new List<FieldDefinition> ();
			var fieldNamesDeletedThisSession = new List<string> ();
			var fields = new ObservableList<SearchableSchemaField> ();

			if (schema.Fields != null && schema.Fields.Any ()) {
				// The key field is left out of the list; it has its own box and is submitted
				// separately as the key.
				fields.AddRange (
					from field in schema.Fields
					where field.Name != schema.Key
					select new SearchableSchemaField (schema, field, field => {
						// If the removed row's name matches a field added this session (ignoring
						// case), that addition is undone; otherwise the field predates the session
						// and its name is recorded as deleted. For example, adding "Age" and then
						// deleting it leaves both lists as they were.
						var previouslyAddedField = fieldsAddedThisSession.FirstOrDefault (f => f.Name.Equals (field.Field.Name, StringComparison.OrdinalIgnoreCase));
						if (previouslyAddedField != null) {
							fieldsAddedThisSession.Remove (previouslyAddedField);
						} else {
							fieldNamesDeletedThisSession.Add (field.Field.Name);
						}
						fields.Remove (field);
					}));
			}

			// Stays null for edge schemas; the later reads of keyName.Text check isNodeSchema
			// first.
			TextBox keyName = null;

			if (isNodeSchema) {
				keyName = UI.TextBox ("");
				if (isUpdating) {
					keyName.SetText (schema.Key).ReadOnly ().Disabled (true);
				} else if (prefilledSchema) {
					// The key is checked against the current field list, so a key that matches a
					// listed field name is rejected.
					keyName.SetText (schema.Key).Validation (tb => ValidKeyName (tb, fields.Value), validatorSchema).Required ();
				} else {
					keyName.SetPlaceholder (t ("Key Field")).Validation (tb => ValidKeyName (tb, fields.Value), validatorSchema).Required ();
				}
			}

			// New field
			var newFieldName = UI.TextBox ("").SetPlaceholder (t ("Field Name")).Validation (tb => ValidFieldName (tb, isNodeSchema ? keyName.Text.Trim () : "", fields.Value, schema.DeletedFieldNames.Concat (fieldNamesDeletedThisSession)), validatorAddField).Required ();
			// dataType and fieldType hold the current dropdown choices and feed both the
			// field-type labels and the FieldDefinition built by Add Field.
			var fieldTypeDropdown = CreateDropdownForFieldTypes ();
			var dataType = "";
			var fieldType = FieldSchemaType.Field;

			Raw fieldSchemaTypeDropdown = UI.Raw ();

			// Builds a new field-type dropdown whose labels name the current data type and that
			// keeps fieldType selected. The new dropdown writes later choices back into fieldType.
			void RecreateFieldSchemaTypeDropdown ()
			{
				var dd = CreateDropdownForFieldSchemaTypes (fieldType, dataType);
				dd.AsObservable ().ObserveFutureChanges (items => fieldType = (FieldSchemaType)items.First ().Data);
				fieldSchemaTypeDropdown.Content (dd);
			}

			RecreateFieldSchemaTypeDropdown ();
			// Each data type change stores the new type and rebuilds the field-type dropdown so
			// its labels show it.
			fieldTypeDropdown.AsObservable ().Observe (items =>
			{
				dataType = (string)items.First ().Data;
				RecreateFieldSchemaTypeDropdown ();
			});

			var addFieldButton = UI.Button (t ("Add Field")).SetIcon (UIcons.Plus, "", TextSize.Small, UIconsWeight.Regular).Primary ()
			.OnClick ((a, _) => {
				// Only the name box is validated here; data type and field type come from the
				// captured dropdown state.
				if (!validatorAddField.IsValid) return;
				var @field = new FieldDefinition (fieldType.ToString (), newFieldName.Text.Trim (), dataType);
				fieldsAddedThisSession.Add (@field);
				// Uses the same delete logic as the prefilled rows, so removing a field added here
				// only drops it from fieldsAddedThisSession.
				fields.Add (new SearchableSchemaField (schema, @field, field => {
					var previouslyAddedField = fieldsAddedThisSession.FirstOrDefault (f => f.Name.Equals (field.Field.Name, StringComparison.OrdinalIgnoreCase));
					if (previouslyAddedField != null) {
						fieldsAddedThisSession.Remove (previouslyAddedField);
					} else {
						fieldNamesDeletedThisSession.Add (field.Field.Name);
					}
					fields.Remove (field);
				}));
				// Clears the name box so the next field can be entered.
				newFieldName.Reset ();
			});

			// For edge schemas the right pane gets 0% and the left side shows only the name box,
			// with no key box or field list.
			var splitView = UI.SplitView ().RightIsSmaller (isNodeSchema ? 40.percent () : 0.percent ()).NoSplitter ()
				.Left (UI.Stack (Stack.Orientation.Vertical)
					.S ()
					.Children (
						UI.Label (t ("Name:")).Inline ().AutoWidth (1).SetContent (schemaName),
						UI.If (isNodeSchema, UI.Label (t ("Key:")).Inline ().AutoWidth (1).SetContent (keyName), UI.Raw ()),
						UI.If (isNodeSchema, UI.SearchableList (fields)
							.SearchBox (sb => sb.SetPlaceholder (t ("Search schema fields"))))),
					"");

			if (isNodeSchema) {
				splitView.Right (UI.Stack (Stack.Orientation.Vertical).S ()
					.Class ("schema-fields-editor")
					.P (8)
					.Children (
						UI.Label (t ("Name")).SetContent (newFieldName),
						UI.Label (t ("Data Type")).SetContent (fieldTypeDropdown),
						UI.Label (t ("Field Type")).SetContent (fieldSchemaTypeDropdown),
						addFieldButton.AlignEnd ()),
					"var(--tss-secondary-background-color)");
			}

			var createOrUpdateButton = UI.Button (isUpdating ? t ("Update Schema") : t ("Create Schema")).SetIcon (UIcons.Check, "", TextSize.Small, UIconsWeight.Regular).Primary ();
			// Builds a new SchemaDefinition from the form state instead of changing schema, and
			// does nothing while the name or key is invalid.
			createOrUpdateButton.OnClickSpinWhile (async () => {
					if (validatorSchema.IsValid) {
						// Edge schemas get a null key. Every listed field is passed, pre-filled
						// ones that were kept as well as those added in this session.
						await onDone (new SchemaDefinition (schemaName.Text.Trim (), isNodeSchema ? "Node" : "Edge", isNodeSchema ? keyName.Text.Trim () : null, fields.Value.Select (f => f.Field).ToArray (), fieldNamesDeletedThisSession.ToArray ()));
					}
				});

			return UI.VStack ()
				.PB (8)
				.S ()
				.Children (
					splitView.H (100.px ()).Grow (1),
					createOrUpdateButton.AlignEnd ().MT (8));
		}

		public static async Task<bool> TryCreateSchema (SchemaDefinition schema)
		{
			// The progress modal is hidden in finally, after success and after failure.
			var pm = UI.ProgressModal ().Message (t ("Creating schema, please wait")).Show ();

			try {
				// Sends the whole schema as a PUT. Any exception is shown in a dialog with its
				// full text and reported as false.
				await REQ.New ("schema").WithBody (schema).PutAsync ();

				return true;
			} catch (Exception e) {
				UI.Dialog (UI.TextBlock (e.ToString ()),
					UI.TextBlock (t ("Error writing schema"))
						.Danger ()
						.SemiBold (),
					true)
					.Ok (() => { });

				return false;
			} finally {
				pm.Hide ();
			}
		}

		static async Task<bool> TryUpdateSchema (string name, ReadOnlyArray<FieldDefinition> nonKeyFieldsAdded, ReadOnlyArray<string> fieldNamesDeleted)
		{
			var pm = UI.ProgressModal ().Message (t ("Updating schema, please wait")).Show ();

			try {
				// An update with nothing added or removed counts as a failure and is not sent, so
				// the editor modal stays open.
				if (!nonKeyFieldsAdded.Any () && !fieldNamesDeleted.Any ()) {
					UI.Dialog (UI.TextBlock (t ("You didn't add or remove any fields")),
						UI.TextBlock (t ("Error writing schema"))
							.Danger ()
							.SemiBold (),
						true)
						.Ok (() => { });

					return false;
				}

				// Json serializer concats "Item1" and "Item2" due to property naming on tuples, so we make a proper new type
				var update = new { nonKeyFieldsAdded, fieldNamesDeleted };
				await REQ.New ("schema", "node", name).WithBody (update).PutAsync ();

				return true;
			} catch (Exception e) {
				UI.Dialog (UI.TextBlock (e.ToString ()),
					UI.TextBlock (t ("Error writing schema"))
						.Danger ()
						.SemiBold (),
					true)
					.Ok (() => { });

				return false;
			} finally {
				pm.Hide ();
			}
		}

		internal static string Escape (string val)
		{
			// Setting textContent and reading innerHTML back turns characters such as < and & into
			// entities; for example "a<b" comes back as "a&lt;b".
			var el = document.createElement ("div");
			el.textContent = val;
			return el.innerHTML;
		}

		static Dropdown CreateDropdownForFieldSchemaTypes (FieldSchemaType fieldType, string dataTypeName)
		{
			// The labels contain <strong> markup with the data type name inserted into it, so the
			// name is escaped first.
			var useSafeHtml = Escape (dataTypeName);
			return UI.Dropdown ()
				.Items (
					UI.DropdownItem (UI.TextBlock (t ($"Field (a single <strong>{useSafeHtml}</strong> value)"), true)).SelectedIf (fieldType == FieldSchemaType.Field).SetData (FieldSchemaType.Field),
					UI.DropdownItem (UI.TextBlock (t ($"List (multiple <strong>{useSafeHtml}</strong> values)"), true)).SelectedIf (fieldType == FieldSchemaType.List).SetData (FieldSchemaType.List),
					UI.DropdownItem (UI.TextBlock (t ($"Table (a grid of <strong>{useSafeHtml}</strong> values)"), true)).SelectedIf (fieldType == FieldSchemaType.Table).SetData (FieldSchemaType.Table),
					UI.DropdownItem (UI.TextBlock (t ($"Dictionary (a map with string keys and <strong>{useSafeHtml}</strong> values)"), true)).SelectedIf (fieldType == FieldSchemaType.Map).SetData (FieldSchemaType.Map)
				);
		}

		/// <summary>
		/// Creates a select component with all field types available.
		/// </summary>
		static Dropdown CreateDropdownForFieldTypes ()
		{
			// Each item's data is its type name as a string, which becomes the data type of the
			// FieldDefinition; "string" is preselected.
			return UI.Dropdown ()
				.Items (
					UI.DropdownItem ("string").SetData ("string").Selected (),
					UI.DropdownItem ("bool").SetData ("bool"),
					UI.DropdownItem ("byte").SetData ("byte"),
					UI.DropdownItem ("char").SetData ("char"),
					UI.DropdownItem ("decimal").SetData ("decimal"),
					UI.DropdownItem ("double").SetData ("double"),
					UI.DropdownItem ("int").SetData ("int"),
					UI.DropdownItem ("long").SetData ("long"),
					UI.DropdownItem ("sbyte").SetData ("sbyte"),
					UI.DropdownItem ("float").SetData ("float"),
					UI.DropdownItem ("uint").SetData ("uint"),
					UI.DropdownItem ("ulong").SetData ("ulong"),
					UI.DropdownItem ("Time").SetData ("Time"),
					UI.DropdownItem ("GeoPoint").SetData ("GeoPoint"),
					UI.DropdownItem ("Language").SetData ("Language"),
					UI.DropdownItem ("UID128").SetData ("UID128")
				);
		}

		/// <summary>
		/// Returns null when the name is valid, otherwise the message to show. The checks run in
		/// order and the first failure wins; for example "1a" fails the number check before
		/// reaching the regex.
		/// </summary>
		static string ValidFieldName (TextBox textBox, string keyName, IEnumerable<SearchableSchemaField> nonKeyFields, IEnumerable<string> deletedFieldNames)
		{
			var fieldName = textBox.Text.Trim ();

			if (string.IsNullOrWhiteSpace (fieldName))
				return t ("Empty field name");

			// The regex would reject a leading digit too, but this check gives the more specific
			// message.
			if (char.IsNumber (fieldName[0]))
				return t ("Field name cannot start with number");

			if (!Regex.IsMatch (fieldName, "^[_a-zA-Z][_a-zA-Z0-9]*$"))
				return t ("Field name can only contain letters, numbers and underscores");

			if (SchemaNameValidation.IsForbidden (fieldName))
				return t ("Restricted field name");

			// The key name is compared along with the field names, ignoring case. For edge schemas
			// it is an empty string, which cannot equal a non-blank name.
			var duplicateName = nonKeyFields
				.Select (f => f.Field.Name)
				.Concat (new[] { keyName })
				.Where (name => name.Equals (fieldName, StringComparison.OrdinalIgnoreCase))
				.FirstOrDefault ();

			if (duplicateName != null)
				return t ($"Field names must be unique, independent of the casing, duplicate found: '{duplicateName}'");

			// Deleted names combine those stored on the schema and those removed this session, so
			// a name that was removed earlier cannot be reused for a new field.
			var previouslyDeletedFieldName = deletedFieldNames
				.Where (name => name.Equals (fieldName, StringComparison.OrdinalIgnoreCase))
				.FirstOrDefault ();

			if (previouslyDeletedFieldName != null)
				return t ($"Field names may not reuse the names of previously deleted fields (independent of the casing), but this value does: '{previouslyDeletedFieldName}'");

			return null;
		}

		static string ValidKeyName (TextBox textBox, IEnumerable<SearchableSchemaField> nonKeyFields)
		{
			var key = textBox.Text.Trim ();

			if (string.IsNullOrWhiteSpace (key))
				return t ("Missing node key");

			if (char.IsNumber (key[0]))
				return t ("Key name cannot start with number");

			if (!Regex.IsMatch (key, "^[_a-zA-Z][_a-zA-Z0-9]*$"))
				return t ("Key name can only contain letters, numbers and underscores");

			if (SchemaNameValidation.IsForbidden (key))
				return "Restricted key name";

			// Only the listed non-key fields are compared; deleted names are not checked for the
			// key.
			var duplicateField = nonKeyFields.FirstOrDefault (f => string.Equals (f.Field.Name, key, StringComparison.OrdinalIgnoreCase));
			if (duplicateField != null)
				return t ($"Field names must be unique, independent of the casing, duplicate found on field: '{duplicateField.Field.Name}'");

			return null;
		}

		public static string ValidSchemaName (TextBox textBox)
		{
			var schemaName = textBox.Text.Trim ();

			if (string.IsNullOrWhiteSpace (schemaName))
				return t ("Missing schema name");

			if (char.IsNumber (schemaName[0]))
				return t ("Schema name cannot start with number");

			// Unlike field and key names, a schema name may not start with an underscore, even
			// though the regex allows one.
			if (schemaName[0] == '_')
				return t ("Schema name cannot start with underscore - restricted for internal schemas.");

			if (!Regex.IsMatch (schemaName, "^[_a-zA-Z][_a-zA-Z0-9]*$"))
				return t ("Schema name can only contain letters, numbers and underscores");

			if (SchemaNameValidation.IsForbidden (schemaName))
				return t ("Restricted schema name");

			return null;
		}

		/// <summary>
		/// Runs ValidSchemaName first and then rejects a name already present among the keys of
		/// SchemaManager.Nodes; edge schemas are not looked up.
		/// </summary>
		public static string ValidSchemaNameForCreation (TextBox textBox)
		{
			var schemaName = textBox.Text.Trim ();

			var nameValidationResult = ValidSchemaName (textBox);
			if (nameValidationResult != null)
				return nameValidationResult;

			if (SchemaManager.Nodes.Keys.Contains (schemaName))
				return t ("Schema of this name already exists");

			return null;
		}
	}
}
