/*
 * Test support: AppFixture runs the real MainForm on its own STA thread once for all tests in the
 * "App" collection, which xUnit runs one after another. AppTest resets options before each test
 * and removes every connection after it. App marshals work onto the UI thread with Invoke and
 * polls with Wait. It drives the create dialog and starts servers through the form's own click
 * handlers, and uses reflection to reach the tree's private key handler.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TCPUDP.Tests
{
    /// <summary>
    /// Runs the program's main form on its own UI thread for the whole test run, as Main does.
    /// </summary>
    public class AppFixture : IDisposable
    {
        public AppFixture()
        {
            // The event is set from Shown, so the constructor returns only once the form's handle
            // exists and Invoke on it can work.
            ManualResetEvent shown = new ManualResetEvent(false);
            Thread thread = new Thread(() =>
            {
                Program.form1 = new MainForm();
                Program.form1.Shown += (s, e) => shown.Set();
                Application.Run(Program.form1);
            });
            // WinForms needs a single-threaded apartment for its UI thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            // The fixture fails if the form has not been shown within 30 seconds.
            Assert.True(shown.WaitOne(30000), "main form shown");
        }

        public void Dispose()
        {
            // Closing the form passed to Application.Run ends that message loop.
            App.UI(() => Program.form1.Close());
        }
    }

    /// <summary>
    /// The name must match the [Collection("App")] on AppTest for xUnit to share one fixture.
    /// </summary>
    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }

    /// <summary>
    /// Each test starts with no connections and the default options.
    /// </summary>
    [Collection("App")]
    public abstract class AppTest : IDisposable
    {
        protected AppTest()
        {
            // Only the options the tests change are reset, back to their defaults.
            Program.ISEVERYONE = Program.ISRETRY = Program.USINGBEFORE = Program.ISLOG = false;
            Program.RETRYTIMEOUT = 3;
            Program.RETRYTIMES = 3;
        }

        public void Dispose()
        {
            App.UI(() =>
            {
                // Clients are removed first. Servers are then deleted one at a time, because the
                // delete-server handler acts on the selected connection.
                Program.form1.m_DelAllConnect_Click(null, null);
                foreach (MyConnection m in Program.Servers.ToArray())
                {
                    App.Select(m);
                    Program.form1.m_DelServer_Click(null, null);
                }
                // Hidden forms of failed server-side clients are closed, and the list is cleared
                // after the loop, so the next test's USINGBEFORE cannot pick up a leftover.
                foreach (MyConnection m in Program.ErrorServerClients)
                {
                    m.DocForm.CloseForm(true);
                }
                Program.ErrorServerClients.Clear();
            });
        }
    }

    static class App
    {
        internal static DummyWorkerWindow Tree
        {
            get { return Program.form1.m_workerWindow; }
        }

        internal static void UI(Action action)
        {
            // Invoke is synchronous, and an exception thrown in action surfaces on the test
            // thread.
            Program.form1.Invoke(action);
        }

        internal static T UI<T>(Func<T> func)
        {
            return (T)Program.form1.Invoke(func);
        }

        internal static void Wait(Func<bool> condition, string what, int ms = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            // The condition is checked on the UI thread every 20 ms. The deadline is asserted only
            // after a failed check, with a default of 5000 ms.
            while (!UI(condition))
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        internal static void Select(MyConnection m)
        {
            UI(() => Tree.SelectedMyConn = m);
        }

        internal static TreeView TreeView
        {
            // Relies on the tree view being the first child control of the worker window.
            get { return (TreeView)Tree.Controls[0]; }
        }

        /// <summary>
        /// Presses a key in the tree, as a user does.
        /// </summary>
        internal static void Key(Keys keyData)
        {
            MethodInfo keyDown = typeof(DummyWorkerWindow).GetMethod("treeView1_KeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
            // BeginInvoke returns at once, so a key whose handler opens a modal dialog does not
            // block the test thread.
            Program.form1.BeginInvoke(new Action(() => keyDown.Invoke(Tree, new object[] { TreeView, new KeyEventArgs(keyData) })));
        }

        /// <summary>
        /// Fills in the dialog that the create command opened and presses OK; the dialog's
        /// message when it stays open, else null.
        /// </summary>
        internal static string Fill(MyconnType type, string address, string port, string localPort = "")
        {
            NewConnForm form = null;
            // The form is captured inside the condition while it runs on the UI thread.
            Wait(() => (form = Application.OpenForms.OfType<NewConnForm>().FirstOrDefault()) != null, "the dialog");
            UI(() =>
            {
                form.typeBox.SelectedItem = type;
                form.addressBox.Text = address;
                form.portBox.Text = port;
                form.localPortBox.Text = localPort;
                form.okButton.PerformClick();
            });
            // The dialog either hides after a valid OK or stays visible with a reason in
            // messageLabel.
            Wait(() => !form.Visible || (form.messageLabel.Text.Length > 0), "the dialog to close or say why not");
            if (UI(() => form.Visible))
            {
                string message = UI(() => form.messageLabel.Text);
                UI(() => form.Close());
                return message;
            }
            return null;
        }

        internal static MyConnection NewClient(MyconnType type, string address, int port, string localPort = "")
        {
            // Posted rather than invoked, because the handler opens the dialog that Fill then
            // completes.
            Program.form1.BeginInvoke(new EventHandler(Program.form1.m_NewClient_Click), null, null);
            Assert.Null(Fill(type, address, port.ToString(), localPort));
            // Relies on the new client being appended at the end of Clients.
            return UI(() => Program.Clients.Last());
        }

        internal static MyConnection NewServer(MyconnType type, string address, int port)
        {
            Program.form1.BeginInvoke(new EventHandler(Program.form1.m_NewServer_Click), null, null);
            Assert.Null(Fill(type, address, port.ToString()));
            MyConnection m = UI(() => Program.Servers.Last());
            Select(m);
            UI(() => Program.form1.m_StartServer_Click(null, null));
            // Starting runs on a background thread, so the test waits for Open.
            Wait(() => m.WorkType == WorkTypeState.Open, "the server to start");
            return m;
        }

        internal static void Connect(MyConnection m)
        {
            Select(m);
            UI(() => Program.form1.m_Connect_Click(null, null));
        }

        internal static int FreePort()
        {
            // Port 0 makes the system pick a free port, which is released again by Stop before the
            // test binds it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The server-side clients of a server.
        /// </summary>
        internal static MyConnection[] ServerClientsOf(MyConnection server)
        {
            return UI(() => Program.ServerClients.Where(m => m.ServerConn == server).ToArray());
        }
    }
}
