/*
 * Settings page that lists active notifications in a searchable view. When opened, it adds itself
 * to the visible pages and returns a search area limited to notification nodes in descending sort
 * order, rendering each hit as a highlighted notification card.
 */
using H5.Core;
using System.Threading.Tasks;
using static Mosaik.Helpers.NotificationsView;
using static TNT.T;

namespace Mosaik.Settings
{
  class ShowAllActiveNotificationsSettings : ISettingsPage
  {
    public string Path => "list";

    public string Name => t("All active notifications");

    public string Title => Name;

    public string Description => t("Show all currently-active notifications (either those visible to all Users or those visible to Admins)");

    public Tesserae.UIcons Icon => Tesserae.UIcons.Broadcast;

    public async Task<Tesserae.IComponent> CreateView(string path, System.Collections.Generic.List<ISettingsPage> visibleSettings)
    {
      // Registers this page in the caller's visible list before the view is built.
      visibleSettings.Add(this);

      // Ranking is turned off so the descending sort alone orders results. Each hit's Title,
      // HtmlContent and JsonContent strings, plus its timestamp and UID, become a
      // NotificationDetails before rendering.
      return UI.SearchArea(showToggle: true)
      .Renderer(r => r.WithoutRanking().WithRenderer((s, last, regex) => Helpers.SearchRenderer.HighlightComponent(RenderNotificationForReviewList(
              new Schema.NotificationDetails(s.Node.GetString("Title"), s.Node.GetString("HtmlContent"), s.Node.GetString("JsonContent"), s.Node.Timestamp, s.Node.UID)), regex)))
      .OnSearch(sr => sr.SetBeforeTypesFacet(new string[] { "_Notification" }).WithSortMode(Schema.SortModeEnum.Descending)).S();
    }
  }
}
