// The stand-in browser's command line: loads the page at the route given, prints it, then runs commands from stdin.
using System;
using System.Linq;
using H5.Core;

namespace BrowserStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var route = args.FirstOrDefault(a => !a.StartsWith("--")) ?? "#/";
            var folder = ArgValue(args, "--downloads");
            if (folder != null) EventLoop.DownloadsFolder = System.IO.Path.GetFullPath(folder);

            using (var browser = Browser.Start(route))
            {
                System.Console.Error.WriteLine("[browser] server at " + browser.Server.Url + ", downloads go to " + EventLoop.DownloadsFolder);
                Print(browser, browser.Text);

                string line;
                while ((line = System.Console.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("//")) continue;
                    if (line == "quit" || line == "exit") break;
                    System.Console.WriteLine("> " + line);
                    try
                    {
                        Print(browser, browser.Command(line));
                    }
                    catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is System.IO.IOException)
                    {
                        System.Console.WriteLine("! " + e.Message);
                    }
                }
            }
            return 0;
        }

        private static string ArgValue(string[] args, string name)
        {
            for (int i = 0; i < args.Length - 1; i++) if (args[i] == name) return args[i + 1];
            return null;
        }

        private static void Print(Browser browser, string page)
        {
            System.Console.WriteLine("---- " + H5.Core.dom.window.location.hash);
            System.Console.Write(page);
            foreach (var d in browser.NewDownloads) System.Console.WriteLine("downloaded: " + d);
            foreach (var u in browser.NewWindows) System.Console.WriteLine("opened: " + u);
            foreach (var e in browser.NewErrors) System.Console.WriteLine("! error: " + e.GetType().Name + ": " + e.Message);
            System.Console.WriteLine("----");
            System.Console.Out.Flush();
        }
    }
}
