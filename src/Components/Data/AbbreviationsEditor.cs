/*
 * Builds a modal dialog where a user collects abbreviation and description pairs, either typed by
 * hand or imported from a CSV file, and then sends them to the server to be taught. All pairs live
 * in one list that the modal's closures capture. The table in the modal is a deferred component
 * that rebuilds every row from that list whenever table.Refresh() is called, so each add, remove
 * or import edits the list and then refreshes. Saving posts the whole list in one request and, on
 * success, hides the modal and calls the caller's refresh callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using H5;
using static H5.Core.dom;
using H5.Core.Json;
using Mosaik.FrontEnd.Helpers.CSV;
using Mosaik.FrontEnd.Layouts;
using Mosaik.Helpers;
using Tesserae;

namespace Mosaik.Components.Data
{
    /// <summary>
    /// Holds no state of its own; each call to CreateAbbreviationTeachModal builds an independent
    /// list and modal.
    /// </summary>
    public static class AbbreviationsEditor
    {
        /// <summary>
        /// Creates the modal and shows it at once; the refresh callback runs only after a
        /// successful save.
        /// </summary>
        public static void ShowAbbreviationTeachModal(Action refresh)
        {
            CreateAbbreviationTeachModal(refresh).Show();
        }

        internal static Tesserae.Modal CreateAbbreviationTeachModal(Action refresh)
        {
            // Shared state for the whole dialog: the table, the delete buttons, the add button,
            // the CSV import and the Save button all read or change this one list.
            var abbreviations = new List<AbbreviationAndDescription>();
            // The file selector and its validator are built outside the deferred table, so the
            // chosen file and its validation survive each table rebuild.
            H5.Core.dom.File fileToUpload = null;
            var fileValidator = new Validator();
            var fileSelector = UI.FileSelector()
                                 .OnFileSelected((_, file) => {fileToUpload = file; })
                                 .Validation(_ => fileToUpload == null ? "must specify a file to upload" : null!,
                                             fileValidator
                                            );
            // Declared before it is assigned so the button handlers inside the deferred body can
            // call Refresh on the component that contains them.
            IDefer table = null!;
            // Runs again on every Refresh and produces a fresh header row, one row per
            // abbreviation, the manual entry row and the CSV import row.
            table = UI.DeferSync(() =>
            {
                var NameWidth = 150.px();
                var Padding = 4.px();
                var rows = new List<IComponent>()
                {
                    UI.HStack().Children(
                        UI.TextBlock(TNT.T.t("Abbreviated As")).Primary().Width(NameWidth).Padding(Padding).NoShrink(),
                        UI.TextBlock(TNT.T.t("Description")).Primary().Padding(Padding)
                             )
                };
                // Each delete button captures its own item, and Remove matches it by reference
                // because the class defines no equality of its own.
                foreach (var abbreviation in abbreviations)
                    rows.Add(
                        UI.HStack().Children(
                           UI.TextBlock(abbreviation.Abbreviation).Width(NameWidth).Padding(Padding).NoShrink(),
                           UI.TextBlock(abbreviation.Description).Padding(Padding).S(),
                           UI.Button("").SetIcon(UIcons.Times).OnClick((_, __) =>
                           {
                               abbreviations.Remove(abbreviation);
                               table.Refresh();
                           })
                             )
                     );
                // Created anew on each rebuild, so it covers only the two text boxes of the
                // current entry row; those boxes are recreated empty on every refresh, which
                // clears them after an add.
                var manualEntryValidator = new Validator();
                TextBox abbreviatedAsTextBox = null!;
                TextBox descriptionTextBox = null!;
                rows.Add(
                    UI.HStack().Children(
                       UI.TextBox("").Var(out abbreviatedAsTextBox)
                         .Validation(_ => !string.IsNullOrWhiteSpace(_.Text) ? null : "must enter an abbreviation", manualEntryValidator)
                         .Width(NameWidth).Padding(Padding).NoShrink().Focus(),
                       UI.TextBox("").Var(out descriptionTextBox).Validation(Validation.NotEmpty, manualEntryValidator).Padding(Padding).S(),
                       UI.Button("").SetIcon(UIcons.PlusTinyDuotone).OnClick((_, __) =>
                       {
                           // Blocks the add while either box fails validation; duplicate
                           // descriptions are not checked here, unlike in the CSV import.
                           if (!manualEntryValidator.IsValid)
                               return;
                           abbreviations.Add(new AbbreviationAndDescription(abbreviatedAsTextBox.Text, descriptionTextBox.Text));
                           table.Refresh();
                       }))
                       );
                rows.Add(UI.Stack()
                            .Children(UI.Label("Import from CSV").Inline().AutoWidth().SetContent(fileSelector),
                                      UI.Label("").Inline().AutoWidth()
                                        .SetContent(UI.Button("Load CSV File").SetIcon(UIcons.Upload)
                                                      .OnClickSpinWhile(async () =>
                                                       {
                                                           // The validator rejects a missing file, so the
                                                           // import does nothing until a file has been
                                                           // selected.
                                                           if (!fileValidator.IsValid)
                                                               return;
                                                           await LoadAbbreviations();
                                                           table.Refresh();
                                                       }))
                                     ).MarginTop(16.px())
                         );
                return UI.Stack()
                         .Children(rows);

                // A local function so it can share the captured list and file; it only appends to
                // the list, and the caller refreshes the table afterwards.
                async Task LoadAbbreviations()
                {
                    // Duplicates are judged by description, not by abbreviation: a row whose
                    // description is already in the list is skipped, while two rows with the same
                    // abbreviation and different descriptions are both kept.
                    var existing = new HashSet<string>(abbreviations.Select(abbreviation => abbreviation.Description));
                    var result = await Papa.parseFileAsync(fileToUpload);
                    foreach (var row in result.data)
                    {
                        // Blank cells are dropped anywhere in the row, so the first non-blank cell
                        // becomes the abbreviation even when earlier columns are empty; for
                        // example the row "", "ETA", "estimated time" gives ETA with "estimated
                        // time".
                        var nonEmptyValues = row.Where(value => !string.IsNullOrWhiteSpace(value))
                                                .Select(value => value.Trim())
                                                .ToArray();
                        if (!nonEmptyValues.Any())
                            continue;
                        // The description is every non-blank cell after the abbreviation, joined
                        // with spaces. For example, the row "ETA","estimated","time" gives
                        // "estimated time".
                        var description = string.Join(" ", nonEmptyValues.Skip(1));
                        // A row with only one non-blank cell has no description and is skipped, as
                        // is a description already seen.
                        if (string.IsNullOrEmpty(description) || existing.Contains(description))
                            continue;
                        var abbreviation = nonEmptyValues.First().Trim();
                        abbreviations.Add(new AbbreviationAndDescription(abbreviation, description));
                        // Recording the description here also stops later rows in the same file
                        // from adding it again.
                        existing.Add(description);
                    }
                }
            }).S();
            // Set by Var during the builder chain, so the Save and Cancel handlers, which run
            // later, can hide this modal.
            Tesserae.Modal modal = null!;
            return UI.Modal()
                     .Width(80.vw()).Height(80.vh())
                     .LightDismiss()
                     .SetHeader(UI.TextBlock(TNT.T.t("Teach new abbreviations"))
                                  .Medium().SemiBold().Primary())
                     .Content(table)
                     .Var(out modal)
                     .SetFooterCommands(UI.Button(TNT.T.t("Save")).Primary()
                                          .OnClickSpinWhile(async () =>
                                           {
                                               // An empty list is never sent; the warning points
                                               // the user to Cancel instead.
                                               if (!abbreviations.Any())
                                               {
                                                   UI.Toast().Warning(
                                                       TNT.T.t(
                                                           "You haven't specified any abbreviations - click Cancel if you want to close this popup without recording any new ones"));
                                                   return;
                                               }
                                               try
                                               {
                                                   // The whole list is sent in one POST under the
                                                   // property name abbreviations.
                                                   await REQ.New("nlp", "abbreviations", "teach").WithBody(new {abbreviations})
                                                            .PostAsync();
                                                   UI.Toast().Success(
                                                       "New abbreviations stored successfully, it might take a few minutes till they're available on the NLP models");
                                                   // Hiding and refreshing happen only after the
                                                   // request completes without throwing.
                                                   modal.Hide();
                                                   refresh();
                                               }
                                               catch
                                               {
                                                   // Any failure leaves the modal open with the list
                                                   // intact, so the user can press Save again.
                                                   UI.Toast().Error("Failed to teach new abbreviations");
                                               }
                                           }
                                          ),
                                        UI.Button(TNT.T.t("Cancel")).OnClick(() => { modal.Hide(); })
                                       );
        }

        /// <summary>
        /// An immutable pair whose constructor rejects blank values and stores both trimmed, so
        /// every entry in the list has non-empty text on both sides.
        /// </summary>
        sealed class AbbreviationAndDescription
        {
            public AbbreviationAndDescription(string abbreviation, string description)
            {
                if (string.IsNullOrWhiteSpace(abbreviation))
                    throw new ArgumentException("may not be null, blank or white-space only", nameof(abbreviation));
                Abbreviation = abbreviation.Trim();
                if (string.IsNullOrWhiteSpace(description))
                    throw new ArgumentException("may not be null, blank or white-space only", nameof(description));
                Description = description.Trim();
            }
            public string Abbreviation {get;}
            public string Description {get;}
        }
    }
}
