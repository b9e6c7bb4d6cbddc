/*
 * Builds the entity linking settings section for one schema. Show wraps the view from
 * CreateLinking in a tooltip and returns the section title through its out parameter.
 * CreateLinking loads entities and models concurrently. It keeps the entities whose name, up to
 * the first dot, equals the schema name, groups their matching models by entity name, and fills an
 * observable list with one entry per distinct name. A deferred view bound to that list shows one
 * pivot tab per entity, sorted by display name. Editors and model cards inside the tabs call
 * refresh again, which reloads the data and rebuilds the tabs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.Schema;
using Tesserae;
using static TNT.T;
using static Mosaik.API.NLP;
using Mosaik.Components;
using Mosaik.Settings;

namespace Mosaik.Components.Data
{
    static class DataViewLinkingSettings
    {
        static string LinkingToolTop
            => t("Linking defines how entities captured in the raw text are mapped to nodes in your graph. Depending on how your models are capturing the data, you might want to set it to consider or ignore the letter case (i.e. 'new york' vs 'New York' vs 'NEW YORK'). For matching against fields that are not the key field in your schema, you need to also configure aliases for the schema.");
        
        public static IComponent Show(SchemaDefinition schema, out string sectionName)
        {
            sectionName
                = t("Entity Linking");

            return new ContentWithTooltip(CreateLinking(schema), LinkingToolTop);
        }

        static IComponent CreateLinking(SchemaDefinition schema)
        {
            // Shared by refresh and the deferred view. It starts empty, so the view shows the
            // empty-state card until the first load fills it.
            ObservableList<EntityInfo> obsEntities
                = new ObservableList<EntityInfo>(
                    new EntityInfo[]{ });

            // Maps a full entity name to the models behind every entity entry carrying that name.
            // Several entries with the same name add their models to one list.
            Dictionary<string, List<ModelInfo>> entityNameToModels
                = new Dictionary<string, List<ModelInfo>>();

            async Task refresh()
            {
                var (entities, models)
                    = await Tesserae.TaskExtensions.WhenAll(GetEntities(), GetModels());

                // Both collections are cleared before refilling, so repeated refresh calls from
                // the tabs don't duplicate tabs or models.
                obsEntities.Clear();
                entityNameToModels.Clear();

                // Split with a count of 2 keeps only the text before the first dot, so "City.Name"
                // and "City" both compare as "City". This query is lazy and runs again in the
                // AddRange below.
                var entitiesForSchema
                    = entities.Where(e => e.Name.Split(new[]{'.'}, 2).First() == schema.Name);
                
                foreach(var e in entitiesForSchema)
                {
                    if (!entityNameToModels.TryGetValue(e.Name, out var modelsForEntity))
                    {
                        modelsForEntity = new List<ModelInfo>();
                        entityNameToModels[e.Name] = modelsForEntity;
                    }

                    // An entity whose ModelUID has no match still gets an entry in the map, but
                    // its list stays empty.
                    var activeModel = models.Where(m => m.ModelUID == e.ModelUID).FirstOrDefault();
                    if (activeModel != null)
                        modelsForEntity.Add(activeModel);
                }

                // HashSet.Add returns false for a name already seen, so only the first entity with
                // each name reaches obsEntities.
                var hs = new HashSet<string>();

                obsEntities.AddRange(entitiesForSchema.Where(e => hs.Add(e.Name)));
            }

            // The first load runs without being awaited. The view updates when obsEntities
            // changes.
            refresh().FireAndForget();

            return
                Tesserae.UI.Defer(obsEntities, entities =>
                {
                    if (entities.Any())
                    {
                        var pivot = Tesserae.UI.Pivot().S();
                        // The counter gives each tab a distinct id in sort order, such as entity-0
                        // and entity-1.
                        var i = 0;

                        foreach(var e in entities.OrderBy(e => e.DisplayName))
                        {
                            pivot.Pivot(
                                $"entity-{i++}",
                                Mosaik.UI.PivotTitle(e.DisplayName),
                                () =>
                                {
                                    // Passing refresh as a callback lets changes made in the
                                    // editor reload every entity and model.
                                    var editor = Mosaik.Settings.EntityEditor.CreateDataLinkingTab(
                                        e,
                                        () => refresh().FireAndForget(),
                                        schema.Name);

                                    var models
                                        = entityNameToModels.TryGetValue(e.Name, out var v)
                                            ? v
                                            : null;
                                    
                                    var stack
                                        = Tesserae.UI.Stack(Stack.Orientation.Vertical).S().Scroll();
                                        
                                    // The models header and cards appear only when at least one
                                    // model matched the entity.
                                    if (models != null && models.Any())
                                    {
                                        stack.Add
                                            (Tesserae.UI.HorizontalSeparator(Tesserae.UI.TextBlock(t($"Models capturing {e.DisplayName}")).SemiBold().Primary()).Left().PT(16).PB(16));

                                        foreach(var m in models)
                                        {
                                            stack.Add(new SearchableModel(m, () => refresh().FireAndForget()));
                                        }
                                    }
                                    
                                    stack.Add(editor.WS());

                                    return stack;
                                });
                        }

                        return pivot.AsTask();
                    }
                    else
                        return Mosaik.UI.CenteredCardWithBackground(Tesserae.UI.TextBlock(t("There is no model being used to capture this kind of data. You can configure one using the [Capture] option on the left bar."))).AsTask();
                }).S();
        }
    }
}
