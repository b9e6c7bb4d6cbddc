using System.Threading;
using BrowserStub;
using Xunit;
using Xunit.Abstractions;

namespace FrontEnd.Admin.Tests
{
    public class TasksTests
    {
        private readonly ITestOutputHelper _out;
        public TasksTests(ITestOutputHelper o) { _out = o; }

        [Fact]
        public void Probe()
        {
            using var b = Browser.Start("#/admin/tasks");
            b.ClickOn("button: (New Task)");
            b.TypeInto("textbox: Custom Code", "Nightly");
            b.ClickOn("button: Save");
            Thread.Sleep(1200);
            b.Show();
            Thread.Sleep(600);
            _out.WriteLine(b.Show());
            foreach (var e in b.NewErrors) _out.WriteLine(e.ToString());
        }
    }
}
