/*
 * Shows a live admin log table that polls the server and puts new entries at the top. CreateView
 * starts UpdateLogs once the table is mounted and cancels it when the table is removed. Each poll
 * sends LastMessageTimestamp, sorts the returned messages by timestamp and inserts each one first.
 * CreateLogRow raises that timestamp through ParseTimestamp. The table, its body and the timestamp
 * are static and shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using H5;
using static H5.Core.dom;
using Mosaik.API;
using Mosaik.Helpers;
using TNT;
using static Tesserae.UI;
using Tesserae;
using System.Threading;

namespace Mosaik.Components
{
    public static class LogsView
    {
        static HTMLTableSectionElement TableBody;
        static HTMLTableElement LogsTable;

        private static readonly int UpdatesDelay = 2500;
        /// <summary>
        /// This holds the highest message timestamp seen so far and is sent with every poll.
        /// </summary>
        private static long LastMessageTimestamp = -1;

        public static Task ViewAsync()
        {
            // The reset keeps a reopened view from continuing with the timestamp left by an
            // earlier visit.
            LastMessageTimestamp = -1;

            var content = UI.HubStack(T.t("Logs"), "#/admin/logs", "#/")
                    .Section(CreateView(), true);

            App.ShowDefault(content, "Logs");

            return Tesserae.TaskExtensions.Completed;
        }

        private static IComponent CreateView()
        {
            var cts = new CancellationTokenSource();

            var header = THeader(_(), TRow(_(),
                           Th(_(text: "Level")),
                           Th(_(text: "Message"))
                    ));

            TableBody = TBody(_());

            LogsTable = Table(_("table table-hover logs-table"), header, TableBody);

            // Polling starts only once the table is in the DOM, and the remove handler cancels it.
            LogsTable.WhenMounted(() =>
            {
                UpdateLogs(cts.Token).FireAndForget();

                LogsTable.WhenRemoved(() =>
                {
                    cts?.Cancel();
                });
            });

            return Stack().Children(
                Raw(LogsTable).WS()
                ).S().ScrollY();
        }

        public static async Task UpdateLogs(CancellationToken token)
        {
            // Leaving the logs route also ends the loop, even without cancellation.
            while (!token.IsCancellationRequested && window.location.href.Contains("#/admin/logs"))
            {
                var response = await REQ.New("graph", "logs", LastMessageTimestamp.ToString(), "0").WithCancellationToken(token).WithObjectLiteralResponse().WithoutProgressBar().GetAsync<LogMessages>();

                // Sorting ascending before inserting at the top leaves the newest first. For
                // example, timestamps 5, 9, 7 are inserted as 5, 7, 9 and display as 9, 7, 5.
                var messages = response.Messages.OrderBy(m => long.Parse(m.t)).ToArray();

                for (int i = 0; i < messages.Length; i++)
                {
                    TableBody.insertBefore(CreateLogRow(messages[i]), TableBody.firstChild);
                }

                // The oldest rows are dropped from the bottom, keeping at most 1000.
                while (TableBody.children.length > 1000)
                {
                    TableBody.lastElementChild.remove();
                }                

                await Task.Delay(UpdatesDelay);
            }
        }

        /// <summary>
        /// The bracketed label is stripped from the message, so "[info] started" at level 2 becomes
        /// " started".
        /// </summary>
        private static HTMLTableRowElement CreateLogRow(LogMessage message)
        {
            var level = Td(_("text-center text-uppercase", text: GetLogLevel(message.l)));
            level.style.color = GetFontColorForLogLevel(message.l);
            level.style.backgroundColor = GetBackgroundColorForLogLevel(message.l);

            ParseTimestamp(message.t);

            return TRow(_("logs-row"),
                level,
                Td(_(text: message.m.Replace("[" + level.textContent + "]", "")))
                );
        }

        /// <summary>
        /// This keeps LastMessageTimestamp at the maximum seen. A non-numeric string makes
        /// long.Parse throw.
        /// </summary>
        static long ParseTimestamp(string t)
        {
            var timestampAsLong = long.Parse(t);

            LastMessageTimestamp = timestampAsLong > LastMessageTimestamp ? timestampAsLong : LastMessageTimestamp;

            return timestampAsLong;
        }

        /// <summary>
        /// Only the level codes "0" to "6" are accepted. Any other code throws, and the exception
        /// propagates out of UpdateLogs and ends its loop.
        /// </summary>
        private static string GetFontColorForLogLevel(string l)
        {
            switch (l)
            {
                case "0":
                    return "#3c3c3d";
                case "1":
                    return "#737577";
                case "2":
                    return "#055cba";
                case "3":
                    return "#FFFFFF";
                case "4":
                    return "#FFFFFF";
                case "5":
                    return "#FFFFFF";
                case "6":
                    return "#3c3c3d";
                default:
                    throw new Exception("Invalid log level");
            }
        }

        private static string GetBackgroundColorForLogLevel(string l)
        {
            switch (l)
            {
                case "0":
                    return "";
                case "1":
                    return "";
                case "2":
                    return "";
                case "3":
                    return "#e57c0b"; // orange
                case "4":
                    return "#c10000"; // red
                case "5":
                    return "#ff0000"; // red
                case "6":
                    return "";
                default:
                    throw new Exception("Invalid log level");
            }
        }

        private static string GetLogLevel(string l)
        {
            switch (l)
            {
                case "0":
                    return "trce";
                case "1":
                    return "dbug";
                case "2":
                    return "info";
                case "3":
                    return "warn";
                case "4":
                    return "fail";
                case "5":
                    return "crit";
                case "6":
                    return "none";
                default:
                    throw new Exception("Invalid log level");
            }
        }
    }

    [ObjectLiteral]
    public class LogMessages
    {
        public LogMessage[] Messages;
    }

    /// <summary>
    /// The fields hold the timestamp, the level code and the message text as strings.
    /// </summary>
    [ObjectLiteral]
    public class LogMessage
    {
        public string t;
        public string l;
        public string m;
    }
}
