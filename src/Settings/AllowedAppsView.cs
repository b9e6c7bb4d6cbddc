/*
 * Builds an admin hub page titled "Allowed Apps", with its own route and a back route, whose one
 * section holds the apps list; the page is built once and reused on every render.
 */
namespace Mosaik.Settings
{
    using Mosaik.Components;
    using Mosaik.Schema;
    using TNT;
    using Tesserae;
    using UID;

    class AllowedAppsView : IComponent
    {
        private readonly IComponent _content;

        public AllowedAppsView()
        {
            _content = Mosaik.UI.HubStack(TNT.T.t("Allowed Apps"), "#/admin/allowed-apps", "#/admin/home")
                .Section(CreateView().S(), true)
                .S();
        }

        private IComponent CreateView()
        {
            // The list is created inside the deferred callback rather than here, with the generic
            // and export flags off and the allowed flag on.
            return UI.Defer(
                () => ConnectedApps.CreateAppsList(generic: false, export: false, allowed: true)
            );
        }

        public H5.Core.dom.HTMLElement Render() => _content.Render();
    }
}
