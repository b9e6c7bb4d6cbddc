/*
 * Builds a settings page that fetches the graph counters once and shows them as labelled values in
 * a scrollable card.
 */
using Mosaik.API;
using Mosaik.Helpers;
using System.Linq;
using System.Threading.Tasks;
using Tesserae;

namespace Mosaik.Settings
{
    class GraphCountersSettings : ISettingsPage
    {
        public string Path => "counters";

        public string Name => TNT.T.t("Graph counters");

        public string Title => Name;

        public string Description => TNT.T.t("Graph counters");

        public UIcons Icon => UIcons.Chart;

        public async Task<IComponent> CreateView(string path, System.Collections.Generic.List<ISettingsPage> visibleSettings)
        {
            visibleSettings.Add(this);

            var counters = await Graph.GetCounters();

            // Reflection turns every public property of the counters object into a row, labelled
            // by its name spaced at capitals and showing its value's text; the list is capped at
            // half the viewport height.
            var stack = UI.VStack().MaxHeight(50.vh()).ScrollY().Children(
                from p in counters.GetType().GetProperties()
                select UI.Label(p.Name.InsertSpaceBeforeUpperCase()).Inline().AutoWidth().SetContent(UI.TextBlock(p.GetValue(counters).ToString()))
                );

            return UI.CenteredCardWithBackground(stack);
        }
    }
}
