/*
 * Builds the admin page that lists external API connectors and offers ways to create new ones. The
 * constructor wraps the result of CreateView in a hub stack with a title and two hash routes, and
 * Render returns that prebuilt element. CreateView combines two parts: a deferred panel that loads
 * connector info and shows either one card per connector or an onboarding panel, and a toolbar for
 * creating an API token or downloading C# or Python connector templates. CreateConnectorCard turns
 * each connector's start time, finish time and success flag into a status icon and a short run
 * summary.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using H5;
using H5.Core;
using Mosaik.API;
using Mosaik.FrontEnd.Desktop;
using Mosaik.Helpers;
using Mosaik.Schema;
using Tesserae;
using TNT;
using static H5.Core.dom;
using static Tesserae.UI;
using static Mosaik.UI;

namespace Mosaik.Settings
{
    class ApiSourcesHub : IComponent
    {
        /// <summary>
        /// Built once in the constructor, so every Render call returns the same component tree
        /// rather than rebuilding the view.
        /// </summary>
        private readonly IComponent _content;

        public ApiSourcesHub()
        {
            _content = HubStack(T.t("API Integrations"), "#/admin/api-integrations", "#/admin/home")
            .Section(CreateView());
        }

        public HTMLElement Render()
        {
            return _content.Render();
        }

        IComponent CreateView()
        {
            var serverURL = window.location.href.Split(new char[] { '#' }, 2, StringSplitOptions.RemoveEmptyEntries).First();
            // The loader runs asynchronously when the deferred panel is shown. In the desktop app
            // it skips the server call and uses an empty array, which always leads to the
            // onboarding panel.
            var connectorsPanel = Defer(async () =>
            {
                var connectors = App.IsDesktopApp ? new ReadOnlyArray<ExternalConnectorInfo>(Array.Empty<ExternalConnectorInfo>()) : await Scheduling.GetExternalConnectorsInfo();

                // Cards are ordered by LastStart with the newest first, so connectors with default
                // start times end up last.
                return (connectors.Any()
                    ? ScrollY(VStack().S()).Children(
                        from connector in connectors.OrderByDescending(connector => connector.LastStart)
                        select CreateConnectorCard(connector))
                  : VStack().S().AlignItemsCenter().JustifyContent(ItemJustify.Center)
                    .Children(UI.EmptyBenefits(T.t("API Integrations"), "./assets/img/icons/api.svg",
                                    T.t("Develop your own data integrations"),
                                    T.t("Connect external systems and databases"),
                                    T.t("Build an extended knowledge graph"),
                                    T.t("Extend your data with custom front-ends"),
                                    Button(T.t("Learn more"))
                                        .OnClick(() => ElectronBridge.OpenNewWindow("https://docs.platform.example/data-sources/api-integrations", true))
                                        .Class("onboarding-action")
                                        .MinWidth(180.px())
                                        .Primary(),
                                    UIcons.Check, UIcons.Check, UIcons.Check, UIcons.Check,
                                    "var(--tss-success-background-color)",
                                    "var(--tss-success-background-color)",
                                    "var(--tss-success-background-color)",
                                    "var(--tss-success-background-color)"
                            )
                        ));
            });

            // The token button creates the token through TokensView.NewToken with
            // Tokens.CreateForLibrary. Each template button keeps its spinner running until its
            // download task completes.
            var toolbar = HStack().AlignItemsCenter().NoWrap().WS().Children(
                Button(T.t("Create API Token")).Tooltip("API tokens are used to authenticate acces by external connectors to your Lumen workspace.").SetIcon(UIcons.Key).OnClick(() => TokensView.NewToken(T.t("API"), Tokens.CreateForLibrary)),
                Empty().Grow(1),
                HStack().AlignItemsCenter().Children(
                    TextBlock(T.t("Get Started")).PR(4),
                    Icon(UIcons.ShareSquare)
                ).PR(8),
                Button("").H(36).LessPadding().ReplaceContent(
                            Image("./assets/img/icons/logos/csharp.svg").W(30).H(30).Contain()
                        ).Tooltip(TextBlock(T.t("Download an auto-generated template for a C#-based connector.")).TextCenter()
                ).OnClickSpinWhile(() => REQ.New("lib", "v2", "template", "csharp").WithParameter("frontEndAddress", serverURL).TryToDownloadFileViaGetAsync()),
                Button("").H(36).LessPadding().ReplaceContent(
                            Image("./assets/img/icons/logos/python.svg").W(30).H(30).Contain()
                        ).Tooltip(TextBlock(T.t("Download an auto-generated template for a Python-based data connector.")).TextCenter()
                ).OnClickSpinWhile(() => REQ.New("lib", "v2", "template", "python").WithParameter("frontEndAddress", serverURL).TryToDownloadFileViaGetAsync())
            );

            // A small base height combined with Grow(1) lets the connector panel take up the
            // leftover vertical space and scroll inside it, which keeps the toolbar at the bottom.
            return VStack().S().Children(connectorsPanel.H(10).Grow(1), toolbar);
        }

        private static Card CreateConnectorCard(ExternalConnectorInfo connector)
        {
            // The modal shows the connector's LastMessages in a text area, or "No messages" when
            // that value is null.
            var logsButton = Button("").SetIcon(UIcons.Exclamation)
                .Tooltip(T.t("Show latest logs"))
                .OnClick(() => Modal(TextBlock(T.t($"Logs from {connector.Name}")).SemiBold())
                    .W(80.vw())
                    .H(80.vh())
                    .Content(TextArea("").Class("logs-text-area").SetText(connector.LastMessages ?? T.t("No messages")).S())
                    .LightDismiss()
                    .ShowCloseButton()
                    .Show());

            // Highlights the logs button only when there is non-blank log text, so whitespace-only
            // messages leave it plain.
            if (!string.IsNullOrWhiteSpace(connector.LastMessages))
            {
                logsButton.Primary();
            }

            IComponent status;
            // Treats start dates in 1971 or earlier as never run, so default values such as
            // 0001-01-01 or the 1970 epoch count as no run.
            var hasRun = connector.LastStart.Year > 1971;
            // Compares against local DateTime.Now and flags any start more than 14 days old.
            var isStale = DateTime.Now - connector.LastStart > TimeSpan.FromDays(14);
            // A run counts as finished only when the finish time is later than the start. A finish
            // time equal to or before the start means the latest run is still open.
            var hasFinished = hasRun && connector.LastFinished > connector.LastStart;

            // The checks are ordered on purpose. Never run shows a clock; unfinished and stale
            // shows a warning; unfinished but recent shows a spinner; finished shows success or
            // failure from connector.Success. For example, a start 20 days ago with a finish 30
            // days ago shows the warning.
            if (!hasRun)
            {
                status = Button("").SetIcon(UIcons.Clock, "", TextSize.Large).Tooltip(T.t("Hasn't run yet"));
            }
            else if (isStale && !hasFinished)
            {
                status = Button("").SetIcon(UIcons.TriangleWarning, "", TextSize.Large).Tooltip(T.t("Task has never reported as finished"));
            }
            else if (!hasFinished)
            {
                // The style only references a CSS keyframes rule named "spin", one full turn every
                // 10 seconds, and that rule has to exist in a stylesheet for the icon to rotate.
                status = Button("").ReplaceContent(
                    Icon(UIcons.Spinner, UIconsWeight.Regular, TextSize.Large, "var(--tss-primary-background-color)").Style(s =>
                    {
                        s.animationName = "spin";
                        s.animationDuration = "10000ms";
                        s.animationIterationCount = "infinite";
                        s.animationTimingFunction = "linear";
                    })).Tooltip(T.t("Currently running"));
            }
            else if (connector.Success)
            {
                status = Button("").SetIcon(UIcons.CheckCircle, "var(--tss-success-background-color)", TextSize.Large).Tooltip(T.t($"Last sucessful run: {connector.LastFinished:f}"));
            }
            else
            {
                status = Button("").SetIcon(UIcons.CrossCircle, "var(--tss-danger-background-color)", TextSize.Large).Tooltip(T.t($"Last run failed: {connector.LastFinished:f}"));
            }

            // The card body follows the same flags as the status icon. A finished run shows start,
            // end and duration in whole minutes, so a run from 10:00 to 11:30 reads "90 minutes".
            // A running connector shows a humanized start time, and one that never ran shows
            // "Never".
            return Card(
                VStack().WS().Children(
                    HStack().AlignItemsCenter().Children(
                        TextBlock(connector.Name).SemiBold().Primary().Ellipsis().W(10.px()).Grow(1),
                        status,
                        logsButton
                    ),
                    If(hasRun,
                        If(hasFinished,
                            VStack().Children(
                                Label(T.t("Last run from:")).Margin(0.px()).Tiny().Inline().AutoWidth(1).SetContent(TextBlock(connector.LastStart.ToString("f")).Tiny()),
                                Label(T.t("To:")).Margin(0.px()).Tiny().Inline().AutoWidth(1).SetContent(TextBlock(connector.LastFinished.ToString("f")).Tiny()),
                                Label(T.t("Run for:")).Margin(0.px()).Tiny().Inline().AutoWidth(1).SetContent(TextBlock(T.t($"{(connector.LastFinished - connector.LastStart).TotalMinutes:n0} minutes")).Tiny())
                            ),
                            Label(T.t("Running since:")).Margin(0.px()).Tiny().Inline().AutoWidth(1).SetContent(TextBlock(connector.LastStart.Humanize()).Tiny())
                        ),
                        Label(T.t("Last run:")).Margin(0.px()).Tiny().Inline().AutoWidth(1).SetContent(TextBlock("Never").Tiny())
                    )
                )
            ).Compact().NoAnimation();
        }
    }
}
