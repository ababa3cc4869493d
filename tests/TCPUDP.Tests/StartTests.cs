using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace TCPUDP.Tests
{
    public class StartTests : AppTest
    {
        [Fact]
        public void MainWindowShowsTreeRootsAndPropertyWindow()
        {
            Assert.Equal(new[] { "Client", "Server" }, App.UI(() => new[] { App.TreeView.Nodes[0].Text, App.TreeView.Nodes[1].Text }));
            Assert.True(App.UI(() => App.Tree.Visible && Program.form1.m_proFrom.Visible));
            Assert.Equal(0, App.UI(() => App.TreeView.ImageList.Images.Count - 7));
        }

        [Fact]
        public void SettingsAreReadAndEveryKeyIsWrittenBack()
        {
            string file = Path.GetTempFileName();
            MySettings settings = new MySettings(file);
            settings.SetValue("ISLOG", "True");
            settings.SetValue("RETRYTIMES", "7");
            settings.SetValue("RETRYTIMEOUT", "soon");
            settings.Save();
            Program.LoadSettings(file);
            Assert.True(Program.ISLOG);
            Assert.Equal(7, Program.RETRYTIMES);
            Assert.Equal(3, Program.RETRYTIMEOUT);

            Program.SaveSettings(file);
            settings = new MySettings(file);
            foreach (string key in new[] { "ISEVERYONE", "ISRETRY", "USINGBEFORE", "ISLOG", "KEEPALIVETIMEOUT", "RETRYTIMEOUT", "RETRYTIMES", "Language" })
            {
                Assert.NotNull(settings.GetValue(key));
            }
            Assert.Equal("3", settings.GetValue("RETRYTIMEOUT"));
        }

        [Fact]
        public void SettingsFileOfAnotherShapeIsReplacedByDefaults()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<Other><Row><a>1</a><b>2</b><c>3</c></Row></Other>");
            Program.LoadSettings(file);
            Program.SaveSettings(file);
            Assert.Equal("30", new MySettings(file).GetValue("KEEPALIVETIMEOUT"));
        }

        [Fact]
        public void LanguageSettingMakesTheTreeChinese()
        {
            CultureInfo before = Program.cultureInfo;
            string file = Path.GetTempFileName();
            MySettings settings = new MySettings(file);
            settings.SetValue("Language", "zh-CHS");
            settings.Save();
            try
            {
                Program.LoadSettings(file);
                string[] texts = App.UI(() =>
                {
                    using (DummyWorkerWindow tree = new DummyWorkerWindow())
                    {
                        TreeView view = (TreeView)tree.Controls[0];
                        return new[] { view.Nodes[0].Text, view.Nodes[1].Text, tree.TabText };
                    }
                });
                Assert.Equal(new[] { "客户端模式", "服务端模式", "连接列表" }, texts);
            }
            finally
            {
                Program.cultureInfo = before;
            }
        }

        [Fact]
        public void LogLinesAreAppendedBesideTheProgram()
        {
            string file = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Error.log");
            Log.WriteError("first error");
            Log.WriteError("second error");
            string[] lines = File.ReadAllLines(file);
            Assert.Equal(new[] { "first error", "second error" }, new[] { lines[lines.Length - 2], lines[lines.Length - 1] });
        }
    }
}
