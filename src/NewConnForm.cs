/*
 * Builds a modal dialog in code and turns its fields into a new MyConnection. Ask shows the dialog
 * and returns the connection okButton_Click stored, or null if the dialog was cancelled.
 * okButton_Click validates the fields, builds the endpoints and the name, and checks that the name
 * is unused in Program.Clients or Program.Servers. Only then does it set DialogResult to OK, which
 * ends the dialog. A client gets an extra local-port row that a server does not.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace TCPUDP
{
    /// <summary>
    /// Asks for the protocol, address and port(s) of a new client or server. A client is named
    /// by its remote "address:port", a server by its local one; for multicast the address is the
    /// group address.
    /// </summary>
    class NewConnForm : Form
    {
        private ModeState mode;
        private MyConnection conn;
        internal ComboBox typeBox;
        internal TextBox addressBox;
        internal TextBox portBox;
        internal TextBox localPortBox;
        internal Label messageLabel;
        internal Button okButton;

        internal NewConnForm(ModeState mode)
        {
            this.mode = mode;
            // Any mode other than Client, ServerClient included, gets the server layout and is
            // stored in Program.Servers.
            bool isClient = mode == ModeState.Client;
            this.Text = isClient ? Program.GetText("Create Client", "创建连接", "創建連接") : Program.GetText("Create Server", "创建服务器", "創建伺服器");
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(330, 190);

            this.typeBox = new ComboBox();
            this.typeBox.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (MyconnType type in Enum.GetValues(typeof(MyconnType)))
            {
                this.typeBox.Items.Add(type);
            }
            // The first protocol is preselected, so SelectedItem is never null in okButton_Click.
            this.typeBox.SelectedIndex = 0;
            this.addressBox = new TextBox();
            // A client defaults to the loopback address and a server to all IPv4 interfaces.
            this.addressBox.Text = isClient ? "127.0.0.1" : "0.0.0.0";
            this.portBox = new TextBox();
            this.localPortBox = new TextBox();
            this.addRow(0, Program.GetText("Protocol", "协议", "協定"), this.typeBox);
            this.addRow(1, isClient ? Program.GetText("Remote address", "远程地址", "遠端位址") : Program.GetText("Local address", "本地地址", "本機位址"), this.addressBox);
            this.addRow(2, isClient ? Program.GetText("Remote port", "远程端口", "遠端連接埠") : Program.GetText("Local port", "本地端口", "本機連接埠"), this.portBox);
            if (isClient)
            {
                this.addRow(3, Program.GetText("Local port", "本地端口", "本機連接埠"), this.localPortBox);
            }

            this.messageLabel = new Label();
            this.messageLabel.ForeColor = Color.Red;
            this.messageLabel.SetBounds(10, 126, 310, 20);
            this.okButton = new Button();
            this.okButton.Text = Program.GetText("OK", "确定", "確定");
            // The OK button has no DialogResult of its own, so only okButton_Click can close the
            // dialog with OK. Enter reaches the same handler through AcceptButton.
            this.okButton.SetBounds(160, 152, 75, 25);
            this.okButton.Click += new EventHandler(this.okButton_Click);
            Button cancelButton = new Button();
            cancelButton.Text = Program.GetText("Cancel", "取消", "取消");
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.SetBounds(245, 152, 75, 25);
            this.Controls.AddRange(new Control[] { this.messageLabel, this.okButton, cancelButton });
            this.AcceptButton = this.okButton;
            this.CancelButton = cancelButton;
        }

        private void addRow(int row, string text, Control control)
        {
            Label label = new Label();
            label.Text = text;
            // Rows are 28 pixels apart, so row 3 puts its label at y 98 and its control at y 94.
            label.SetBounds(10, 14 + row * 28, 110, 20);
            control.SetBounds(125, 10 + row * 28, 195, 22);
            this.Controls.Add(label);
            this.Controls.Add(control);
        }

        /// <summary>
        /// Shows the dialog; the new connection, or null when it was cancelled.
        /// </summary>
        internal static MyConnection Ask(IWin32Window owner, ModeState mode)
        {
            using (NewConnForm form = new NewConnForm(mode))
            {
                // form.conn is read before the using block disposes the form; it is null unless OK
                // was reached.
                return (form.ShowDialog(owner) == DialogResult.OK) ? form.conn : null;
            }
        }

        /// <summary>
        /// Builds the connection; an address or port that does not parse for the protocol, or a
        /// name already used in its group, leaves the dialog open with a message.
        /// </summary>
        private void okButton_Click(object sender, EventArgs e)
        {
            MyconnType type = (MyconnType)this.typeBox.SelectedItem;
            bool isIPv6 = (type == MyconnType.TCP_IPv6) || (type == MyconnType.UDP_IPv6) || (type == MyconnType.UDPmul_IPv6);
            bool isMulticast = (type == MyconnType.UDPmul) || (type == MyconnType.UDPmul_IPv6);
            IPAddress address;
            int port;
            int localPort = 0;
            string localText = this.localPortBox.Text.Trim();
            // The address must parse and match the protocol's family, so "::1" with TCP is
            // rejected. The port must be between 1 and 65535. The local port is optional: empty
            // means 0; otherwise it must be between 0 and 65535. The local-port box stays empty on
            // a server, so that check always passes there.
            if (!IPAddress.TryParse(this.addressBox.Text.Trim(), out address)
                || (address.AddressFamily != (isIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork))
                || !int.TryParse(this.portBox.Text.Trim(), out port) || (port < 1) || (port > 0xffff)
                || ((localText.Length > 0) && (!int.TryParse(localText, out localPort) || (localPort < 0) || (localPort > 0xffff))))
            {
                this.messageLabel.Text = Program.GetText("The address or port is not valid.", "地址或端口无效。", "位址或連接埠無效。");
                return;
            }
            IPAddress any = isIPv6 ? IPAddress.IPv6Any : IPAddress.Any;
            MyConnection m = new MyConnection();
            m.Mode = this.mode;
            m.PType = type;
            List<MyConnection> group;
            if (this.mode == ModeState.Client)
            {
                // A multicast client listens on the group port unless a local port is given.
                m.RemotePoint = new IPEndPoint(address, port);
                m.LocalPoint = new IPEndPoint(any, (isMulticast && (localText.Length == 0)) ? port : localPort);
                m.Name = Program.GetRemoteName(m);
                group = Program.Clients;
            }
            else
            {
                // A multicast server binds the port on every address; the typed address becomes
                // GroupIP instead.
                m.LocalPoint = new IPEndPoint(isMulticast ? any : address, port);
                m.Name = Program.GetLocalName(m);
                group = Program.Servers;
            }
            if (isMulticast)
            {
                m.GroupIP = address;
            }
            foreach (MyConnection old in group)
            {
                // Names are compared exactly, case included, and only within the same list, so a
                // client and a server may share a name.
                if (old.Name == m.Name)
                {
                    this.messageLabel.Text = Program.GetText("The name is already used.", "名称已被使用。", "名稱已被使用。");
                    return;
                }
            }
            this.conn = m;
            // Setting DialogResult on a modal form closes it and makes ShowDialog return that
            // value.
            this.DialogResult = DialogResult.OK;
        }
    }
}
