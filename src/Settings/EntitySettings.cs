/*
 * Builds the entity linking settings page: it registers itself as visible, fills an observable
 * list with entities fetched from NLP in the background, and shows them as a searchable list that
 * is rebuilt whenever that list changes. Each list item gets a callback that fetches the entities
 * again. If the route query holds a valid model identifier, that model's editor opens once a
 * separate fetch finds it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.API;
using Mosaik.Schema;
using System;
using Tesserae;
using TNT;

namespace Mosaik.Settings;

class EntitySettings : ISettingsPage
{
    /// <summary>
    /// Passed to every list item and to the editor opened from the query string.
    /// </summary>
    private readonly bool _onlyForSearch;

    public EntitySettings(bool onlyForSearch = false)
    {
        _onlyForSearch = onlyForSearch;
    }

    public string Path => "entities";
    public string Name => T.t("Entity Linking");
    public string Title => Name;
    public string Description => T.t("Configure how captured entities are linked to graph nodes.");
    public UIcons Icon => UIcons.File;

    public Task<IComponent> CreateView(
        string path,
        List<ISettingsPage> visibleSettings)
    {
        visibleSettings.Add(this);

        var obsEntities = new ObservableList<EntityInfo>();
        // The view is returned before this fetch completes, and the deferred list renders once the
        // entities arrive.
        Tesserae.TaskExtensions.FireAndForget(Update());

        var defer = UI.Defer(obsEntities, entities =>
            Task.FromResult(CreateEntitiesSearch(entities, () => Tesserae.TaskExtensions.FireAndForget(Update())))).S();

        var queryString = RouteQueryString.TryToGet("model");
        if (UID.UID128.LooksValid(queryString))
        {
            var modelUID = new UID.UID128(queryString);
            _ = Task.Run(async () =>
            {
                var entities = await NLP.GetEntities();
                var entity = entities.FirstOrDefault(e => e.ModelUID == modelUID);
                if (entity != null)
                    EntityEditor.ShowFor(entity, () => Tesserae.TaskExtensions.FireAndForget(Update()), _onlyForSearch);
            });
        }
        return defer.AsTask();

        async Task Update()
        {
            var entities = await NLP.GetEntities();
            // Clearing first keeps repeated refreshes from duplicating entries.
            obsEntities.Clear();
            obsEntities.AddRange(entities);
        }
    }

    IComponent CreateEntitiesSearch(IReadOnlyList<EntityInfo> entities, Action refresh) =>
        UI.Stack().S().Children(
            UI.SearchableList(
                    entities.Select(p => new SearchableEntityInfo(p, refresh, _onlyForSearch)).ToArray())
                .Height(100.px())
                .Grow(1));
}
