using System;
using System.Collections.Generic;
using System.Linq;
using Mosaik.Schema;
using Newtonsoft.Json.Linq;
using Tesserae;
using UID;

namespace Mosaik.Helpers
{
    /// <summary>Renders a parsed document (the result of a pipeline or model test): its text and the entities found in it.</summary>
    public static class Documents
    {
        /// <summary>
        /// Shows the document's text (cut at <paramref name="maxLength"/> characters), one clickable entry per entity
        /// found (the click hands an <see cref="EntityClickEvent"/> to <paramref name="onEntityClick"/>), and the tokens
        /// while <paramref name="showTokensProminent"/> is true.
        /// </summary>
        public static IComponent RenderWithToggle(object document, SettableObservable<bool> showTokensProminent, Action<EntityClickEvent> onEntityClick, int maxLength)
        {
            var token = document is null ? null : document as JToken ?? JToken.FromObject(document);
            var text = ReadText(token);

            if (maxLength > 0 && text.Length > maxLength)
            {
                text = text.Substring(0, maxLength) + "…";
            }

            var entities = token is null
                ? new List<JObject>()
                : token.SelectTokens("$..EntityType").Select(t => t.Parent?.Parent as JObject).Where(o => o is object).Distinct().ToList();

            var stack = Tesserae.UI.VStack().WS();
            stack.Add(Tesserae.UI.TextBlock(text));

            if (entities.Count == 0)
            {
                stack.Add(Tesserae.UI.TextBlock("No entities found").Secondary());
            }

            foreach (var entity in entities)
            {
                var entityType = (string)entity["EntityType"] ?? "";
                var value = (string)(entity["Value"] ?? entity["Text"]) ?? "";
                var uidText = entity["UID"]?.Type == JTokenType.String ? (string)entity["UID"] : null;
                var isNew = entity["IsNewEntity"]?.Type == JTokenType.Boolean && (bool)entity["IsNewEntity"];

                stack.Add(Tesserae.UI.Button(string.IsNullOrEmpty(value) ? entityType : entityType + ": " + value).OnClick(() =>
                {
                    onEntityClick?.Invoke(new EntityClickEvent
                    {
                        EntityType = entityType,
                        IsNewEntity = isNew,
                        UID = string.IsNullOrWhiteSpace(uidText) ? null : (UID128)uidText,
                    });
                }));
            }

            if (showTokensProminent is object)
            {
                var tokens = (token as JObject)?["Tokens"] is JArray tokenArray
                    ? tokenArray.Select(t => t.Type == JTokenType.Object ? (string)t["Value"] : (string)t).Where(t => !string.IsNullOrEmpty(t)).ToArray()
                    : text.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);

                stack.Add(Tesserae.UI.Defer(showTokensProminent, show => System.Threading.Tasks.Task.FromResult<IComponent>(show
                    ? Tesserae.UI.TextBlock(string.Join(" | ", tokens))
                    : Tesserae.UI.Empty())));
            }

            return stack;
        }

        private static string ReadText(JToken token)
        {
            if (token is null)
            {
                return "";
            }

            if (token.Type == JTokenType.String)
            {
                return (string)token;
            }

            if (token is JObject o)
            {
                foreach (var name in new[] { "Value", "Text", "Content" })
                {
                    if (o[name]?.Type == JTokenType.String)
                    {
                        return (string)o[name];
                    }
                }
            }

            return "";
        }
    }
}
