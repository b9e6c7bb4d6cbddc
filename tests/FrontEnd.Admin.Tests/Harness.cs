using System;
using System.Linq;
using System.Threading;
using BrowserStub;

namespace FrontEnd.Admin.Tests
{
    /// <summary>Acts on the printed page by label, as a person reading it would.</summary>
    internal static class Harness
    {
        /// <summary>Clicks the first numbered element whose line contains the text, e.g. "button: Save".</summary>
        public static string ClickOn(this Browser browser, string text) => browser.Click(browser.Find(text));

        /// <summary>Types into the first numbered element whose line contains the text, e.g. "textbox: (Name)".</summary>
        public static string TypeInto(this Browser browser, string text, string value) => browser.Type(browser.Find(text), value);

        /// <summary>A server stand-in with one licence flag switched on in-process.</summary>
        public static ServerStub.Server ServerWith(string feature)
        {
            var server = ServerStub.Server.Start();
            server.State.Change(s => s.License.Features[feature] = true);
            return server;
        }

        /// <summary>The number of the first numbered line holding the text below the line that holds the anchor.</summary>
        public static int After(this Browser browser, string anchor, string text)
        {
            var lines = browser.Text.Split('\n');
            var from = Array.FindIndex(lines, l => l.Contains(anchor));
            var line = lines.Skip(from + 1).First(l => l.StartsWith("[") && l.Contains(text));
            return int.Parse(line.Substring(1, line.IndexOf(']') - 1));
        }

        /// <summary>
        /// Looks at the page again until it shows what is awaited (at most tries times 100 ms): work the page hands to
        /// Task.Run or to a poll shows after a while.
        /// </summary>
        public static string Until(this Browser browser, Func<string, bool> done, int tries = 50)
        {
            for (var i = 0; i < tries && !done(browser.Text); i++)
            {
                Thread.Sleep(100);
                browser.Show();
            }
            return browser.Text;
        }

        public static string Until(this Browser browser, string text, int tries = 50) => browser.Until(t => t.Contains(text), tries);

        /// <summary>The page text from the last line that contains <paramref name="start"/> on.</summary>
        public static string From(this Browser browser, string start) => browser.Text.Substring(browser.Text.LastIndexOf(start));

        /// <summary>The line after the line that reads exactly <paramref name="label"/>.</summary>
        public static string LineAfter(this Browser browser, string label)
        {
            var lines = browser.Text.Split('\n').ToList();
            return lines[lines.IndexOf(label) + 1];
        }

        /// <summary>Clicks the numbered line right after the line that reads exactly <paramref name="label"/>.</summary>
        public static string ClickAfter(this Browser browser, string label) => browser.Click(int.Parse(browser.LineAfter(label).Split(']')[0].TrimStart('[')));

        /// <summary>
        /// Clicks <paramref name="first"/>; while the server stand-in holds back the answers to what that click asked,
        /// clicks <paramref name="second"/>, as a person does who acts again before the page has its answers.
        /// </summary>
        public static string ClickBeforeAnswer(this Browser browser, string first, string second)
        {
            var next = (H5.Core.dom.HTMLElement)browser.Actionables[browser.Find(second) - 1];
            using var held = new ManualResetEventSlim();
            var server = new Thread(() =>
            {
                lock (browser.Server.State.Sync)
                {
                    held.Set();
                    SpinWait.SpinUntil(() => H5.Core.EventLoop.InFlight > 0, 10000);
                    using var clicked = new ManualResetEventSlim();
                    H5.Core.EventLoop.Post(() => { next.click(); clicked.Set(); });
                    clicked.Wait();
                }
            });
            server.Start();
            held.Wait();
            var text = browser.ClickOn(first);
            server.Join();
            return text;
        }
    }
}
