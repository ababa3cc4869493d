/*
 * Checks what the property window shows for the connection selected in the tree. shown reads the
 * seven value boxes as strings. click and rename call private handlers through reflection, acting
 * as a left mouse click on a tree node and as Enter in the name box. The expected arrays list the
 * boxes in window order: name, type, kind, state, local point, remote point, and a last box that
 * holds the group address in the UDPmul case.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TCPUDP.Tests
{
    public class PropertyTests : AppTest
    {
        private static string[] shown()
        {
            return App.UI(() => Program.form1.m_proFrom.values.Select(v => v.Text).ToArray());
        }

        private static void click(TreeNode node)
        {
            // NonPublic and Instance flags are needed to find the private handler. It is invoked
            // on App.Tree with App.TreeView as sender, as a real click would be.
            MethodInfo click = typeof(DummyWorkerWindow).GetMethod("treeView1_NodeMouseClick", BindingFlags.NonPublic | BindingFlags.Instance);
            App.UI(() => click.Invoke(App.Tree, new object[] { App.TreeView, new TreeNodeMouseClickEventArgs(node, MouseButtons.Left, 1, 0, 0) }));
        }

        private static void rename(string name)
        {
            MethodInfo keyDown = typeof(DummyPropertyWindow).GetMethod("name_KeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
            App.UI(() =>
            {
                // values[0] is the name box. Its text is set before the Enter event so the handler
                // reads the new name.
                Program.form1.m_proFrom.values[0].Text = name;
                keyDown.Invoke(Program.form1.m_proFrom, new object[] { null, new KeyEventArgs(Keys.Enter) });
            });
        }

        [Fact]
        public void SelectionShowsEachKindOfConnectionAndItsState()
        {
            MyConnection server = App.NewServer(MyconnType.TCP, "127.0.0.1", App.FreePort());
            int port = server.LocalPoint.Port;
            // A new server is selected at once and shown Open, with no remote point.
            Assert.Equal(new[] { "127.0.0.1:" + port, "TCP", "Server", "Open", "127.0.0.1:" + port, "", "" }, shown());

            MyConnection client = App.NewClient(MyconnType.TCP, "127.0.0.1", port);
            Assert.Equal(new[] { "127.0.0.1:" + port, "TCP", "Client", "Close", "0.0.0.0:0", "127.0.0.1:" + port, "" }, shown());
            App.Connect(client);
            // The state box updates while the client stays selected, without selecting it again.
            App.Wait(() => Program.form1.m_proFrom.values[3].Text == "Open", "the state shown as Open");

            App.Wait(() => App.ServerClientsOf(server).Length == 1, "the server-side client");
            MyConnection serverClient = App.ServerClientsOf(server)[0];
            App.Select(serverClient);
            Assert.Equal(new[] { serverClient.Name, "TCP", "ServerClient", "Open", "127.0.0.1:" + port, serverClient.Name, "" }, shown());

            // Clicking a root node rather than a connection clears the boxes. The seven "" strings
            // are built from new string[7].
            click(App.UI(() => App.TreeView.Nodes[0]));
            Assert.Equal(new string[7].Select(v => "").ToArray(), shown());

            MyConnection group = App.NewClient(MyconnType.UDPmul, "239.1.2.4", 6000);
            // For UDPmul the local point takes the group's port, 6000, and the last box holds the
            // group address.
            Assert.Equal(new[] { "239.1.2.4:6000", "UDPmul", "Client", "Close", "0.0.0.0:6000", "239.1.2.4:6000", "239.1.2.4" }, shown());
        }

        [Fact]
        public void RenamingWithEnterRenamesNodeTabAndLaterLookups()
        {
            TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            MyConnection m = App.NewClient(MyconnType.TCP, "127.0.0.1", ((IPEndPoint)peer.LocalEndpoint).Port);
            // A name of spaces only is not taken, and the default address:port stays.
            rename("  ");
            Assert.Equal("127.0.0.1:" + ((IPEndPoint)peer.LocalEndpoint).Port, m.Name);

            rename("my peer");
            Assert.Equal("my peer", m.Name);
            Assert.Equal("my peer", App.UI(() => App.TreeView.Nodes[0].Nodes[0].Text));
            Assert.Equal("my peer", App.UI(() => m.DocForm.TabText));

            App.Connect(m);
            App.Wait(() => m.WorkType == WorkTypeState.Open, "open");
            // Deleting an open client removes it from Program.Clients and removes its tree node.
            App.UI(() => Program.form1.m_DelConnect_Click(null, null));
            Assert.Empty(Program.Clients);
            Assert.Equal(0, App.UI(() => App.TreeView.Nodes[0].Nodes.Count));
            peer.Stop();
        }
    }
}
