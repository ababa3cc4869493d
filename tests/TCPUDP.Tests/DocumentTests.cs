/*
 * Tests the connection's document window against a real loopback socket. Most tests open a TCP
 * client to a TcpListener on a port the OS chose, drive the window's controls through App.UI, and
 * check the bytes the peer socket gets or the labels the window shows. connect has to run first in
 * those tests, because it starts the listener that receive and the closing peer.Stop act on. The
 * reconnect, server and tab tests first change Program settings or use a server or unconnected
 * connection, then follow the window that belongs to it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace TCPUDP.Tests
{
    public class DocumentTests : AppTest
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port. xUnit builds a new instance for each test, so each
        /// test gets its own listener.
        /// </summary>
        private readonly TcpListener peer = new TcpListener(IPAddress.Loopback, 0);

        /// <summary>
        /// A TCP client connected to the test's peer, and the peer's end of the link.
        /// </summary>
        private MyConnection connect(out Socket remote)
        {
            // The listener is started before LocalEndpoint is read, so the client is given the
            // bound port rather than 0.
            peer.Start();
            MyConnection m = App.NewClient(MyconnType.TCP, "127.0.0.1", ((IPEndPoint)peer.LocalEndpoint).Port);
            App.Connect(m);
            // AcceptSocket blocks until the client's connection arrives, so App.Connect must
            // already have started connecting.
            remote = peer.AcceptSocket();
            // The 5 second limit makes receive throw, instead of hanging, when the expected bytes
            // never come.
            remote.ReceiveTimeout = 5000;
            // The peer having accepted does not mean the client has marked itself Open, so this
            // waits for that state before any send.
            App.Wait(() => m.WorkType == WorkTypeState.Open, "open");
            return m;
        }

        /// <summary>
        /// One Receive may return fewer bytes than asked for, so this loops, and got counts what is
        /// already in data. For example, count 12 with reads of 5 and 7 ends after two passes. With
        /// count 0 it returns an empty array without reading.
        /// </summary>
        private static byte[] receive(Socket remote, int count)
        {
            byte[] data = new byte[count];
            for (int got = 0; got < count; )
            {
                got += remote.Receive(data, got, count - got, SocketFlags.None);
            }
            return data;
        }

        /// <summary>
        /// Takes what is still on its way, then checks that nothing more comes.
        /// </summary>
        private static void assertSendingStopped(Socket remote)
        {
            // Drains in rounds. Each round waits 200 ms and then reads exactly what Available
            // reports, so no read blocks. The loop stops once a round leaves nothing buffered.
            do
            {
                Thread.Sleep(200);
                receive(remote, remote.Available);
            }
            while (remote.Available > 0);
            // The extra 300 ms gives a sender that is still running time to put more bytes in the
            // buffer before the check.
            Thread.Sleep(300);
            Assert.Equal(0, remote.Available);
        }

        private static void send(MyConnection m, string text, bool isHex)
        {
            // The hex mode and the text are both set before the click inside one App.UI call, so
            // the click sees both values.
            App.UI(() =>
            {
                m.DocForm.sendHexBox.Checked = isHex;
                m.DocForm.sendBox.Text = text;
                m.DocForm.sendButton.PerformClick();
            });
        }

        [Fact]
        public void ReceivedDataShowsAsTextAndAsHex()
        {
            Socket remote;
            MyConnection m = connect(out remote);
            remote.Send(Encoding.ASCII.GetBytes("Hi"));
            App.Wait(() => m.DocForm.revBox.Text == "Hi", "text");
            // Checking the hex box changes how later data is shown and keeps "Hi". The bytes 0x00
            // and 0xAB append as "00 AB ".
            App.UI(() => m.DocForm.revHexBox.Checked = true);
            remote.Send(new byte[] { 0x00, 0xAB });
            App.Wait(() => m.DocForm.revBox.Text == "Hi00 AB ", "hex");
            // The count covers both chunks: 2 text bytes plus 2 hex bytes make 4.
            Assert.StartsWith("Received: 4 ", App.UI(() => m.DocForm.countLabel.Text));
            peer.Stop();
        }

        [Fact]
        public void TextAndHexArriveByteForByteAndBadInputSendsNothing()
        {
            Socket remote;
            MyConnection m = connect(out remote);
            send(m, "héllo", false);
            // Text mode is checked against Encoding.Default, so the expected bytes and their count
            // come from the same encoding. "é" may take more than one byte.
            Assert.Equal(Encoding.Default.GetBytes("héllo"), receive(remote, Encoding.Default.GetByteCount("héllo")));
            // Spaces and a line break between hex pairs are skipped, so "00 ff\r\n10" gives the
            // three bytes 00, FF and 10.
            send(m, "00 ff\r\n10", true);
            Assert.Equal(new byte[] { 0x00, 0xFF, 0x10 }, receive(remote, 3));

            // A non-hex digit here, and an odd number of digits ("abc") below, both get the same
            // refusal.
            send(m, "0g", true);
            Assert.Equal("The hex text is not valid.", App.UI(() => m.DocForm.statusLabel.Text));
            send(m, "abc", true);
            Assert.Equal("The hex text is not valid.", App.UI(() => m.DocForm.statusLabel.Text));
            send(m, "", false);
            Assert.Equal("Nothing to send.", App.UI(() => m.DocForm.statusLabel.Text));
            // After the three refused sends, nothing should have reached the peer within 200 ms.
            Thread.Sleep(200);
            Assert.Equal(0, remote.Available);
            peer.Stop();
        }

        [Fact]
        public void AutoSendRunsEveryIntervalUntilSwitchedOff()
        {
            Socket remote;
            MyConnection m = connect(out remote);
            App.UI(() =>
            {
                m.DocForm.sendBox.Text = "x";
                // With a 50 ms interval the three "x" bytes come soon, and receive blocks until
                // all three are in.
                m.DocForm.intervalBox.Value = 50;
                m.DocForm.autoBox.Checked = true;
            });
            Assert.Equal("xxx", Encoding.ASCII.GetString(receive(remote, 3)));
            App.UI(() => m.DocForm.autoBox.Checked = false);
            assertSendingStopped(remote);
            peer.Stop();
        }

        [Fact]
        public void RepeatSendKeepsSendingUntilSwitchedOff()
        {
            Socket remote;
            MyConnection m = connect(out remote);
            App.UI(() =>
            {
                m.DocForm.sendBox.Text = "ab";
                m.DocForm.repeatBox.Checked = true;
            });
            // Repeat mode sets no interval here. Twelve bytes reading "ab" six times in a row show
            // the text going out again and again.
            Assert.Equal("abababababab", Encoding.ASCII.GetString(receive(remote, 12)));
            App.UI(() => m.DocForm.repeatBox.Checked = false);
            assertSendingStopped(remote);
            peer.Stop();
        }

        /// <summary>
        /// Waits until a count no longer grows, and gives it.
        /// </summary>
        private static long steady(Func<long> count)
        {
            long before;
            do
            {
                before = count();
                // Growth only has to pause for 500 ms for the count to pass as steady.
                Thread.Sleep(500);
            }
            while (count() != before);
            return before;
        }

        [Fact]
        public void FileArrivesWholeAndPauseHoldsAndStopEndsIt()
        {
            Socket remote;
            MyConnection m = connect(out remote);
            // A timeout of 0 means no limit, so the reader thread can wait through the whole send,
            // including the pause.
            remote.ReceiveTimeout = 0;
            string file = Path.GetTempFileName();
            // 20,000,000 bytes from a fixed seed are the same on each run and take long enough
            // that pause and stop land in the middle of the transfer.
            byte[] content = new byte[20000000];
            new Random(7).NextBytes(content);
            File.WriteAllBytes(file, content);
            MemoryStream got = new MemoryStream();
            // The reader thread writes got and the test thread reads its length, so both take the
            // same lock.
            Func<long> received = () => { lock (got) { return got.Length; } };
            Thread reader = new Thread(() =>
            {
                byte[] buffer = new byte[65536];
                int size;
                while ((size = remote.Receive(buffer)) > 0)
                {
                    lock (got) { got.Write(buffer, 0, size); }
                }
            });
            // As a background thread, the reader does not keep the process alive while it is still
            // blocked in Receive.
            reader.IsBackground = true;
            reader.Start();

            App.UI(() =>
            {
                m.DocForm.filePathBox.Text = file;
                m.DocForm.sendFileButton.PerformClick();
            });
            App.Wait(() => received() > 1000000, "the send to run");
            // The window is busy while 4 MB more go out: the Pause click must not queue up behind
            // the progress of those pieces.
            App.UI(() =>
            {
                long before = received();
                // Math.Min keeps the target reachable when less than 4 MB of the file is left.
                while (received() < Math.Min(before + 4000000, content.Length))
                {
                    Thread.Sleep(10);
                }
            });
            App.UI(() => m.DocForm.pauseBox.Checked = true);
            // Bytes already in flight still arrive after the pause, so the paused total is taken
            // only once the count stops growing.
            long paused = steady(received);
            Assert.True(paused < content.Length, "paused at " + paused);
            // The bar shows whole percent of the file, e.g. 6,000,000 of 20,000,000 bytes gives
            // 30.
            App.Wait(() => m.DocForm.progressBar.Value == (int)(paused * 100 / content.Length), "the bar to show what went");
            App.UI(() => m.DocForm.pauseBox.Checked = false);
            App.Wait(() => received() > paused, "the send to resume");
            App.UI(() => m.DocForm.stopButton.PerformClick());
            App.Wait(() => !m.DocForm.isSendFileButtonClick, "the stopped send to end");
            long stopped = steady(received);
            Assert.True(stopped < content.Length, "stopped at " + stopped);
            // After a stop, the status reports the same total the peer received.
            Assert.Equal("File: " + stopped + " bytes sent", App.UI(() => m.DocForm.statusLabel.Text));

            // A second send starts again from the beginning of the file.
            App.UI(() => m.DocForm.sendFileButton.PerformClick());
            App.Wait(() => !m.DocForm.isSendFileButtonClick, "the send to end", 60000);
            // The peer ends with the stopped part of the first send plus the whole file, so the
            // second copy is compared starting at offset stopped.
            Assert.Equal(stopped + content.Length, steady(received));
            Assert.True(new ArraySegment<byte>(got.ToArray(), (int)stopped, content.Length).SequenceEqual(content), "the file arrived whole");
            Assert.Equal(100, App.UI(() => m.DocForm.progressBar.Value));
            Assert.Equal("File: " + content.Length + " bytes sent", App.UI(() => m.DocForm.statusLabel.Text));
            peer.Stop();
        }

        [Fact]
        public void ClientReconnectsByItselfAfterThePeerDrops()
        {
            // Retrying is switched on with a zero wait, so the client reconnects straight away
            // after the peer closes.
            Program.ISRETRY = true;
            Program.RETRYTIMEOUT = 0;
            Socket remote;
            MyConnection m = connect(out remote);
            remote.Close();
            // The listener is still running, so the reconnect arrives as a new accepted socket.
            Socket again = peer.AcceptSocket();
            // Waits both for Open and for the window's retry counter to read 0 again.
            App.Wait(() => m.WorkType == WorkTypeState.Open && m.DocForm.retrytimes == 0, "open again");
            send(m, "back", false);
            again.ReceiveTimeout = 5000;
            Assert.Equal("back", Encoding.ASCII.GetString(receive(again, 4)));
            peer.Stop();
        }

        [Fact]
        public void ServerClientBackFromSameAddressGetsItsOldWindowWithAutoSend()
        {
            // With USINGBEFORE on, a peer that comes back from the same address is expected to get
            // its earlier window.
            Program.USINGBEFORE = true;
            MyConnection server = App.NewServer(MyconnType.TCP, "127.0.0.1", App.FreePort());
            TcpClient first = new TcpClient("127.0.0.1", server.LocalPoint.Port);
            App.Wait(() => App.ServerClientsOf(server).Length == 1, "the first peer");
            DummyMain form = App.ServerClientsOf(server)[0].DocForm;
            App.UI(() =>
            {
                form.sendBox.Text = "tick";
                form.intervalBox.Value = 50;
                form.autoBox.Checked = true;
            });
            first.Client.ReceiveTimeout = 5000;
            Assert.Equal("tick", Encoding.ASCII.GetString(receive(first.Client, 4)));
            first.Close();
            // When the peer leaves, the server-side entry goes and its form is hidden, not
            // disposed.
            App.Wait(() => App.ServerClientsOf(server).Length == 0 && form.IsHidden, "the peer gone and its form hidden");

            TcpClient second = new TcpClient("127.0.0.1", server.LocalPoint.Port);
            App.Wait(() => App.ServerClientsOf(server).Length == 1, "the second peer");
            MyConnection m = App.ServerClientsOf(server)[0];
            // The returning peer gets the very same form instance, and its tab text follows the
            // new connection's name.
            Assert.Same(form, m.DocForm);
            Assert.Equal(m.Name, App.UI(() => form.TabText));
            // Auto send is still on, so "tick" reaches the second peer without the controls being
            // touched again.
            Assert.True(App.UI(() => form.autoBox.Checked));
            second.Client.ReceiveTimeout = 5000;
            Assert.Equal("tick", Encoding.ASCII.GetString(receive(second.Client, 4)));
            second.Close();
        }

        [Fact]
        public void ClosingTheTabHidesTheFormAndDeletingClosesIt()
        {
            // The client never connects. A free port is enough to test its window without a peer.
            MyConnection m = App.NewClient(MyconnType.TCP, "127.0.0.1", App.FreePort());
            DummyMain form = m.DocForm;
            App.UI(() => form.Pane.CloseActiveContent());
            Assert.True(App.UI(() => !form.IsDisposed && form.IsHidden));
            // Selecting nothing and then the connection forces a selection change, which brings
            // the hidden form back as the active one.
            App.Select(null);
            App.Select(m);
            Assert.True(App.UI(() => !form.IsHidden && Program.form1.ActiveMain == form));
            // The delete handler is called directly with null sender and args, and it disposes the
            // form instead of hiding it.
            App.UI(() => Program.form1.m_DelConnect_Click(null, null));
            Assert.True(App.UI(() => form.IsDisposed));
        }
    }
}
