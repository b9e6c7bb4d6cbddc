/*
 * Builds a settings page and a group modal for writing and sending notifications. Both follow one
 * pattern: a SettableObservable<Notification> holds the draft, form inputs change it through
 * Update, a Validator gates the Send button, and a deferred preview re-renders from the draft. A
 * successful send posts the notification and asks the checker to run at once. It then swaps in a
 * fresh empty draft and refreshes the form so the inputs are rebuilt blank. The page form also
 * mirrors the draft's Access into its own observable, so only a change of audience rebuilds the
 * user or group picker.
 */
using H5.Core;
using static H5.Core.dom;
using Mosaik.API;
using Mosaik.Components;
using Mosaik.Helpers;
using Mosaik.Schema;
using Plotly.H5;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Tesserae;

namespace Mosaik.Settings
{
    internal class NotificationSettings : ISettingsPage
    {
        public string Path => "create";
        public string Name => T.t("Create New");
        public string Title => Name;
        public string Description { get { return T.t("Create notifications"); } }
        public UIcons Icon { get { return UIcons.EnvelopeSmile; } }


        public async Task<IComponent> CreateView(string path, List<ISettingsPage> visibleSettings)
        {
            // Registers this page in the caller's list of visible pages before the view is built.
            visibleSettings.Add(this);

            // One draft observable is shared by the form, the Send handler and the preview, so all
            // three see the same notification.
            var notification = new SettableObservable<Notification>(GetNewEmptyInstance());
            var validator = new Validator();

            // The form is deferred so that form.Refresh() can rebuild it. The inputs are seeded
            // from notification.Value only at build time, so without a rebuild they would keep
            // showing the old text after a reset.
            var form = UI.DeferSync(() => GetNewNotificationForm(notification, validator)).HS();

            var saveBtn = UI.Button(T.t("Send"))
                .SetIcon(UIcons.PaperPlaneTop)
                .Primary()
                .OnClickSpinWhile(async () =>
                {
                    // When validation fails the click does nothing and shows no message.
                    if (validator.IsValid)
                    {
                        try
                        {
                            await SendNotification(notification.Value);

                            // The draft is replaced before Refresh so the rebuilt form reads the
                            // new empty instance rather than the sent one.
                            notification.Value = GetNewEmptyInstance();
                            form.Refresh();
                            UI.Toast().Success(T.t("New Notification successfully send out"));
                        }
                        catch
                        {
                            // Any failure while sending lands here; the draft is left untouched so
                            // the user can retry.
                            UI.Toast().Error(T.t("New Notification creation failed"));
                        }
                    }
                });

            return UI.Stack()
                .Grow(1)
                .H(500.px())
                .Children(
                    form,
                    saveBtn.AlignEnd().PT(32),
                    NotificationPreview(notification).MR(16)
                );
        }

        /// <summary>
        /// Parses the raw HTML into a detached div and reads it back, so the browser's parser
        /// returns normalised markup; for example "&lt;b&gt;hi" comes back as
        /// "&lt;b&gt;hi&lt;/b&gt;".
        /// </summary>
        static string GetHtmlValidContent(Notification notification)
        {
            var container = document.createElement("div");
            container.innerHTML = notification.HtmlContent;
            return container.innerHTML;
        }

        static async Task SendNotification(Notification notification)
        {
            // Null means no restriction list is passed; only the case matching the chosen access
            // fills one in.
            HashSet<UID.UID128> usersToRestrictTo = null;
            HashSet<UID.UID128> groupsToRestrictTo = null;

            switch (notification.Access)
            {
                case NotificationAccess.RestrictedToUsers:
                    // An empty selection becomes null, so RestrictedToUsers with no users ticked
                    // sends no user list at all.
                    usersToRestrictTo = notification.UsersToRestrictTo.Any() == true
                        ? notification.UsersToRestrictTo
                        : null;
                    break;
                case NotificationAccess.RestrictedToGroups:
                    groupsToRestrictTo = notification.GroupsToRestrictTo.Any() == true
                        ? notification.GroupsToRestrictTo
                        : null;
                    break;
                // For these cases both lists stay null, even if the draft's sets still hold
                // entries ticked before the dropdown was switched.
                case NotificationAccess.Everyone:
                case NotificationAccess.RestrictedToSelf:
                default:
                    break;
            }

            // The title is trimmed, the HTML is normalised and then trimmed, and JSON content is
            // always null.
            await Notifications.NewNotification(
                    title: notification.Title.Trim(),
                    htmlContent: GetHtmlValidContent(notification).Trim(),
                    jsonContent: null,
                    access: notification.Access,
                    expiresAtUtc: notification.ExpiresAtUtc,
                    usersToRestrictTo: usersToRestrictTo,
                    groupsToRestrictTo: groupsToRestrictTo
                );

            // Runs only after the call above has completed without throwing.
            App.NotificationChecker.CheckImmediately();
        }

        /// <summary>
        /// Opens a modal that notifies one group. Access is always RestrictedToGroups and the
        /// target is gn.UID, so the draft's own GroupsToRestrictTo set is never read when sending.
        /// </summary>
        public static void ShowNotifyGroup(GroupNode gn)
        {
            var notification = new SettableObservable<Notification>(GetNewEmptyInstance());
            var validator = new Validator();

            var md = UI.Modal("Notify Members")
                        .Width(800.px())
                        .Height(60.vh());

            // Kept deferred for the same reason as the page form: the Refresh after a send
            // rebuilds it from the reset draft.
            var form = UI.DeferSync(() => GetNewNotificationFormForGroup(notification, validator, gn));


            var saveBtn = UI.Button(T.t("Send"))
                .SetIcon(UIcons.PaperPlaneTop)
                .Primary()
                .OnClickSpinWhile(async () =>
                {
                    if (validator.IsValid)
                    {
                        try
                        {
                            await Notifications.NewGroupNotification(
                                    title: notification.Value.Title.Trim(),
                                    htmlContent: GetHtmlValidContent(notification.Value).Trim(),
                                    jsonContent: null,
                                    access: NotificationAccess.RestrictedToGroups,
                                    expiresAtUtc: notification.Value.ExpiresAtUtc,
                                    groupUID: gn.UID
                                );

                            // Unlike the page flow, the checker call sits here directly, after
                            // NewGroupNotification has succeeded.
                            App.NotificationChecker.CheckImmediately();

                            // Reset order matters: the new draft must be in place before Refresh
                            // rebuilds the inputs; the modal is then hidden.
                            notification.Value = GetNewEmptyInstance();
                            form.Refresh();
                            md.Hide();
                            UI.Toast().Success(T.t("New Notification successfully send out"));
                        }
                        catch
                        {
                            UI.Toast().Error(T.t("New Notification creation failed"));
                        }
                    }
                });

            md.Content(
                   UI.VStack().S()
                      .Children(
                          form,
                          NotificationPreview(notification).Height(245.px()).MR(16)
                      )

            );

            // Send lives in the modal footer, so it stays outside the deferred form that is
            // rebuilt on reset.
            md.SetFooterCommands(saveBtn);
            md.Show();
        }

        /// <summary>
        /// Writes the group directly onto the draft value without Update, so observers are not
        /// notified. It runs on every build, including the rebuild after a reset. This form has
        /// title, message and expiration fields but no audience picker.
        /// </summary>
        static IComponent GetNewNotificationFormForGroup(SettableObservable<Notification> notification, Validator validator, GroupNode gn)
        {
            notification.Value.GroupsToRestrictTo = new HashSet<UID.UID128> { gn.UID };

            // Title and message each use Validation.NotEmpty against the shared validator, which
            // is what gates the Send handler.
            return UI.Stack().S().Children(
                GetInlineLabel(T.t("Title"))
                    .SetContent(
                        UI.TextBox(notification.Value.Title)
                            .OnInput((input, e) => notification.Update(m => m.Title = input.Text))
                            .Validation(
                                Validation.NotEmpty,
                                validator
                            )
                    ),
                GetInlineLabel(T.t("Message (HTML)"))
                    .SetContent(
                        UI.TextArea(notification.Value.HtmlContent)
                            .Height(150.px())
                            .OnInput((input, e) => notification.Update(m => m.HtmlContent = input.Text))
                            .Validation(
                                Validation.NotEmpty,
                                validator
                            )
                    ),
                GetInlineLabel(T.t("Expiration"))
                    .SetContent(
                        UI.Toggle(
                            T.t("Expire after a month"),
                            T.t("Never expire")
                            )
                            .Checked(notification.Value.ExpiresAtUtc.HasValue)
                            .OnChange((input, e) => notification.Update(m => m.ExpiresAtUtc = input.IsChecked ? DateTime.Now.AddMonths(1) : (DateTimeOffset?)null))
                    )
            );
        }

        /// <summary>
        /// Inline label used for every field row; the text block gets semibold weight and right
        /// padding so the label sits beside its input.
        /// </summary>
        static Label GetInlineLabel(string text)
            => UI.Label(
                UI.TextBlock(text)
                    .SemiBold()
                    .PR(16)
            ).Inline().AutoWidth().PB(8);

        /// <summary>
        /// Builds the page form: the same three fields as the group form, plus an access dropdown
        /// and a picker that depends on the chosen access.
        /// </summary>
        static IComponent GetNewNotificationForm(SettableObservable<Notification> notification, Validator validator)
        {
            // A separate observable for access lets the picker Defer rebuild only when the
            // audience changes, not on every keystroke in the title or message.
            var restrictTo = new SettableObservable<NotificationAccess>(notification.Value.Access);

            // Keeps restrictTo in step with the draft; the comparison means it is only set when
            // the access actually differs.
            notification.Observe((currentNotification) =>
            {
                if (currentNotification.Access != restrictTo.Value)
                    restrictTo.Value = currentNotification.Access;
            });

            // Adds or removes a user as its toggle flips; since the set is a HashSet, a repeated
            // add or a remove of an absent UID changes nothing.
            void AdjustUserAccess(UID.UID128 userUID, bool isChecked)
            {
                notification.Update(m =>
                {
                    if (isChecked)
                        m.UsersToRestrictTo.Add(userUID);
                    else
                        m.UsersToRestrictTo.Remove(userUID);
                });
            }

            // Same add-or-remove logic for groups, acting on GroupsToRestrictTo.
            void AdjustOrganisationAccess(UID.UID128 groupUID, bool isChecked)
            {
                notification.Update(m =>
                {
                    if (isChecked)
                        m.GroupsToRestrictTo.Add(groupUID);
                    else
                        m.GroupsToRestrictTo.Remove(groupUID);
                });
            }

            // Rebuilds the picker whenever restrictTo changes; earlier ticks stay in the draft's
            // sets because only the UI is replaced.
            var renderHook = UI.Defer(
                restrictTo,
                async (currentRestrictTo) =>
                {
                    switch (currentRestrictTo)
                    {
                        case NotificationAccess.RestrictedToUsers:
                            // Search limited to the "_User" type; each result card is wrapped with
                            // a toggle whose start state is read from the draft's current user
                            // set.
                            return UI.SearchArea(true)
                                .Renderer(r => r.WithCustomizedRenderer((sh, card) => new ReplacedResult(
                                    UI.HStack().AlignItemsCenter()
                                        .Children(
                                            UI.Toggle("", "")
                                                .Checked(notification.Value.UsersToRestrictTo.Contains(sh.Node.UID))
                                                .OnChange((input, e) => AdjustUserAccess(sh.Node.UID, input.IsChecked))
                                            ,
                                            card.W(10).Grow(1).HS()
                                        )
                                   , card), true))
                                .OnSearch(sr => sr.SetBeforeTypesFacet(["_User"]))
                                .S();
                        // Same wrapping for results of the "_AccessGroup" type, backed by the
                        // group set.
                        case NotificationAccess.RestrictedToGroups:
                            return UI.SearchArea(true)
                                .Renderer(r => r.WithCustomizedRenderer((sh, card) => new ReplacedResult(
                                    UI.HStack().AlignItemsCenter()
                                        .Children(
                                            UI.Toggle("", "")
                                                .Checked(notification.Value.GroupsToRestrictTo.Contains(sh.Node.UID))
                                                .OnChange((input, e) => AdjustOrganisationAccess(sh.Node.UID, input.IsChecked)),
                                            card.W(10).Grow(1).HS()
                                        )
                                   , card), true))
                                .OnSearch(sr => sr.SetBeforeTypesFacet(["_AccessGroup"]))
                                .S();
                        // Everyone and RestrictedToSelf need no picker, so the slot renders empty.
                        case NotificationAccess.Everyone:
                        case NotificationAccess.RestrictedToSelf:
                        default:
                            return UI.Empty();
                    }
                }
            ).HS();

            return UI.Stack().S().Children(
                GetInlineLabel(T.t("Title"))
                    .SetContent(
                        UI.TextBox(notification.Value.Title)
                            .OnInput((input, e) => notification.Update(m => m.Title = input.Text))
                            .Validation(
                                Validation.NotEmpty,
                                validator
                            )
                    ),
                GetInlineLabel(T.t("Message (HTML)"))
                    .SetContent(
                        UI.TextArea(notification.Value.HtmlContent)
                            .Height(150.px())
                            .OnInput((input, e) => notification.Update(m => m.HtmlContent = input.Text))
                            .Validation(
                                Validation.NotEmpty,
                                validator
                            )
                    ),
                GetInlineLabel(T.t("Expiration"))
                    .SetContent(
                        UI.Toggle(
                            T.t("Expire after a month"),
                            T.t("Never expire")
                            )
                            .Checked(notification.Value.ExpiresAtUtc.HasValue)
                            .OnChange((input, e) => notification.Update(m => m.ExpiresAtUtc = input.IsChecked ? DateTime.Now.AddMonths(1) : (DateTimeOffset?)null))
                    ),
                GetInlineLabel(T.t("Send to "))
                    .SetContent(
                        UI.EnumDropdown(notification.Value.Access, restriction => notification.Update(m => m.Access = restriction))
                    ),
                GetInlineLabel("")
                    .SetContent(
                        renderHook.WS().H(400)
                    )
            );
        }

        /// <summary>
        /// Re-renders on each draft change. A blank title shows "Untitled", the time is the current
        /// UTC time and the sender is UID128.Empty. The HTML is shown raw, not normalised as it is
        /// when sending.
        /// </summary>
        private static IComponent NotificationPreview(Tesserae.IObservable<Notification> notification)
        {
            return UI.Defer(
                       notification,
                       async (currentNotification) =>
                       {
                           return UI.Stack()
                               .Children(
                                   UI.TextBlock("Preview").Large(),
                                   NotificationsView.RenderNotificationForPreview(
                                           new NotificationDetails(
                                               message: string.IsNullOrWhiteSpace(currentNotification.Title) ? T.t("Untitled") : currentNotification.Title,
                                               htmlContent: string.IsNullOrWhiteSpace(currentNotification.HtmlContent) ? "" : currentNotification.HtmlContent,
                                               jsonContent: string.IsNullOrWhiteSpace(currentNotification.JsonContent) ? "" : currentNotification.JsonContent,
                                               created: DateTime.UtcNow,
                                               senderUID: UID.UID128.Empty
                                           )
                                   )
                               );
                       }
                   );
        }

        /// <summary>
        /// Each call builds new empty sets, so a reset draft never shares its user or group sets
        /// with the one just sent.
        /// </summary>
        public static Notification GetNewEmptyInstance() => new()
        {
            Title = "",
            HtmlContent = "",
            Access = NotificationAccess.Everyone,
            ExpiresAtUtc = null,
            UsersToRestrictTo = [],
            GroupsToRestrictTo = []
        };



    }
}
