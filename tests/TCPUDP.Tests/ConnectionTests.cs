/*
 * End-to-end tests that drive the main form through its click handlers, shortcut keys and create
 * dialog against real loopback TCP, UDP and multicast sockets. They check each connection's
 * WorkType, the image index of its tree node, context-menu enabled flags, text received in
 * document forms, and the log file. Each test inherits AppTest, so it starts with no connections
 * and default options.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TCPUDP.Tests
{
    public class ConnectionTests : AppTest
    {
        private static TreeNode node(MyConnection m)
        {
            // Searches only the children of the root nodes by their text. A server's own clients
            // sit one level lower and are reached through node(server).Nodes; First throws when
            // nothing matches.
            return App.UI(() => App.TreeView.Nodes.Cast<TreeNode>().SelectMany(r => r.Nodes.Cast<TreeNode>()).First(n => n.Text == m.Name));
        }

        private static bool menuEnabled(string item)
        {
            // Reads a private menu field of the worker window by name; Enabled is read on the UI
            // thread.
            ToolStripMenuItem menu = (ToolStripMenuItem)typeof(DummyWorkerWindow).GetField(item, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(App.Tree);
            return App.UI(() => menu.Enabled);
        }

        [Fact]
        public void TcpClientConnectsAndDisconnects()
        {
            TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            // The peer is listening before the client is created, so Connect can succeed; a new
            // client starts Closed.
            MyConnection m = App.NewClient(MyconnType.TCP, "127.0.0.1", ((IPEndPoint)peer.LocalEndpoint).Port);
            Assert.Equal(WorkTypeState.Close, m.WorkType);
            App.Connect(m);
            App.Wait(() => m.WorkType == WorkTypeState.Open, "open");
            // In these tests an open client shows image 4, a closed client 2, a failed client 3
            // and a started server 6.
            Assert.Equal(4, App.UI(() => node(m).ImageIndex));
            Assert.True(menuEnabled("c_Disconnect"));
            Assert.False(menuEnabled("c_Connect"));

            App.UI(() => Program.form1.m_DisConnect_Click(null, null));
            // No Wait is used here: disconnecting leaves the client Closed by the time the handler
            // returns.
            Assert.Equal(WorkTypeState.Close, m.WorkType);
            Assert.Equal(2, App.UI(() => node(m).ImageIndex));
            Assert.True(menuEnabled("c_Connect"));
            peer.Stop();
        }

        [Fact]
        public void ClientToClosedPortRetriesRetryTimesAtMost()
        {
            Program.ISRETRY = true;
            // With RETRYTIMEOUT 0 the retries happen at once. RETRYTIMES 2 means the first attempt
            // plus two retries, so three errors.
            Program.RETRYTIMEOUT = 0;
            Program.RETRYTIMES = 2;
            MyConnection m = App.NewClient(MyconnType.TCP, "127.0.0.1", App.FreePort());
            App.Connect(m);
            App.Wait(() => m.DocForm.retrytimes == 3, "three errors");
            // After 500 ms the count must still be 3, which shows no fourth attempt happened.
            Thread.Sleep(500);
            Assert.Equal(3, App.UI(() => m.DocForm.retrytimes));
            Assert.Equal(WorkTypeState.Error, m.WorkType);
            Assert.Equal(3, App.UI(() => node(m).ImageIndex));
        }

        [Fact]
        public void TcpServerAcceptsPeersLosesThemAndStops()
        {
            int port = App.FreePort();
            MyConnection server = App.NewServer(MyconnType.TCP, "127.0.0.1", port);
            Assert.Equal(6, App.UI(() => node(server).ImageIndex));
            TcpClient first = new TcpClient("127.0.0.1", port);
            TcpClient second = new TcpClient("127.0.0.1", port);
            // Two peers give two child nodes under the server. Closing one peer removes its node.
            App.Wait(() => node(server).Nodes.Count == 2, "two server-side client nodes");
            Assert.Equal(WorkTypeState.Open, App.ServerClientsOf(server)[0].WorkType);

            first.Close();
            App.Wait(() => node(server).Nodes.Count == 1, "one node after a peer closed");

            App.Select(server);
            App.UI(() => Program.form1.m_StopServer_Click(null, null));
            Assert.Equal(WorkTypeState.Close, server.WorkType);
            Assert.Empty(App.ServerClientsOf(server));
            Assert.Equal(0, App.UI(() => node(server).Nodes.Count));
            // After Stop the port refuses connections, so TcpClient throws.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));

            App.UI(() => Program.form1.m_DelServer_Click(null, null));
            Assert.Empty(Program.Servers);
            // The server was still selected from the stop step. Nodes[1] is the servers' root.
            Assert.Equal(0, App.UI(() => App.TreeView.Nodes[1].Nodes.Count));
            second.Close();
        }

        [Fact]
        public void UdpServerHasOneServerClientPerSenderAndAnswersIt()
        {
            int port = App.FreePort();
            MyConnection server = App.NewServer(MyconnType.UDP, "127.0.0.1", port);
            UdpClient a = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            UdpClient b = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            a.Send(Encoding.ASCII.GetBytes("from a"), 6, "127.0.0.1", port);
            b.Send(Encoding.ASCII.GetBytes("from b"), 6, "127.0.0.1", port);
            // a sends twice and b once, which must give exactly two server-side clients, one per
            // sender port.
            a.Send(Encoding.ASCII.GetBytes(" again"), 6, "127.0.0.1", port);
            App.Wait(() => App.ServerClientsOf(server).Length == 2 && App.ServerClientsOf(server).All(m => m.DocForm.revBox.Text.Length > 0), "two senders");
            Thread.Sleep(200);
            MyConnection ma = App.ServerClientsOf(server).Single(m => m.RemotePoint.Port == ((IPEndPoint)a.Client.LocalEndPoint).Port);
            // Each datagram appears as a line prefixed with the client's Name and ": ". " again"
            // starts with a space, hence two spaces.
            Assert.Equal(new[] { ma.Name + ": from a", ma.Name + ":  again" }, App.UI(() => ma.DocForm.revBox.Lines.Where(l => l.Length > 0).ToArray()));

            Program.ISEVERYONE = true;
            a.Send(Encoding.ASCII.GetBytes("plain"), 5, "127.0.0.1", port);
            // With ISEVERYONE set, the wait checks only that the text ends with the new data.
            App.Wait(() => ma.DocForm.revBox.Text.EndsWith("plain"), "untagged data");

            App.Select(ma);
            App.UI(() => { ma.DocForm.sendBox.Text = "to a"; ma.DocForm.sendButton.PerformClick(); });
            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
            a.Client.ReceiveTimeout = 5000;
            // The reply arrives at a's own endpoint, and the node count stays 2, so answering
            // creates no new server-side client.
            Assert.Equal("to a", Encoding.ASCII.GetString(a.Receive(ref from)));
            Assert.Equal(2, App.UI(() => node(server).Nodes.Count));

            // A datagram for a server-side client whose form is closed leaves the server listening.
            MyConnection mb = App.ServerClientsOf(server).Single(m => m != ma);
            App.UI(() => mb.DocForm.CloseForm(true));
            b.Send(Encoding.ASCII.GetBytes("lost"), 4, "127.0.0.1", port);
            a.Send(Encoding.ASCII.GetBytes("still"), 5, "127.0.0.1", port);
            App.Wait(() => ma.DocForm.revBox.Text.EndsWith("still"), "data after a datagram for a closed form");
            a.Close();
            b.Close();
        }

        [Fact]
        public void UdpClientSendsToPeerAndReceivesItsAnswer()
        {
            UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            MyConnection m = App.NewClient(MyconnType.UDP, "127.0.0.1", ((IPEndPoint)peer.Client.LocalEndPoint).Port);
            App.Connect(m);
            App.Wait(() => m.WorkType == WorkTypeState.Open, "open");
            App.UI(() => { m.DocForm.sendBox.Text = "ping"; m.DocForm.sendButton.PerformClick(); });
            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
            // The peer answers to the endpoint the ping came from, and the client shows "pong"
            // with no name prefix.
            Assert.Equal("ping", Encoding.ASCII.GetString(peer.Receive(ref from)));
            peer.Send(Encoding.ASCII.GetBytes("pong"), 4, from);
            App.Wait(() => m.DocForm.revBox.Text == "pong", "the answer");
            peer.Close();
        }

        [Theory]
        [InlineData(false, "239.1.2.3")]
        [InlineData(true, "ff15::123")]
        public void MulticastServerJoinsGroupAndReceives(bool isIPv6, string group)
        {
            int port = App.FreePort();
            MyConnection server = App.NewServer(isIPv6 ? MyconnType.UDPmul_IPv6 : MyconnType.UDPmul, group, port);
            IPAddress address = IPAddress.Parse(group);
            using (Socket peer = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                peer.SendTo(Encoding.ASCII.GetBytes("to the group"), new IPEndPoint(address, port));
                App.Wait(() => App.ServerClientsOf(server).Length == 1 && App.ServerClientsOf(server)[0].DocForm.revBox.Text.Length > 0, "a datagram from the group");
            }
            Assert.EndsWith(": to the group", App.UI(() => App.ServerClientsOf(server)[0].DocForm.revBox.Text).TrimEnd());
        }

        [Fact]
        public void ShortcutKeysDisconnectAllDeleteAndDeleteAll()
        {
            TcpListener peer = new TcpListener(IPAddress.Any, 0);
            peer.Start();
            int port = ((IPEndPoint)peer.LocalEndpoint).Port;
            MyConnection one = App.NewClient(MyconnType.TCP, "127.0.0.1", port);
            MyConnection two = App.NewClient(MyconnType.TCP, "127.0.0.2", port);
            App.Select(one);
            // Ctrl+N connects the selected client, Ctrl+A disconnects all, Delete removes the
            // selection and Ctrl+L deletes all, as in Program.MyShortcutKeys.
            App.Key(Keys.Control | Keys.N);
            App.Select(two);
            App.Key(Keys.Control | Keys.N);
            App.Wait(() => one.WorkType == WorkTypeState.Open && two.WorkType == WorkTypeState.Open, "both open");

            App.Key(Keys.Control | Keys.A);
            App.Wait(() => one.WorkType == WorkTypeState.Close && two.WorkType == WorkTypeState.Close, "both closed");

            App.UI(() => App.TreeView.SelectedNode = App.TreeView.Nodes[0]);
            // With a root node selected, Delete removes nothing. Since there is no state to wait
            // for, the test sleeps and then checks that both clients remain.
            App.Key(Keys.Delete);
            Thread.Sleep(200);
            Assert.Equal(2, App.UI(() => Program.Clients.Count));

            App.Select(one);
            App.Key(Keys.Delete);
            App.Wait(() => Program.Clients.Count == 1, "one deleted");
            Assert.True(App.UI(() => one.DocForm.IsDisposed));
            Assert.Equal(1, App.UI(() => App.TreeView.Nodes[0].Nodes.Count));

            App.Key(Keys.Control | Keys.L);
            App.Wait(() => Program.Clients.Count == 0 && App.TreeView.Nodes[0].Nodes.Count == 0, "all deleted");
            peer.Stop();
        }

        [Fact]
        public void DisconnectsAndServerStopsAreLoggedWithIslog()
        {
            Program.ISLOG = true;
            // With ISLOG set the log goes to Log.log in the base directory. It is deleted first so
            // only this test's lines are checked.
            string file = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Log.log");
            File.Delete(file);
            MyConnection server = App.NewServer(MyconnType.TCP, "127.0.0.1", App.FreePort());
            MyConnection client = App.NewClient(MyconnType.TCP, "127.0.0.1", server.LocalPoint.Port);
            App.Connect(client);
            App.Wait(() => client.WorkType == WorkTypeState.Open, "open");
            App.UI(() => Program.form1.m_DisConnect_Click(null, null));
            App.Select(server);
            App.UI(() => Program.form1.m_StopServer_Click(null, null));
            string log = File.ReadAllText(file);
            Assert.Contains("-------DisConnectServer :", log);
            Assert.Contains("-------Stop Server:127.0.0.1:" + server.LocalPoint.Port, log);
        }

        [Fact]
        public void DialogRefusesBadAddressAndUsedName()
        {
            // The client is never connected, so no listener is needed on 7000.
            MyConnection m = App.NewClient(MyconnType.TCP, "127.0.0.1", 7000);
            Program.form1.BeginInvoke(new System.EventHandler(Program.form1.m_NewClient_Click), null, null);
            // Same type, address and port as the existing client is refused as a duplicate name.
            Assert.Equal("The name is already used.", App.Fill(MyconnType.TCP, "127.0.0.1", "7000"));
            Program.form1.BeginInvoke(new System.EventHandler(Program.form1.m_NewClient_Click), null, null);
            // An IPv4 address for TCP_IPv6 is refused, and neither refused dialog adds a client.
            Assert.Equal("The address or port is not valid.", App.Fill(MyconnType.TCP_IPv6, "127.0.0.1", "7001"));
            Assert.Single(Program.Clients);
        }
    }
}
