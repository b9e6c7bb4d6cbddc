using System;
using System.IO;
using System.Linq;
using BrowserStub;
using Xunit;
using Xunit.Abstractions;

namespace FrontEnd.Admin.Tests
{
    public class DataHubTests
    {
        private readonly ITestOutputHelper _out;
        public DataHubTests(ITestOutputHelper o) { _out = o; }

        [Fact]
        public void Debug()
        {
            using var b = Browser.Start("#/admin/data");
            b.ClickOn("button: (New node type)");
            b.TypeInto("textbox: (Schema Name)", "Car");
            b.TypeInto("textbox: (Key Field)", "Plate");
            b.ClickOn("button: Create Schema");
            System.Threading.Thread.Sleep(1000);
            b.Show();
            _out.WriteLine(b.Text);
            _out.WriteLine(string.Join("\n", b.NewErrors));
            _out.WriteLine(string.Join("\n", H5.Core.EventLoop.Errors));
        }
    }
}
