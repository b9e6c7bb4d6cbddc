/*
 * Shows the Languages admin page as a searchable list of cards, one per supported language except
 * NotSet, each with a status button. After the cards are built, a background call fetches the NLP
 * pipelines and marks every card as needing configuration. It then enables only the languages that
 * have more than one pipeline. Clicking a card that is not enabled asks the API to configure
 * defaults for that language. The status button spins while this runs, and the card turns to
 * Enabled when the call returns.
 */
using System.Linq;
using System.Threading.Tasks;
using H5.Core;
using Mosaik.API;
using Tesserae;
using TNT;

namespace Mosaik.Components.Data
{
    public class LanguageView : IComponent
    {
        readonly IComponent _content;

        public LanguageView()
        {
            _content = UI.HubStack(T.t("Languages"), "#/admin/api-integrations", "#/admin/home").Section(
                CreateView()
            );
        }

        public dom.HTMLElement Render() => _content.Render();

        IComponent CreateView()
        {
            var validLanguages = Languages.SupportedLanguages
                .Where(l => l != Language.NotSet)
                .ToArray();

            var languageCards = validLanguages
                .Select(l => new SearchableLanguageCard(l))
                .ToArray();

            // Keyed by language so each pipeline group can find its card; ToDictionary throws if
            // SupportedLanguages holds a duplicate.
            var languageMap = languageCards.ToDictionary(l => l.Language, l => l);

            async Task UpdateStatuses()
            {
                var pipelines = await API.NLP.GetPipelines();

                foreach (var l in languageCards)
                {
                    // Every card is first put in the Configure state, which also attaches its
                    // click handler, so only the groups below can turn a card to Enabled.
                    l.Enabled = false;
                }

                var availableLanguages = pipelines.GroupBy(p => p.Language);

                foreach (var language in availableLanguages)
                {
                    // A language with a single pipeline counts as not set up, and pipeline
                    // languages with no card are skipped. For example, two pipelines for a
                    // language enable its card, while one leaves it on Configure.
                    if (language.Count() <= 1 || !languageMap.TryGetValue((Language)language.Key, out var card))
                    {
                        continue;
                    }

                    card.Enabled = true;
                }
            }

            // This is not awaited, so the list renders at once and every status reads
            // "Checking..." until the pipelines arrive.
            UpdateStatuses().FireAndForget();

            return UI.SearchableList(
                languageCards,
                250.px()
            ).S();
        }

        class SearchableLanguageCard : ISearchableItem
        {
            readonly string _name;

            IComponent _content;
            bool _enabled;

            public Language Language { get; }

            /// <summary>
            /// True while a configure request is running, so repeated clicks do not start a second
            /// one.
            /// </summary>
            bool _enabling;

            Button _cardBtn;
            Button _statusBtn;

            public SearchableLanguageCard(Language language)
            {
                _enabled = false;
                Language = language;

                _cardBtn = UI.Button("").WS();
                _statusBtn = UI.Button(T.t("Checking...")).NoWrap().NoBorder().Class("app-card-btn");

                var flagImage = Languages.GetFlagComponent(language);
                _name = Languages.GetDisplayName(language);

                var content = UI.HStack().S().Children(
                    flagImage.Class("app-card-img"),
                    UI.VStack().W(10).Grow(1).HS().JustifyContent(ItemJustify.Between).PL(10).PT(4).Children(
                        UI.HStack().WS().AlignItemsCenter().Children(
                            UI.VStack().W(10).Grow(1).Children(
                                UI.TextBlock(_name).SemiBold().NoWrap().Ellipsis()
                            )
                        ),
                        UI.HStack().WS().AlignItemsCenter().JustifyContent(ItemJustify.End).Children(
                            _statusBtn
                        )
                    )
                );

                _content = UI.DeferSync(() =>
                    _cardBtn
                        .TextLeft()
                        .Class("app-card")
                        .ReplaceContent(content)
                ).Class("d-inline-flex");
            }

            public bool Enabled
            {
                get { return _enabled; }
                set
                {
                    if (value)
                    {
                        _enabled = true;
                        _statusBtn.SetText(T.t("Enabled")).Success();
                    }
                    else
                    {
                        // Setting false leaves _enabled as it was and only shows Configure and
                        // attaches the click handler.
                        _statusBtn.SetText(T.t("Configure")).Primary();
                        _cardBtn.OnClick(Configure);
                    }
                }
            }

            /// <summary>
            /// Both the name and the search term are lowercased, so the search ignores case.
            /// </summary>
            public bool IsMatch(string searchTerm) => _name.ToLower().Contains(searchTerm.ToLower());

            public IComponent Render() => _content;

            void Configure()
            {
                // Once a card is enabled its click handler stays attached, so this check is what
                // makes further clicks do nothing.
                if (_enabling || _enabled)
                {
                    return;
                }

                _statusBtn.SpinWhile(async () =>
                {
                    _enabling = true;
                    try
                    {
                        await API.NLP.ConfigureDefaultsForLanguage(Language);
                        // The one-second pause keeps the spinner up a moment after the configure
                        // call returns, before the card shows Enabled.
                        await Task.Delay(1000);
                        Enabled = true;
                    }
                    finally
                    {
                        // Reset in finally so that after a failed configure call the card can be
                        // clicked again; _enabled stays false in that case.
                        _enabling = false;
                    }
                });
            }
        }
    }
}
