/*
 * Builds the Tesserae UI that edits and displays one PatternUnit, whose Type combines
 * PatternUnitType flags and whose fields (Token, Shape, ValidChars, POS, Suffix, Prefix, Set,
 * EntityType, MinLength, MaxLength) hold the value each flag needs. AddRuleSelector opens
 * TypeSelectorContextMenu, which lists the types not yet set, and ORs the chosen one into a clone.
 * Render draws one editable row for a single type value, and RenderViewOnly draws the same type as
 * a plain label with its value. Every edit clones the captured patternUnit, changes the clone's
 * flag or field, and passes it to the caller's callback. The rows keep reading the patternUnit
 * they were built from.
 */
using Mosaik.Schema.NLP;
using System;
using System.Collections.Generic;
using System.Linq;
using Tesserae;
using static TNT.T;
using static Tesserae.UI;

namespace Mosaik.Components.NLP.PatternSpotter
{
    /// <summary>
    /// All members are static. PatternUnitTypeToString and PatternUnitTypeToTitle are private
    /// extension methods on PatternUnitType, so they can only be called with dot syntax inside this
    /// class.
    /// </summary>
    public static class PatternSelectorComponent
    {
        /// <summary>
        /// Gives the short caption that PatternUnitLabel puts in front of a rule. Types that carry
        /// an entered value end in a colon, such as "Token:" or "Length:", because the value
        /// follows them. Pure flags read as a complete phrase, such as "Is Digit". The parentheses
        /// become the bare character.
        /// </summary>
        private static string PatternUnitTypeToString(this PatternUnitType type)
        {
            // The switch matches exact enum values. A combined value such as Token | Shape hits no
            // case and ends at the fallback below, so callers must pass a single type.
            switch (type)
            {
                case PatternUnitType.Token:
                    return t("Token:");
                case PatternUnitType.Shape:
                    return t("Shape:");
                case PatternUnitType.ContainsChars:
                    return t("Chars:");
                // Both part-of-speech variants share one caption, because the editor in Render
                // moves a unit between them depending on how many items are picked.
                case PatternUnitType.HasPartOfSpeech:
                case PatternUnitType.IsPartOfSpeech:
                    return t("POS:");
                case PatternUnitType.Suffix:
                    return t("Suffix:");
                case PatternUnitType.Prefix:
                    return t("Prefix:");
                case PatternUnitType.Set:
                    return t("Set:");
                // Both entity variants share one caption. The choice between "has" and "does not
                // have" is made in a separate dropdown in Render, and RenderViewOnly writes it
                // into the value text.
                case PatternUnitType.HasEntity:
                case PatternUnitType.IsNotEntity:
                    return t("Entity:");
                case PatternUnitType.IsDigit:
                    return t("Is Digit");
                case PatternUnitType.IsNumeric:
                    return t("Is Numeric");
                case PatternUnitType.HasNumeric:
                    return t("Has Numeric");
                case PatternUnitType.IsAlpha:
                    return t("Is Alpha");
                case PatternUnitType.IsLetterOrDigit:
                    return t("Letter/Digit");
                case PatternUnitType.IsEmoji:
                    return t("Is Emoji");
                case PatternUnitType.IsPunctuation:
                    return t("Is Punctuation");
                case PatternUnitType.IsLowerCase:
                    return t("Lower Case");
                case PatternUnitType.IsUpperCase:
                    return t("Upper Case");
                case PatternUnitType.IsTitleCase:
                    return t("Title Case");
                case PatternUnitType.LikeURL:
                    return t("Like URL");
                case PatternUnitType.LikeEmail:
                    return t("Like Email");
                // The parenthesis captions are returned as literal characters rather than going
                // through t like the other captions.
                case PatternUnitType.IsOpeningParenthesis:
                    return "(";
                case PatternUnitType.IsClosingParenthesis:
                    return ")";
                case PatternUnitType.HasLength:
                    return t("Length:");
            }
            // Reached for any value without a case, including combinations of several flags.
            return t("NOT DEFINED");
        }
        /// <summary>
        /// Gives the longer title used for entries in the add-rule context menu. The wording
        /// differs from the caption, for example ContainsChars reads "Valid Characters" here and
        /// "Chars:" as a caption, and no title ends in a colon.
        /// </summary>
        private static string PatternUnitTypeToTitle(this PatternUnitType type)
        {
            switch (type)
            {
                // The grouping mirrors PatternUnitTypeToString, so paired types again share one
                // title. The menu only ever asks for HasPartOfSpeech and HasEntity from each pair.
                case PatternUnitType.Token:
                    return t("Token");
                case PatternUnitType.Shape:
                    return t("Shape");
                case PatternUnitType.ContainsChars:
                    return t("Valid Characters");
                case PatternUnitType.HasPartOfSpeech:
                case PatternUnitType.IsPartOfSpeech:
                    return t("Part of Speech");
                case PatternUnitType.Suffix:
                    return t("Suffix");
                case PatternUnitType.Prefix:
                    return t("Prefix");
                case PatternUnitType.Set:
                    return t("Set");
                case PatternUnitType.HasEntity:
                case PatternUnitType.IsNotEntity:
                    return t("Entity Type");
                case PatternUnitType.IsDigit:
                    return t("Is Digit");
                case PatternUnitType.IsNumeric:
                    return t("Is Numeric");
                case PatternUnitType.HasNumeric:
                    return t("Has Numeric");
                case PatternUnitType.IsAlpha:
                    return t("Alpha");
                case PatternUnitType.IsLetterOrDigit:
                    return t("Letter / Digit");
                case PatternUnitType.IsEmoji:
                    return t("Emoji");
                case PatternUnitType.IsPunctuation:
                    return t("Punctuation");
                case PatternUnitType.IsLowerCase:
                    return t("Lower Case");
                case PatternUnitType.IsUpperCase:
                    return t("Upper Case");
                case PatternUnitType.IsTitleCase:
                    return t("Title Case");
                case PatternUnitType.LikeURL:
                    return t("Like URL");
                case PatternUnitType.LikeEmail:
                    return t("Like Email");
                case PatternUnitType.IsOpeningParenthesis:
                    return t("Opening Parenthesis");
                case PatternUnitType.IsClosingParenthesis:
                    return t("Closing Parenthesis");
                case PatternUnitType.HasLength:
                    return t("Length");
            }
            // Fallback for a value with no case, as in PatternUnitTypeToString. The menu never
            // asks for one, because it only passes single listed values.
            return "NOT DEFINED";
        }
        /// <summary>
        /// Builds a context menu that offers every rule type not already present in type. Clicking
        /// an entry calls addPatternUnitType with that one type value. For example, with type =
        /// Token | IsDigit the menu has no Token or Is Digit entry and offers all the others. The
        /// menu is returned without being shown.
        /// </summary>
        public static ContextMenu TypeSelectorContextMenu(PatternUnitType type, Action<PatternUnitType> addPatternUnitType)
        {
            var menu = ContextMenu();
            // HasFlag is true only when every bit of its argument is set in type, so each test
            // hides an entry once that flag is already part of the unit.
            if (!type.HasFlag(PatternUnitType.Token))
                menu.Add(ContextMenuItem(PatternUnitType.Token.PatternUnitTypeToTitle()).OnClick((sToken, eToken) => addPatternUnitType(PatternUnitType.Token)));
            if (!type.HasFlag(PatternUnitType.Shape))
                menu.Add(ContextMenuItem(PatternUnitType.Shape.PatternUnitTypeToTitle()).OnClick((sShape, eShape) => addPatternUnitType(PatternUnitType.Shape)));
            if (!type.HasFlag(PatternUnitType.ContainsChars))
                menu.Add(ContextMenuItem(PatternUnitType.ContainsChars.PatternUnitTypeToTitle()).OnClick((sWithChars, eWithChars) => addPatternUnitType(PatternUnitType.ContainsChars)));
            // Either part-of-speech variant counts as present. The entry always adds
            // HasPartOfSpeech, and Render switches the unit to IsPartOfSpeech later when exactly
            // one item is picked.
            if (!type.HasFlag(PatternUnitType.IsPartOfSpeech) && !type.HasFlag(PatternUnitType.HasPartOfSpeech))
                menu.Add(ContextMenuItem(PatternUnitType.HasPartOfSpeech.PatternUnitTypeToTitle()).OnClick((sPOS, ePOS) => addPatternUnitType(PatternUnitType.HasPartOfSpeech)));
            if (!type.HasFlag(PatternUnitType.Suffix))
                menu.Add(ContextMenuItem(PatternUnitType.Suffix.PatternUnitTypeToTitle()).OnClick((sSuffix, eSuffix) => addPatternUnitType(PatternUnitType.Suffix)));
            if (!type.HasFlag(PatternUnitType.Prefix))
                menu.Add(ContextMenuItem(PatternUnitType.Prefix.PatternUnitTypeToTitle()).OnClick((sPrefix, ePrefix) => addPatternUnitType(PatternUnitType.Prefix)));
            if (!type.HasFlag(PatternUnitType.Set))
                menu.Add(ContextMenuItem(PatternUnitType.Set.PatternUnitTypeToTitle()).OnClick((sSet, eSet) => addPatternUnitType(PatternUnitType.Set)));
            // Either entity variant hides the entry. Choosing it adds HasEntity, and the dropdown
            // in Render can then flip the unit to IsNotEntity.
            if (!type.HasFlag(PatternUnitType.HasEntity) && !type.HasFlag(PatternUnitType.IsNotEntity))
                menu.Add(ContextMenuItem(PatternUnitType.HasEntity.PatternUnitTypeToTitle()).OnClick((sEntity, eEntity) => addPatternUnitType(PatternUnitType.HasEntity)));
            // HasLength is the last entry above the header. Adding it leaves MinLength and
            // MaxLength as the clone already holds them, which the length editor then shows as
            // text.
            if (!type.HasFlag(PatternUnitType.HasLength))
                menu.Add(ContextMenuItem(PatternUnitType.HasLength.PatternUnitTypeToTitle()).OnClick((sLength, eLength) => addPatternUnitType(PatternUnitType.HasLength)));
            // The header is added whatever type holds, so a unit that already has every flag still
            // shows "Flags" with nothing beneath it. This label is passed as a plain string.
            menu.Add(ContextMenuItem("Flags").Header());
            // The entries below are the value-less flags. Each one matches a Render case that
            // draws only a remove button and a caption.
            if (!type.HasFlag(PatternUnitType.IsDigit))
                menu.Add(ContextMenuItem(PatternUnitType.IsDigit.PatternUnitTypeToTitle()).OnClick((sIsDigit, eIsDigit) => addPatternUnitType(PatternUnitType.IsDigit)));
            if (!type.HasFlag(PatternUnitType.IsNumeric))
                menu.Add(ContextMenuItem(PatternUnitType.IsNumeric.PatternUnitTypeToTitle()).OnClick((sIsNumeric, eIsNumeric) => addPatternUnitType(PatternUnitType.IsNumeric)));
            if (!type.HasFlag(PatternUnitType.HasNumeric))
                menu.Add(ContextMenuItem(PatternUnitType.HasNumeric.PatternUnitTypeToTitle()).OnClick((sHasNumeric, eHasNumeric) => addPatternUnitType(PatternUnitType.HasNumeric)));
            if (!type.HasFlag(PatternUnitType.IsAlpha))
                menu.Add(ContextMenuItem(PatternUnitType.IsAlpha.PatternUnitTypeToTitle()).OnClick((sIsAlpha, eIsAlpha) => addPatternUnitType(PatternUnitType.IsAlpha)));
            if (!type.HasFlag(PatternUnitType.IsLetterOrDigit))
                menu.Add(ContextMenuItem(PatternUnitType.IsLetterOrDigit.PatternUnitTypeToTitle()).OnClick((sIsLetterOrDigit, eIsLetterOrDigit) => addPatternUnitType(PatternUnitType.IsLetterOrDigit)));
            if (!type.HasFlag(PatternUnitType.IsEmoji))
                menu.Add(ContextMenuItem(PatternUnitType.IsEmoji.PatternUnitTypeToTitle()).OnClick((sIsEmoji, eIsEmoji) => addPatternUnitType(PatternUnitType.IsEmoji)));
            if (!type.HasFlag(PatternUnitType.IsPunctuation))
                menu.Add(ContextMenuItem(PatternUnitType.IsPunctuation.PatternUnitTypeToTitle()).OnClick((sIsPunctuation, eIsPunctuation) => addPatternUnitType(PatternUnitType.IsPunctuation)));
            if (!type.HasFlag(PatternUnitType.IsLowerCase))
                menu.Add(ContextMenuItem(PatternUnitType.IsLowerCase.PatternUnitTypeToTitle()).OnClick((sIsLowerCase, eIsLowerCase) => addPatternUnitType(PatternUnitType.IsLowerCase)));
            if (!type.HasFlag(PatternUnitType.IsUpperCase))
                menu.Add(ContextMenuItem(PatternUnitType.IsUpperCase.PatternUnitTypeToTitle()).OnClick((sIsUpperCase, eIsUpperCase) => addPatternUnitType(PatternUnitType.IsUpperCase)));
            if (!type.HasFlag(PatternUnitType.IsTitleCase))
                menu.Add(ContextMenuItem(PatternUnitType.IsTitleCase.PatternUnitTypeToTitle()).OnClick((sIsTitleCase, eIsTitleCase) => addPatternUnitType(PatternUnitType.IsTitleCase)));
            if (!type.HasFlag(PatternUnitType.LikeURL))
                menu.Add(ContextMenuItem(PatternUnitType.LikeURL.PatternUnitTypeToTitle()).OnClick((sLikeURL, eLikeURL) => addPatternUnitType(PatternUnitType.LikeURL)));
            if (!type.HasFlag(PatternUnitType.LikeEmail))
                menu.Add(ContextMenuItem(PatternUnitType.LikeEmail.PatternUnitTypeToTitle()).OnClick((sLikeEmail, eLikeEmail) => addPatternUnitType(PatternUnitType.LikeEmail)));
            if (!type.HasFlag(PatternUnitType.IsOpeningParenthesis))
                menu.Add(ContextMenuItem(PatternUnitType.IsOpeningParenthesis.PatternUnitTypeToTitle()).OnClick((sIsOpeningParenthesis, eIsOpeningParenthesis) => addPatternUnitType(PatternUnitType.IsOpeningParenthesis)));
            if (!type.HasFlag(PatternUnitType.IsClosingParenthesis))
                menu.Add(ContextMenuItem(PatternUnitType.IsClosingParenthesis.PatternUnitTypeToTitle()).OnClick((sIsClosingParenthesis, eIsClosingParenthesis) => addPatternUnitType(PatternUnitType.IsClosingParenthesis)));

            // The caller decides where the menu appears. AddRuleSelector anchors it to its own
            // button with ShowFor.
            return menu;
        }
        /// <summary>
        /// Returns true only when type already holds every rule the context menu can offer, with
        /// either member of each pair counting. It checks the same 23 groups as
        /// TypeSelectorContextMenu, so true means the menu would contain only its header. A type
        /// added to the menu must also be checked here, or the add button stays enabled with
        /// nothing new to offer.
        /// </summary>
        private static bool AllSelected(PatternUnitType type)
        {
            // Each check returns at the first missing flag. The order of the checks does not
            // change the result, only how soon a false comes back.
            if (!type.HasFlag(PatternUnitType.Token))
                return false;
            if (!type.HasFlag(PatternUnitType.Shape))
                return false;
            // A unit holding only IsPartOfSpeech passes this check, because the menu treats the
            // two part-of-speech flags as one entry.
            if (!type.HasFlag(PatternUnitType.HasPartOfSpeech) && !type.HasFlag(PatternUnitType.IsPartOfSpeech))
                return false;
            if (!type.HasFlag(PatternUnitType.Suffix))
                return false;
            if (!type.HasFlag(PatternUnitType.Prefix))
                return false;
            if (!type.HasFlag(PatternUnitType.Set))
                return false;
            if (!type.HasFlag(PatternUnitType.HasEntity) && !type.HasFlag(PatternUnitType.IsNotEntity))
                return false;
            if (!type.HasFlag(PatternUnitType.IsDigit))
                return false;
            if (!type.HasFlag(PatternUnitType.IsNumeric))
                return false;
            if (!type.HasFlag(PatternUnitType.IsAlpha))
                return false;
            if (!type.HasFlag(PatternUnitType.IsLetterOrDigit))
                return false;
            if (!type.HasFlag(PatternUnitType.IsEmoji))
                return false;
            if (!type.HasFlag(PatternUnitType.IsPunctuation))
                return false;
            if (!type.HasFlag(PatternUnitType.IsLowerCase))
                return false;
            if (!type.HasFlag(PatternUnitType.IsUpperCase))
                return false;
            if (!type.HasFlag(PatternUnitType.IsTitleCase))
                return false;
            if (!type.HasFlag(PatternUnitType.LikeURL))
                return false;
            if (!type.HasFlag(PatternUnitType.LikeEmail))
                return false;
            if (!type.HasFlag(PatternUnitType.IsOpeningParenthesis))
                return false;
            if (!type.HasFlag(PatternUnitType.IsClosingParenthesis))
                return false;
            if (!type.HasFlag(PatternUnitType.HasNumeric))
                return false;
            if (!type.HasFlag(PatternUnitType.ContainsChars))
                return false;
            if (!type.HasFlag(PatternUnitType.HasLength))
                return false;

            return true;
        }
        /// <summary>
        /// Splits a combined type into an array with one element per set flag, in the fixed order
        /// of the checks below. Each element is a single value of the kind Render and
        /// RenderViewOnly switch on. For example, Token | IsDigit | HasEntity gives [Token,
        /// HasEntity, IsDigit]. Unlike the menu, both part-of-speech flags or both entity flags
        /// appear separately if both are set.
        /// </summary>
        private static PatternUnitType[] SelectedRules(PatternUnitType type)
        {
            // A List is used because the number of set flags is not known in advance. It is turned
            // into an array only at the end.
            List<PatternUnitType> resultRules = new List<PatternUnitType>();
            if (type.HasFlag(PatternUnitType.Token))
                resultRules.Add(PatternUnitType.Token);
            if (type.HasFlag(PatternUnitType.Shape))
                resultRules.Add(PatternUnitType.Shape);
            // Inflected and IsPrefix are collected here as well, though TypeSelectorContextMenu
            // never offers them.
            if (type.HasFlag(PatternUnitType.Inflected))
                resultRules.Add(PatternUnitType.Inflected);
            if (type.HasFlag(PatternUnitType.IsPartOfSpeech))
                resultRules.Add(PatternUnitType.IsPartOfSpeech);
            if (type.HasFlag(PatternUnitType.HasPartOfSpeech))
                resultRules.Add(PatternUnitType.HasPartOfSpeech);
            if (type.HasFlag(PatternUnitType.Suffix))
                resultRules.Add(PatternUnitType.Suffix);
            if (type.HasFlag(PatternUnitType.Prefix))
                resultRules.Add(PatternUnitType.Prefix);
            if (type.HasFlag(PatternUnitType.Set))
                resultRules.Add(PatternUnitType.Set);
            if (type.HasFlag(PatternUnitType.HasEntity))
                resultRules.Add(PatternUnitType.HasEntity);
            if (type.HasFlag(PatternUnitType.IsDigit))
                resultRules.Add(PatternUnitType.IsDigit);
            if (type.HasFlag(PatternUnitType.IsNumeric))
                resultRules.Add(PatternUnitType.IsNumeric);
            if (type.HasFlag(PatternUnitType.IsAlpha))
                resultRules.Add(PatternUnitType.IsAlpha);
            if (type.HasFlag(PatternUnitType.IsLetterOrDigit))
                resultRules.Add(PatternUnitType.IsLetterOrDigit);
            if (type.HasFlag(PatternUnitType.IsPrefix))
                resultRules.Add(PatternUnitType.IsPrefix);
            if (type.HasFlag(PatternUnitType.IsEmoji))
                resultRules.Add(PatternUnitType.IsEmoji);
            if (type.HasFlag(PatternUnitType.IsPunctuation))
                resultRules.Add(PatternUnitType.IsPunctuation);
            if (type.HasFlag(PatternUnitType.IsLowerCase))
                resultRules.Add(PatternUnitType.IsLowerCase);
            if (type.HasFlag(PatternUnitType.IsUpperCase))
                resultRules.Add(PatternUnitType.IsUpperCase);
            if (type.HasFlag(PatternUnitType.IsTitleCase))
                resultRules.Add(PatternUnitType.IsTitleCase);
            if (type.HasFlag(PatternUnitType.LikeURL))
                resultRules.Add(PatternUnitType.LikeURL);
            if (type.HasFlag(PatternUnitType.LikeEmail))
                resultRules.Add(PatternUnitType.LikeEmail);
            if (type.HasFlag(PatternUnitType.IsOpeningParenthesis))
                resultRules.Add(PatternUnitType.IsOpeningParenthesis);
            if (type.HasFlag(PatternUnitType.IsClosingParenthesis))
                resultRules.Add(PatternUnitType.IsClosingParenthesis);
            // IsNotEntity is checked late rather than next to HasEntity, so when both are set they
            // are not adjacent in the result.
            if (type.HasFlag(PatternUnitType.IsNotEntity))
                resultRules.Add(PatternUnitType.IsNotEntity);
            if (type.HasFlag(PatternUnitType.HasNumeric))
                resultRules.Add(PatternUnitType.HasNumeric);
            if (type.HasFlag(PatternUnitType.ContainsChars))
                resultRules.Add(PatternUnitType.ContainsChars);
            if (type.HasFlag(PatternUnitType.HasLength))
                resultRules.Add(PatternUnitType.HasLength);
            // An input with no matching flags gives an empty array, not null.
            return resultRules.ToArray();
        }
        /// <summary>
        /// Validation callback for the minimum-length box. It returns null when the text is a valid
        /// number and a message otherwise. The text must be non-blank, contain only the digits 0 to
        /// 9 once trimmed, parse as a uint, be non-zero, and be at most maxLength. For example,
        /// with maxLength 10 the text " 5 " passes, while "0", "12", "-3" and "5a" all get the
        /// message.
        /// </summary>
        private static string NonZeroPositiveIntegerLessThanMax(TextBox textBox, int maxLength)
        {
            // The digit scan on the trimmed text rejects signs, decimal points and other
            // characters before parsing. uint.TryParse then rejects digit strings too large for a
            // uint, such as "5000000000". Comparing a uint with an int widens both to long, so a
            // maxLength of 0 or less rejects every entry.
            if ((!string.IsNullOrWhiteSpace(textBox.Text)) && (!textBox.Text.Trim().Any(c => "0123456789".IndexOf(c) == -1)) && uint.TryParse(textBox.Text, out var parsed) && (parsed != 0) && (parsed <= maxLength))
            { return null; }
            else
            { return t("Invalid Number or more than MAX"); }
        }
        /// <summary>
        /// Mirror of the check above for the maximum-length box, with a lower bound instead. With
        /// minLength 3, "2" fails and "3" passes. With minLength 0, any non-zero digit string that
        /// fits a uint passes.
        /// </summary>
        private static string NonZeroPositiveIntegerMoreThanMin(TextBox textBox, int minLength)
        {
            if ((!string.IsNullOrWhiteSpace(textBox.Text)) && (!textBox.Text.Trim().Any(c => "0123456789".IndexOf(c) == -1)) && uint.TryParse(textBox.Text, out var parsed) && (parsed != 0) && (parsed >= minLength))
            { return null; }
            else
            { return t("Invalid Number or less than MIN"); }
        }
        /// <summary>
        /// Returns a compact "+" button that opens the add-rule menu for patternUnit. Picking a
        /// type sends a clone with that type ORed into Type. The button is disabled when
        /// AllSelected says every offered type is already present. That state is read once, when
        /// the button is built.
        /// </summary>
        public static IComponent AddRuleSelector(PatternUnit patternUnit, Action<PatternUnit> addType)
        {
            // Var hands the built button out as addButton, so the click handler below can use it
            // as the anchor for the menu.
            return Var(UI.Button("").Foreground("var(--tss-primary-background-color)").Tooltip("Add another rule").Compact().NoMinSize().Width(50.px()).NoPadding().NoMargin().SetIcon(UIcons.Add, "var(--tss-primary-background-color)", weight: UIconsWeight.Bold), out Button addButton).Disabled(AllSelected(patternUnit.Type)).OnClick((s, e) =>
            {
                // The menu is rebuilt on every click from the Type captured at build time, so its
                // entries match the unit this button was rendered for.
                TypeSelectorContextMenu(patternUnit.Type, type =>
                {
                    // The clone keeps the captured unit unchanged. The new flag is ORed in, and
                    // its value field stays as the clone holds it. Render fills a null value with
                    // an empty default when the new row is drawn.
                    var newPattern = patternUnit.Clone();
                    newPattern.Type = newPattern.Type | type;
                    addType(newPattern);
                }).ShowFor(addButton, 1, 1);
            }, true);
        }
        /// <summary>
        /// Builds the editable row for one rule type of patternUnit: a remove button, followed by
        /// the type's caption and, for value-carrying types, an editor. type must be a single value
        /// such as one element from SelectedRules. Each change clones patternUnit and passes the
        /// clone to updatePattern.
        /// </summary>
        public static IComponent Render(
            PatternUnitType type,
            PatternUnit patternUnit,
            Action<PatternUnit> updatePattern
        )
        {
            // The cases are grouped as value editors first (text, characters, part of speech, set,
            // entity and length), then the value-less flags, which share one shape.
            switch (type)
            {
                // Any value-carrying case without a default starts as the null or zero the unit
                // holds.
                case PatternUnitType.Token:
                        // The empty default is written into the passed patternUnit itself, not a
                        // clone, so the caller's object changes just by being rendered. The text
                        // box and the comparison below then never meet a null Token.
                        if (patternUnit.Token == null)
                            patternUnit.Token = "";
                    return
                        UI.HStack().AlignItemsCenter().Children(
                         UI.Button("")
                         .SetIcon(UIcons.Remove, "var(--tss-danger-background-color)", weight: UIconsWeight.Bold)
                         .Compact()
                         .Width(50.px())
                         .NoMinSize()
                         .NoPadding()
                         .NoMargin()
                         .OnClick((s, e) =>
                         {
                             // The remove button clears the flag and nulls Token together, so the
                             // clone carries no leftover value for a rule it no longer has.
                             var newPattern = patternUnit.Clone();
                             newPattern.Type = newPattern.Type & ~PatternUnitType.Token;
                             newPattern.Token = null;
                             updatePattern(newPattern);
                         }, true),
                        PatternUnitLabel(type)
                        .SetContent(
                            UI.TextBox(patternUnit.Token ?? "").MinWidth(100.px()).AlignCenter()
                            .OnChange((s, e) =>
                            {
                                // The text is compared with the Token captured when the row was
                                // rendered, not with earlier clones. Every keystroke that leaves
                                // the text different from that value sends a fresh clone.
                                if(patternUnit.Token != s.Text)
                                {
                                    var newPattern = patternUnit.Clone();
                                    newPattern.Token = s.Text;
                                    updatePattern(newPattern);
                                }
                            })
                        )
                    );
                // Shape follows the same pattern as Token: an empty default on the passed unit, a
                // remove button that clears both the flag and the field, and an update only when
                // the text differs.
                case PatternUnitType.Shape:
                        if (patternUnit.Shape == null)
                            patternUnit.Shape = "";
                    return UI.HStack().AlignItemsCenter().Children(
                         UI.Button("")
                         .SetIcon(UIcons.Remove, "var(--tss-danger-background-color)", weight: UIconsWeight.Bold)
                         .Compact()
                         .Width(50.px())
                         .NoMinSize()
                         .NoPadding()
                         .NoMargin()
                         .OnClick((s, e) =>
                         {
                             // Shape is nulled along with its flag, matching how the other value
                             // editors clear their field on remove.
                             var newPattern = patternUnit.Clone();
                             newPattern.Type = newPattern.Type & ~PatternUnitType.Shape;
                             newPattern.Shape = null;
                             updatePattern(newPattern);
                         }, true),
                        PatternUnitLabel(type)
                        .SetContent(
                           UI.TextBox(patternUnit.Shape ?? "").MinWidth(100.px()).AlignCenter()
                            .OnChange((s, e) =>
                            {
                                if (patternUnit.Shape != s.Text)
                                {
                                    var newPattern = patternUnit.Clone();
                                    newPattern.Shape = s.Text;
                                    updatePattern(newPattern);
                                }
                            })
                        )
                    );
                // ValidChars is held as a char array, so the default is an empty array, which new
                // string turns into an empty box.
                case PatternUnitType.ContainsChars:
                        if(patternUnit.ValidChars == null)
                            patternUnit.ValidChars = new char[0];
                    return UI.HStack().AlignItemsCenter().Children(
                         UI.Button("")
                         .SetIcon(UIcons.Remove, "var(--tss-danger-background-color)", weight: UIconsWeight.Bold)
                         .Compact()
                         .Width(50.px())
                         .NoMinSize()
                         .NoPadding()
                         .NoMargin()
                         .OnClick((s, e) =>
                         {
                             // The remove button nulls ValidChars. RenderViewOnly shows a null
                             // ValidChars as empty text.
                             var newPattern = patternUnit.Clone();
                             newPattern.Type = newPattern.Type & ~PatternUnitType.ContainsChars;
                             newPattern.ValidChars = null;
                             updatePattern(newPattern);
                         }, true),
                        PatternUnitLabel(type)
                        .SetContent(
                           UI.TextBox(new string(patternUnit.ValidChars)).MinWidth(100.px()).AlignCenter()
                            .OnChange((s, e) =>
                            {
                                // SequenceEqual compares character by character, so the box text
                                // maps one-to-one onto the array. For example, "a1a" becomes
                                // ['a','1','a'], keeping order and duplicates, with no separator.
                                if (!patternUnit.ValidChars.SequenceEqual(s.Text.ToArray()))
                                {
                                    var newPattern = patternUnit.Clone();
                                    newPattern.ValidChars = s.Text.ToArray();
                                    updatePattern(newPattern);
                                }
                            })
                        )
                    );
                // Both part-of-speech variants use one editor, and the number of picked items
                // decides which flag the unit ends up with.
                case PatternUnitType.IsPartOfSpeech:
                case PatternUnitType.HasPartOfSpeech:
                    if (patternUnit.POS == null)
                        patternUnit.POS = new PartOfSpeech[0];

                    // The picker lists every value Enum.GetValues returns for PartOfSpeech, each
                    // wrapped in a PickerPOSComponent. An item is preselected when the unit's POS
                    // array already contains its value.
                    var posPicker = Picker<PickerPOSComponent>(int.MaxValue, false, 0, false, "POS Items")
                        .Items(Enum.GetValues(typeof(PartOfSpeech)).ToEnumerable<PartOfSpeech>().Select(pos => new PickerPOSComponent(pos) { IsSelected = patternUnit.POS.Contains(pos) }).ToArray());
                    return UI.HStack().AlignItemsCenter().Children(
                         UI.Button("")
                         .SetIcon(UIcons.Remove, "var(--tss-danger-background-color)", weight: UIconsWeight.Bold)
                         .Compact()
                         .Width(50.px())
                         .NoMinSize()
                         .NoPadding()
                         .NoMargin()
                         .OnClick((s, e) =>
                         {
                             // Removing clears both part-of-speech flags, whichever one was set,
                             // so no variant is left behind after the rule is deleted.
                             var newPattern = patternUnit.Clone();
                             newPattern.Type = newPattern.Type & ~PatternUnitType.IsPartOfSpeech;
                             newPattern.Type = newPattern.Type & ~PatternUnitType.HasPartOfSpeech;
                             newPattern.POS = null;
                             updatePattern(newPattern);
                         }, true),
                        PatternUnitLabel(type)
                        .SetContent(
                            posPicker.OnItemSelected((s, e) =>
                            {
                                // The count comes from the picker's current selection, read when
                                // the event fires, not from the captured POS array.
                                var newPattern = patternUnit.Clone();
                                var count = posPicker.SelectedPickerItems.Count();
                                if(count == 1)
                                {
                                    // With exactly one item selected, the unit becomes
                                    // IsPartOfSpeech, HasPartOfSpeech is cleared, and POS holds
                                    // only the event's item.
                                    newPattern.Type = newPattern.Type & ~PatternUnitType.HasPartOfSpeech;
                                    newPattern.Type = newPattern.Type | PatternUnitType.IsPartOfSpeech;
                                    newPattern.POS = new PartOfSpeech[] { e.Item.POS };
                                }
                                else if (count > 1)
                                {
                                    // With more than one item selected, the unit becomes
                                    // HasPartOfSpeech and POS holds every selected item in the
                                    // picker's order. For example, two picks give a two-element
                                    // array under HasPartOfSpeech.
                                    newPattern.Type = newPattern.Type & ~PatternUnitType.IsPartOfSpeech;
                                    newPattern.Type = newPattern.Type | PatternUnitType.HasPartOfSpeech;
                                    newPattern.POS = posPicker.SelectedPickerItems.Select(item => item.POS).ToArray();
                                }

                                // This call runs for every count. With nothing selected, the clone
                                // still carries the previous Type and POS unchanged.
                                updatePattern(newPattern);
                            })
                        )
                    );
                // Suffix uses the same text editor as Token, with an empty-string default written
                // into the passed unit.
                case PatternUnitType.Suffix:
                    if (patternUnit.Suffix == null)
                        patternUnit.Suffix = "";
                    return UI.HStack().AlignItemsCenter().Children(
                         UI.Button("")
                         .SetIcon(UIcons.Remove, "var(--tss-danger-background-color)", weight: UIconsWeight.Bold)
                         .Compact()
                         .Width(50.px())
                         .NoMinSize()
                         .NoPadding()
                         .NoMargin()
                         .OnClick((s, e) =>
                         {
                             // Removing nulls Suffix as well as clearing its flag.
                             var newPattern = patternUnit.Clone();
                             newPattern.Type = newPattern.Type & ~PatternUnitType.Suffix;
                             newPattern.Suffix = null;
                             updatePattern(newPattern);
                         }, true),
                        PatternUnitLabel(type)
                        .SetContent(
                            UI.TextBox(patternUnit.Suffix ?? "").MinWidth(100.px()).AlignCenter()
                            .OnChange((s, e) =>
                            {
                                // An update is sent only when the text differs from the Suffix the
                                // row was rendered with.
                                if (patternUnit.Suffix != s.Text)
                                {
                                    var newPattern = patternUnit.Clone();
                                    newPattern.Suffix = s.Text;
                                    updatePattern(newPattern);
                                }
                            })
                        )
                    );
                // Prefix is edited exactly like Suffix, with only the field and the flag changed.
                case PatternUnitType.Prefix:
                    if (patternUnit.Prefix == null)
                        patternUnit.Prefix = "";
                    return UI.HStack().AlignItemsCenter().Children(
                         UI.Button("")
                         .SetIcon(UIcons.Remove, "var(--tss-danger-background-color)", weight: UIconsWeight.Bold)
                         .Compact()
                         .Width(50.px())
                         .NoMinSize()
                         .NoPadding()
                         .NoMargin()
                         .OnClick((s, e) =>
                         {
                             var newPattern = patternUnit.Clone();
                             newPattern.Type = newPattern.Type & ~PatternUnitType.Prefix;
                             newPattern.Prefix = null;
                             updatePattern(newPattern);
                         }, true),
                        PatternUnitLabel(type)
                        .SetContent(
                           UI.TextBox(patternUnit.Prefix ?? "").MinWidth(100.px()).AlignCenter()
                            .OnChange((s, e) =>
                            {
                                // The same rendered-value comparison as the other text editors
                                // keeps repeated identical text from sending clones.
                                if (patternUnit.Prefix != s.Text)
                                {
                                    var newPattern = patternUnit.Clone();
                                    newPattern.Prefix = s.Text;
                                    updatePattern(newPattern);
                                }
                            })
                        )
                    );
                // Set is a string array edited as one comma-separated line. The empty default
                // gives a blank box, because joining no elements yields an empty string.
                case PatternUnitType.Set:
                        if (patternUnit.Set == null)
                            patternUnit.Set = new string[0];
                    return UI.HStack().AlignItemsCenter().Children(
                         UI.Button("")
                         .SetIcon(UIcons.Remove, "var(--tss-danger-background-color)", weight: UIconsWeight.Bold)
                         .Compact()
                         .Width(50.px())
                         .NoMinSize()
                         .NoPadding()
                         .NoMargin()
                         .OnClick((s, e) =>
                         {
                             // Removing nulls Set along with its flag.
                             var newPattern = patternUnit.Clone();
                             newPattern.Type = newPattern.Type & ~PatternUnitType.Set;
                             newPattern.Set = null;
                             updatePattern(newPattern);
                         }, true),
                        PatternUnitLabel(type)
                        .SetContent(
                           UI.TextBox(string.Join(",", patternUnit.Set) ?? "").MinWidth(100.px()).AlignCenter()
                            .OnChange((s, e) =>
                            {
                                // Split(',') keeps spaces and empty parts, so "a, b," becomes
                                // ["a", " b", ""]. An emptied box splits to one empty string,
                                // which differs from the initial empty array and therefore sends
                                // an update.
                                if (!patternUnit.Set.SequenceEqual(s.Text.Split(',')))
                                {
                                    var newPattern = patternUnit.Clone();
                                    newPattern.Set = s.Text.Split(',');
                                    updatePattern(newPattern);
                                }
                            })
                        )
                    );
                // The entity editor sets no default on the passed unit. A null EntityType is read
                // as an empty string where it is split.
                case PatternUnitType.HasEntity:
                case PatternUnitType.IsNotEntity:
                return UI.HStack().AlignItemsCenter().Children(
                    UI.Button("")
                    .SetIcon(UIcons.Remove, "var(--tss-danger-background-color)", weight: UIconsWeight.Bold)
                    .Compact()
                    .Width(50.px())
                    .NoMinSize()
                    .NoPadding()
                    .NoMargin()
                     .OnClick((s, e) =>
                     {
                         // Removing clears both entity flags and nulls EntityType, whichever
                         // variant was active.
                         var newPattern = patternUnit.Clone();
                         newPattern.Type = newPattern.Type & ~PatternUnitType.HasEntity;
                         newPattern.Type = newPattern.Type & ~PatternUnitType.IsNotEntity;
                         newPattern.EntityType = null;
                         updatePattern(newPattern);
                     }, true),
                    PatternUnitLabel(type)
                    .SetContent(
                        UI.HStack().AlignItemsCenter().Children(
                            UI.Defer(async () => {

                                // The stored value is a comma-joined list of names. Splitting it
                                // into a set lets membership be tested per entity, so "A,B"
                                // becomes {"A", "B"}.
                                var splitEntities = (patternUnit.EntityType ?? "").Split(',').ToHashSet();
                                // The dropdown cannot be built until this awaited call returns the
                                // entity list, which is why the editor sits inside the deferred
                                // block.
                                var entities = await Mosaik.API.NLP.GetEntities();
                                var items = entities.ToArray<global::Mosaik.Schema.IReadOnlyEntityInfo>();
                                // Only entities whose Name appears in the stored list are
                                // preselected. Names in the stored list with no matching entity
                                // are dropped here.
                                var selected = items.Where(et => splitEntities.Contains(et.Name)).Distinct().ToArray();

                                // When nothing matched, null is passed instead of an empty array.
                                var resultComponent = global::Mosaik.Components.MultiSelectTypedDropdown.For(global::Mosaik.Components.ObservableListOfGroupedItems.ForFlatListOfItems<global::Mosaik.Schema.IReadOnlyEntityInfo>(items), Mosaik.Components.DropdownValueRenderers.Entity, true, selected: selected.Length > 0 ? selected : null);
                                resultComponent.AsObservable().ObserveFutureChanges((ReadOnlyArray<global::Mosaik.Schema.IReadOnlyEntityInfo> selected) =>
                                {
                                    // An empty selection sends nothing, so clearing every entity
                                    // leaves the stored EntityType as it was.
                                    if (selected.Length > 0)
                                    {
                                        // The names are sorted before joining, so the stored
                                        // string does not depend on click order. Selecting B and
                                        // then A gives "A,B", the same as selecting them the other
                                        // way round, and the comparison below then sends nothing
                                        // for an unchanged set.
                                        var entityTypes = string.Join(",", selected.OrderBy(v => v.Name).Select(v => v.Name));
                                        if (patternUnit.EntityType != entityTypes)
                                        {
                                            var newPattern = patternUnit.Clone();
                                            newPattern.EntityType = entityTypes;
                                            updatePattern(newPattern);
                                        }
                                    }
                                });

                                return resultComponent;
                            }),
                            UI.Dropdown().Items(
                                UI.DropdownItem(t("Has this Entity"), "").SelectedIf(patternUnit.Type.HasFlag(PatternUnitType.HasEntity)).OnSelected(a =>
                                {
                                    var newPattern = patternUnit.Clone();
                                    newPattern.Type = newPattern.Type | PatternUnitType.HasEntity;
                                    newPattern.Type = newPattern.Type & ~PatternUnitType.IsNotEntity;
                                    updatePattern(newPattern);
                                }),
                                UI.DropdownItem(t("Does NOT have this Entity"), "").SelectedIf(patternUnit.Type.HasFlag(PatternUnitType.IsNotEntity)).OnSelected(a =>
                                {
                                    // The IsNotEntity option sets its own flag and clears
                                    // HasEntity, the reverse of the option above.
                                    var newPattern = patternUnit.Clone();
                                    newPattern.Type = newPattern.Type | PatternUnitType.IsNotEntity;
                                    newPattern.Type = newPattern.Type & ~PatternUnitType.HasEntity;
                                    updatePattern(newPattern);
                                })
                                )
                            )
                        )
                    );
                // Length has two boxes, the minimum and the maximum, each checked against the
                // other bound as the captured unit holds it.
                case PatternUnitType.HasLength:
                    return UI.HStack().AlignItemsCenter().Children(
                            UI.Button("")
                            .SetIcon(UIcons.Remove, "var(--tss-danger-background-color)", weight: UIconsWeight.Bold)
                            .Compact()
                            .Width(50.px())
                            .NoMinSize()
                            .NoPadding()
                            .NoMargin()
                                .OnClick((s, e) =>
                                {
                                    var newPattern = patternUnit.Clone();
                                    newPattern.Type = newPattern.Type & ~PatternUnitType.HasLength;
                                    // Zero is the value RenderViewOnly treats as "no bound", so
                                    // removing the rule leaves neither limit behind.
                                    newPattern.MinLength = 0;
                                    newPattern.MaxLength = 0;
                                    updatePattern(newPattern);
                                }, true),
                            PatternUnitLabel(type)
                            .SetContent(
                                UI.HStack().AlignItemsCenter().Children(
                                    UI.TextBox("").Width(80.px()).SetText($"{patternUnit.MinLength}").AlignCenter().Validation(box => NonZeroPositiveIntegerLessThanMax(box, patternUnit.MaxLength)).OnChange((s, e) =>
                                    {
                                        // A blank or non-digit entry is left to the validation message.
                                        if (!int.TryParse(s.Text, out var minLength)) return;
                                        // int.TryParse accepts text the validation rejects, such
                                        // as "0", "-3" or a minimum above MaxLength. Such values
                                        // are still sent while the message shows. For example,
                                        // typing 12 with MaxLength 10 sends MinLength 12.
                                        var newPattern = patternUnit.Clone();
                                        newPattern.MinLength = minLength;
                                        updatePattern(newPattern);
                                    }),
                                    UI.TextBlock(" to ").AlignCenter().PL(8).PR(8),
                                    UI.TextBox("").Width(80.px()).SetText($"{patternUnit.MaxLength}").AlignCenter().Validation(box => NonZeroPositiveIntegerMoreThanMin(box, patternUnit.MinLength)).OnChange((s, e) =>
                                    {
                                        // A blank or non-digit entry is left to the validation message.
                                        if (!int.TryParse(s.Text, out var maxLength)) return;
                                        // The max box sends any parsable integer in the same way.
                                        // Its validation reads MinLength from the unit as
                                        // rendered, not from the value just typed in the min box.
                                        var newPattern = patternUnit.Clone();
                                        newPattern.MaxLength = maxLength;
                                        updatePattern(newPattern);
                                    })
                                )
                            )
                        );
                // Value-less flags get only a remove button and a caption, with no SetContent.
                // Removing clears just that one flag, since no field belongs to it.
                case PatternUnitType.IsDigit:
                    return UI.HStack().AlignItemsCenter().Children(
                            UI.Button("")
                            .SetIcon(UIcons.Remove, "var(--tss-danger-background-color)", weight: UIconsWeight.Bold)
                            .Compact()
                            .Width(50.px())
                            .NoMinSize()
                            .NoPadding()
                            .NoMargin()
                                .OnClick((s, e) =>
                                {
                                    var newPattern = patternUnit.Clone();
                                    newPattern.Type = newPattern.Type & ~PatternUnitType.IsDigit;
                                    updatePattern(newPattern);
                                }, true),
                            PatternUnitLabel(type)
                        );
                // The caption here reads "Is Numeric", and removing it leaves IsDigit and
                // HasNumeric untouched, because each is a separate flag.
                case PatternUnitType.IsNumeric:
                    return UI.HStack().AlignItemsCenter().Children(
                            UI.Button("")
                            .SetIcon(UIcons.Remove, "var(--tss-danger-background-color)", weight: UIconsWeight.Bold)
                            .Compact()
                            .Width(50.px())
                            .NoMinSize()
                            .NoPadding()
                            .NoMargin()
                                .OnClick((s, e) =>
                                {
                                    var newPattern = patternUnit.Clone();
                                    newPattern.Type = newPattern.Type & ~PatternUnitType.IsNumeric;
                                    updatePattern(newPattern);
                                }, true),
                            PatternUnitLabel(type)
                        );
                // HasNumeric is removed on its own, in the same way as the other flags.
                case PatternUnitType.HasNumeric:
                    return UI.HStack().AlignItemsCenter().Children(
                            UI.Button("")
                            .SetIcon(UIcons.Remove, "var(--tss-danger-background-color)", weight: UIconsWeight.Bold)
                            .Compact()
                            .Width(50.px())
                            .NoMinSize()
                            .NoPadding()
                            .NoMargin()
                                .OnClick((s, e) =>
                                {
                                    var newPattern = patternUnit.Clone();
                                    newPattern.Type = newPattern.Type & ~PatternUnitType.HasNumeric;
                                    updatePattern(newPattern);
                                }, true),
                            PatternUnitLabel(type)
                        );
                // The caption text comes from PatternUnitTypeToString ("Is Alpha"), not from the
                // menu title ("Alpha").
                case PatternUnitType.IsAlpha:
                    return UI.HStack().AlignItemsCenter().Children(
                            UI.Button("")
                            .SetIcon(UIcons.Remove, "var(--tss-danger-background-color)", weight: UIconsWeight.Bold)
                            .Compact()
                            .Width(50.px())
                            .NoMinSize()
                            .NoPadding()
                            .NoMargin()
                                .OnClick((s, e) =>
                                {
                                    var newPattern = patternUnit.Clone();
                                    newPattern.Type = newPattern.Type & ~PatternUnitType.IsAlpha;
                                    updatePattern(newPattern);
                                }, true),
                            PatternUnitLabel(type)
                        );
                case PatternUnitType.IsLetterOrDigit:
                    return UI.HStack().AlignItemsCenter().Children(
                            UI.Button("")
                            .SetIcon(UIcons.Remove, "var(--tss-danger-background-color)", weight: UIconsWeight.Bold)
                            .Compact()
                            .Width(50.px())
                            .NoMinSize()
                            .NoPadding()
                            .NoMargin()
                                .OnClick((s, e) =>
                                {
                                    var newPattern = patternUnit.Clone();
                                    newPattern.Type = newPattern.Type & ~PatternUnitType.IsLetterOrDigit;
                                    updatePattern(newPattern);
                                }, true),
                            PatternUnitLabel(type)
                        );
                // The emoji row and the rows after it differ only in the flag that the remove
                // button clears.
                case PatternUnitType.IsEmoji:
                    return UI.HStack().AlignItemsCenter().Children(
                            UI.Button("")
                            .SetIcon(UIcons.Remove, "var(--tss-danger-background-color)", weight: UIconsWeight.Bold)
                            .Compact()
                            .Width(50.px())
                            .NoMinSize()
                            .NoPadding()
                            .NoMargin()
                                .OnClick((s, e) =>
                                {
                                    var newPattern = patternUnit.Clone();
                                    newPattern.Type = newPattern.Type & ~PatternUnitType.IsEmoji;
                                    updatePattern(newPattern);
                                }, true),
                            PatternUnitLabel(type)
                        );
                case PatternUnitType.IsPunctuation:
                    return UI.HStack().AlignItemsCenter().Children(
                            UI.Button("")
                            .SetIcon(UIcons.Remove, "var(--tss-danger-background-color)", weight: UIconsWeight.Bold)
                            .Compact()
                            .Width(50.px())
                            .NoMinSize()
                            .NoPadding()
                            .NoMargin()
                                .OnClick((s, e) =>
                                {
                                    var newPattern = patternUnit.Clone();
                                    newPattern.Type = newPattern.Type & ~PatternUnitType.IsPunctuation;
                                    updatePattern(newPattern);
                                }, true),
                            PatternUnitLabel(type)
                        );
                // The three case flags are independent bits, so a unit can hold several of them at
                // once, and each gets its own row.
                case PatternUnitType.IsLowerCase:
                    return UI.HStack().AlignItemsCenter().Children(
                            UI.Button("")
                            .SetIcon(UIcons.Remove, "var(--tss-danger-background-color)", weight: UIconsWeight.Bold)
                            .Compact()
                            .Width(50.px())
                            .NoMinSize()
                            .NoPadding()
                            .NoMargin()
                                .OnClick((s, e) =>
                                {
                                    var newPattern = patternUnit.Clone();
                                    newPattern.Type = newPattern.Type & ~PatternUnitType.IsLowerCase;
                                    updatePattern(newPattern);
                                }, true),
                            PatternUnitLabel(type)
                        );
                case PatternUnitType.IsUpperCase:
                    return UI.HStack().AlignItemsCenter().Children(
                            UI.Button("")
                            .SetIcon(UIcons.Remove, "var(--tss-danger-background-color)", weight: UIconsWeight.Bold)
                            .Compact()
                            .Width(50.px())
                            .NoMinSize()
                            .NoPadding()
                            .NoMargin()
                                .OnClick((s, e) =>
                                {
                                    var newPattern = patternUnit.Clone();
                                    newPattern.Type = newPattern.Type & ~PatternUnitType.IsUpperCase;
                                    updatePattern(newPattern);
                                }, true),
                            PatternUnitLabel(type)
                        );
                case PatternUnitType.IsTitleCase:
                    return UI.HStack().AlignItemsCenter().Children(
                            UI.Button("")
                            .SetIcon(UIcons.Remove, "var(--tss-danger-background-color)", weight: UIconsWeight.Bold)
                            .Compact()
                            .Width(50.px())
                            .NoMinSize()
                            .NoPadding()
                            .NoMargin()
                                .OnClick((s, e) =>
                                {
                                    var newPattern = patternUnit.Clone();
                                    newPattern.Type = newPattern.Type & ~PatternUnitType.IsTitleCase;
                                    updatePattern(newPattern);
                                }, true),
                            PatternUnitLabel(type)
                        );
                case PatternUnitType.LikeURL:
                    return UI.HStack().AlignItemsCenter().Children(
                            UI.Button("")
                            .SetIcon(UIcons.Remove, "var(--tss-danger-background-color)", weight: UIconsWeight.Bold)
                            .Compact()
                            .Width(50.px())
                            .NoMinSize()
                            .NoPadding()
                            .NoMargin()
                                .OnClick((s, e) =>
                                {
                                    var newPattern = patternUnit.Clone();
                                    newPattern.Type = newPattern.Type & ~PatternUnitType.LikeURL;
                                    updatePattern(newPattern);
                                }, true),
                            PatternUnitLabel(type)
                        );
                case PatternUnitType.LikeEmail:
                    return UI.HStack().AlignItemsCenter().Children(
                            UI.Button("")
                            .SetIcon(UIcons.Remove, "var(--tss-danger-background-color)", weight: UIconsWeight.Bold)
                            .Compact()
                            .Width(50.px())
                            .NoMinSize()
                            .NoPadding()
                            .NoMargin()
                                .OnClick((s, e) =>
                                {
                                    var newPattern = patternUnit.Clone();
                                    newPattern.Type = newPattern.Type & ~PatternUnitType.LikeEmail;
                                    updatePattern(newPattern);
                                }, true),
                            PatternUnitLabel(type)
                        );
                // For the parenthesis flags the caption is just "(" or ")", so the row shows the
                // remove button next to that single character.
                case PatternUnitType.IsOpeningParenthesis:
                    return UI.HStack().AlignItemsCenter().Children(
                            UI.Button("")
                            .SetIcon(UIcons.Remove, "var(--tss-danger-background-color)", weight: UIconsWeight.Bold)
                            .Compact()
                            .Width(50.px())
                            .NoMinSize()
                            .NoPadding()
                            .NoMargin()
                                .OnClick((s, e) =>
                                {
                                    var newPattern = patternUnit.Clone();
                                    newPattern.Type = newPattern.Type & ~PatternUnitType.IsOpeningParenthesis;
                                    updatePattern(newPattern);
                                }, true),
                            PatternUnitLabel(type)
                        );
                case PatternUnitType.IsClosingParenthesis:
                    return UI.HStack().AlignItemsCenter().Children(
                            UI.Button("")
                            .SetIcon(UIcons.Remove, "var(--tss-danger-background-color)", weight: UIconsWeight.Bold)
                            .Compact()
                            .Width(50.px())
                            .NoMinSize()
                            .NoPadding()
                            .NoMargin()
                                .OnClick((s, e) =>
                                {
                                    var newPattern = patternUnit.Clone();
                                    newPattern.Type = newPattern.Type & ~PatternUnitType.IsClosingParenthesis;
                                    updatePattern(newPattern);
                                }, true),
                            PatternUnitLabel(type)
                        );
            }
            // Reached for any value without a case above, such as a combination of flags. The row
            // then shows only placeholder text and has no remove button.
            return UI.TextBlock("NOT DEFINED");
        }
        /// <summary>
        /// Wraps one PartOfSpeech value as an item for the POS picker. It exposes the value, the
        /// enum member's name as its display text, and a settable selection state.
        /// </summary>
        public class PickerPOSComponent : IPickerItem
        {
            private readonly PartOfSpeech _pos;
            private readonly string _name;
            private bool _isSelected;

            public PartOfSpeech POS => _pos;

            public PickerPOSComponent(PartOfSpeech partOfSpeech)
            {
                _pos = partOfSpeech;
                // Enum.GetName gives the member name for a defined value. That name is both the
                // picker's Name and the text Render shows.
                _name = Enum.GetName(typeof(PartOfSpeech), partOfSpeech);
            }

            public string Name => _name;
            /// <summary>
            /// Render sets this when it builds the items, to preselect the values the unit already
            /// holds.
            /// </summary>
            public bool IsSelected { get => _isSelected; set => _isSelected = value; }

            public IComponent Render()
            {
                // Each item renders as its name alone.
                return UI.TextBlock(Name);
            }
        }

        /// <summary>
        /// The caption used by both Render and RenderViewOnly. Callers attach the editor or the
        /// value to it through SetContent, and flag rows use it bare.
        /// </summary>
        private static Label PatternUnitLabel(PatternUnitType type)
        {
            return UI.Label(type.PatternUnitTypeToString()).AlignCenter().PR(8).Inline().AutoWidth();
        }

        /// <summary>
        /// Read-only counterpart of Render. It shows a single rule type as its caption followed by
        /// the stored value, with nothing to edit and no callback. Like Render, it needs a single
        /// type value.
        /// </summary>
        public static IComponent RenderViewOnly(
            PatternUnitType type,
            PatternUnit patternUnit
            )
        {
            switch (type)
            {
                case PatternUnitType.Token:
                    // A null Token shows as an empty text block. Otherwise the Token is shown as
                    // it is.
                    return PatternUnitLabel(type).SetContent(If(patternUnit.Token == null, UI.TextBlock(""), UI.TextBlock(patternUnit.Token ?? "").AlignCenter()));
                case PatternUnitType.Shape:
                    return PatternUnitLabel(type).SetContent(If(patternUnit.Shape == null, UI.TextBlock(""), UI.TextBlock(patternUnit.Shape ?? "").AlignCenter()));
                case PatternUnitType.ContainsChars:
                    // Characters are shown comma-separated inside brackets, so ['a','b'] reads
                    // "[a,b]".
                    return PatternUnitLabel(type).SetContent(If(patternUnit.ValidChars == null, UI.TextBlock(""), UI.TextBlock("[" + string.Join(",", patternUnit.ValidChars?.Select(c => c.ToString())) + "]").AlignCenter()));
                case PatternUnitType.IsPartOfSpeech:
                case PatternUnitType.HasPartOfSpeech:
                    // POS values use their enum ToString inside brackets, in the order stored,
                    // which Render sets from picker order.
                    return PatternUnitLabel(type).SetContent(If(patternUnit.POS == null, UI.TextBlock(""), UI.TextBlock("[" + string.Join(",", patternUnit.POS?.Select(p => p.ToString())) + "]").AlignCenter()));
                case PatternUnitType.Suffix:
                    return PatternUnitLabel(type).SetContent(If(patternUnit.Suffix == null, UI.TextBlock(""), UI.TextBlock(patternUnit.Suffix ?? "").AlignCenter()));
                case PatternUnitType.Prefix:
                    return PatternUnitLabel(type).SetContent(If(patternUnit.Prefix == null, UI.TextBlock(""), UI.TextBlock(patternUnit.Prefix ?? "").AlignCenter()));
                case PatternUnitType.Set:
                    // The quotes enclose the whole joined list rather than each element, so {"x",
                    // "y"} reads "['x,y']".
                    return PatternUnitLabel(type).SetContent(If(patternUnit.Set == null, UI.TextBlock(""), UI.TextBlock("['" + string.Join(",", patternUnit.Set) + "']").AlignCenter()));
                case PatternUnitType.HasEntity:
                    // The value text is "is" followed by the stored comma list, such as "is A,B".
                    // IsNotEntity below uses "is not".
                    return PatternUnitLabel(type).SetContent(If(patternUnit.EntityType == null, UI.TextBlock(""), UI.TextBlock(t($"is {patternUnit.EntityType}")).AlignCenter()));
                case PatternUnitType.IsNotEntity:
                    return PatternUnitLabel(type).SetContent(If(patternUnit.EntityType == null, UI.TextBlock(""), UI.TextBlock(t($"is not {patternUnit.EntityType}")).AlignCenter()));
                case PatternUnitType.HasLength:
                    // A bound of 0 is left out. MinLength 3 with MaxLength 10 reads ">= 3 and  <=
                    // 10", with two spaces after "and". MinLength 0 with MaxLength 10 gives " <=
                    // 10", MinLength 3 with MaxLength 0 gives ">= 3 ", and both 0 give empty text.
                    return PatternUnitLabel(type).SetContent(UI.TextBlock(((patternUnit.MinLength > 0) ? ">= " + patternUnit.MinLength.ToString() + " " : "") + ((patternUnit.MaxLength > 0) ? ((patternUnit.MinLength > 0 ? t("and ") : "") + " <= " + patternUnit.MaxLength.ToString()) : "")).AlignCenter());
                // Flag types have no stored value, so the caption alone is the whole view.
                case PatternUnitType.IsDigit:
                    return PatternUnitLabel(type);
                case PatternUnitType.IsNumeric:
                    return PatternUnitLabel(type);
                case PatternUnitType.HasNumeric:
                    return PatternUnitLabel(type);
                case PatternUnitType.IsAlpha:
                    return PatternUnitLabel(type);
                case PatternUnitType.IsLetterOrDigit:
                    return PatternUnitLabel(type);
                case PatternUnitType.IsEmoji:
                    return PatternUnitLabel(type);
                case PatternUnitType.IsPunctuation:
                    return PatternUnitLabel(type);
                case PatternUnitType.IsLowerCase:
                    return PatternUnitLabel(type);
                case PatternUnitType.IsUpperCase:
                    return PatternUnitLabel(type);
                case PatternUnitType.IsTitleCase:
                    return PatternUnitLabel(type);
                case PatternUnitType.LikeURL:
                    return PatternUnitLabel(type);
                case PatternUnitType.LikeEmail:
                    return PatternUnitLabel(type);
                case PatternUnitType.IsOpeningParenthesis:
                    return PatternUnitLabel(type);
                case PatternUnitType.IsClosingParenthesis:
                    return PatternUnitLabel(type);
            }
            // As in Render, a value without a case shows only placeholder text.
            return UI.TextBlock("NOT DEFINED");
        }
    }
}
