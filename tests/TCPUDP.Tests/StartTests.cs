/*
 * Checks the main window's first layout, then settings and logging. One test runs the real program
 * under mono, finds its window with xdotool, quits it with ctrl+q and expects Settings.xml to be
 * rewritten with every key. Others check that LoadSettings keeps defaults for values that do not
 * parse, that a Language value turns the tree's texts Chinese, and that Log.WriteError appends
 * lines to Error.log beside the program. The xdotool test needs mono and xdotool on the PATH and
 * an X display.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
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
            Assert.Equal(7, App.UI(() => App.TreeView.ImageList.Images.Count));
        }

        private static string[] xdotool(string arguments)
        {
            // Output is redirected so it can be read. It is read to the end before WaitForExit, so
            // a full pipe cannot stall the child.
            Process process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Lines are split on newline and empty ones dropped, so a search with no match gives
            // an empty array.
            return output.Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Starts the program itself, quits it with its shortcut key in the tree and reads the
        /// settings file it wrote at exit in place of one of another shape.
        /// </summary>
        [Fact]
        public void ProgramQuitsOnItsShortcutAndWritesEveryKey()
        {
            string directory = System.AppDomain.CurrentDomain.BaseDirectory;
            string file = Path.Combine(directory, "Settings.xml");
            File.WriteAllText(file, "<Other><Row><a>1</a><b>2</b><c>3</c></Row></Other>");
            // Windows already titled TCPUDP are recorded so the search below can tell the new one
            // apart from them.
            string[] before = xdotool("search --name ^TCPUDP$");
            Process program = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(directory, "TCPUDP.exe") + "\"") { UseShellExecute = false });
            string[] window = new string[0];
            // Polls up to 100 times at 200 ms, about 20 s, for a new visible window.
            for (int i = 0; (window.Length == 0) && (i < 100); i++)
            {
                Thread.Sleep(200);
                window = xdotool("search --onlyvisible --name ^TCPUDP$").Except(before).ToArray();
            }
            Thread.Sleep(1000);
            string[] geometry = xdotool("getwindowgeometry --shell " + window[0]);
            // getwindowgeometry --shell prints WINDOW=, X=, Y=, WIDTH= and HEIGHT= lines.
            // Substring(2) drops "X=" and "Y=", and Substring(6) drops "WIDTH=".
            int x = int.Parse(geometry[1].Substring(2)), y = int.Parse(geometry[2].Substring(2)), width = int.Parse(geometry[3].Substring(6));
            // The click lands inside the window, 60 px in from its right edge and 100 px down,
            // before ctrl+q is sent.
            xdotool("mousemove " + (x + width - 60) + " " + (y + 100) + " click 1 sleep 0.5 key ctrl+q");
            Assert.True(program.WaitForExit(10000), "the program ends");
            MySettings settings = new MySettings(file);
            foreach (string key in new[] { "ISEVERYONE", "ISRETRY", "USINGBEFORE", "ISLOG", "KEEPALIVETIMEOUT", "RETRYTIMEOUT", "RETRYTIMES", "Language" })
            {
                Assert.NotNull(settings.GetValue(key));
            }
            // KEEPALIVETIMEOUT is written as 30 even though the earlier file held none of the
            // keys.
            Assert.Equal("30", settings.GetValue("KEEPALIVETIMEOUT"));
        }

        [Fact]
        public void SettingsAreReadAndBadValuesKeepDefaults()
        {
            string file = Path.GetTempFileName();
            MySettings settings = new MySettings(file);
            settings.SetValue("ISLOG", "True");
            settings.SetValue("RETRYTIMES", "7");
            // "soon" is not a number, so RETRYTIMEOUT keeps 3 while the valid values still load.
            settings.SetValue("RETRYTIMEOUT", "soon");
            settings.Save();
            Program.LoadSettings(file);
            Assert.True(Program.ISLOG);
            Assert.Equal(7, Program.RETRYTIMES);
            Assert.Equal(3, Program.RETRYTIMEOUT);

            // Saving writes the loaded values back, including the default that was kept.
            Program.SaveSettings(file);
            Assert.Equal("7", new MySettings(file).GetValue("RETRYTIMES"));
            Assert.Equal("3", new MySettings(file).GetValue("RETRYTIMEOUT"));
        }

        [Fact]
        public void LanguageSettingMakesTheTreeChinese()
        {
            // Program.cultureInfo is shared static state, so it is put back in finally for the
            // tests that run later.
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
                    // A new tree window is built after loading so its texts come from the new
                    // culture. Controls[0] is its TreeView.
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
            // The log is appended to and may already hold lines from earlier runs, so only the
            // last two lines are compared.
            Assert.Equal(new[] { "first error", "second error" }, new[] { lines[lines.Length - 2], lines[lines.Length - 1] });
        }
    }
}
