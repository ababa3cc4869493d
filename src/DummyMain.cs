/*
 * Shows one connection's traffic in a document tab and drives its sending. Bind makes this form
 * the connection's document and gives it three callbacks: connected starts receiving, receiveData
 * appends incoming bytes, and afterSendStop reports the bytes sent and the end of each send. Sends
 * start on the UI thread. sendText sends the send box once, on each auto-timer tick, or again
 * after every finished send while repeat is on. sendFile hands an open file stream to the
 * connection. The auto, repeat and file flags are read by setSendForm, which turns all sending off
 * or back on. Members that other threads call marshal to the UI thread first.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace TCPUDP
{
    /// <summary>
    /// The document of one client or server-side client: received data, and sending once, every
    /// N ms (auto), again as soon as a send ends (repeat) or a file. Socket callbacks call its
    /// members from pool threads, so each one re-sends itself to the UI thread.
    /// </summary>
    class DummyMain : DockContent
    {
        /// <summary>
        /// The connection shown here. Bind replaces it, and every send, receive, pause and stop
        /// goes through it.
        /// </summary>
        private MyConnection conn;
        /// <summary>
        /// The stream of the current file send. It is set by sendFile and set back to null by
        /// closeFile, and afterSendStop uses it to choose between file progress and repeat sending.
        /// </summary>
        private FileStream sendFileStream;
        /// <summary>
        /// Bytes of the current file reported sent by afterSendStop; they drive the progress bar.
        /// </summary>
        private long fileSentCount;
        /// <summary>
        /// Received and sent totals shown by showCount; clearButton resets both.
        /// </summary>
        private long revCount;
        private long sendCount;
        /// <summary>
        /// Bytes reported on socket threads but not yet added on the UI thread. It is only changed
        /// through Interlocked.
        /// </summary>
        private long pendingSendSize;
        /// <summary>
        /// 1 while a non-final progress post is queued and has not yet run, else 0, so socket
        /// threads queue at most one such post at a time.
        /// </summary>
        private int isSendSizePosted;
        /// <summary>
        /// A Windows Forms timer, so autoTimer_Tick runs on the UI thread and can touch the
        /// controls directly.
        /// </summary>
        private Timer autoTimer = new Timer();
        private Timer retryTimer = new Timer();

        internal int retrytimes;
        /// <summary>
        /// Internal, so other code can set them. setSendForm reads them before it changes the check
        /// boxes.
        /// </summary>
        internal bool isAutoButtonClick;
        internal bool isSendFileButtonClick;
        internal bool isRepeatSendButtonClick;

        internal TextBox revBox = new TextBox();
        internal CheckBox revHexBox = new CheckBox();
        internal Button clearButton = new Button();
        internal Label countLabel = new Label();
        internal TextBox sendBox = new TextBox();
        internal CheckBox sendHexBox = new CheckBox();
        internal Button sendButton = new Button();
        internal CheckBox autoBox = new CheckBox();
        internal NumericUpDown intervalBox = new NumericUpDown();
        internal CheckBox repeatBox = new CheckBox();
        internal TextBox filePathBox = new TextBox();
        internal Button browseButton = new Button();
        internal Button sendFileButton = new Button();
        internal CheckBox pauseBox = new CheckBox();
        internal Button stopButton = new Button();
        internal ProgressBar progressBar = new ProgressBar();
        internal Label statusLabel = new Label();

        /// <summary>
        /// Sending starts disabled; setSendForm(true) enables it once the connection can send.
        /// </summary>
        internal DummyMain(MyConnection m)
        {
            this.InitializeComponent();
            this.Bind(m);
            this.setSendForm(false);
        }

        /// <summary>
        /// Shows a connection here and wires its delegates to this form.
        /// </summary>
        internal void Bind(MyConnection m)
        {
            this.conn = m;
            m.DocForm = this;
            // The socket reports back only through these three delegates. receiveData and
            // afterSendStop marshal themselves to the UI thread; connected does not touch the UI.
            m.receiveMethod = new MySocket.ReceiveDataDele(this.receiveData);
            m.MethodAfterSendStop = new MySocket.StopSendDel(this.afterSendStop);
            m.ConnectedMethod = new MySocket.ConnectedDel(this.connected);
            this.TabText = this.Text = m.Name;
        }

        /// <summary>
        /// Builds the layout in code: the receive box fills the form, with a top row for hex, clear
        /// and the counts. A 170-pixel bottom panel holds the send box, the send row, the file row
        /// and the status line. The interval box stays between 1 and 3600000 ms, so the value
        /// copied into autoTimer.Interval is always positive.
        /// </summary>
        private void InitializeComponent()
        {
            this.revBox.Multiline = true;
            this.revBox.ReadOnly = true;
            this.revBox.ScrollBars = ScrollBars.Vertical;
            this.revBox.Dock = DockStyle.Fill;
            this.sendBox.Multiline = true;
            this.sendBox.ScrollBars = ScrollBars.Vertical;
            this.sendBox.Dock = DockStyle.Fill;
            this.countLabel.AutoSize = true;
            this.intervalBox.Maximum = 3600000;
            this.intervalBox.Minimum = 1;
            this.intervalBox.Value = 1000;
            this.intervalBox.Width = 80;
            this.filePathBox.Width = 220;
            this.progressBar.Width = 120;
            this.statusLabel.Dock = DockStyle.Bottom;
            foreach (CheckBox box in new CheckBox[] { this.revHexBox, this.sendHexBox, this.autoBox, this.repeatBox, this.pauseBox })
            {
                box.AutoSize = true;
            }
            foreach (Button button in new Button[] { this.clearButton, this.sendButton, this.browseButton, this.sendFileButton, this.stopButton })
            {
                button.AutoSize = true;
            }

            Panel sendPanel = new Panel();
            sendPanel.Dock = DockStyle.Bottom;
            sendPanel.Height = 170;
            sendPanel.Controls.Add(this.sendBox);
            sendPanel.Controls.Add(row(DockStyle.Bottom, this.sendHexBox, this.sendButton, this.autoBox, this.intervalBox, this.repeatBox));
            sendPanel.Controls.Add(row(DockStyle.Bottom, this.filePathBox, this.browseButton, this.sendFileButton, this.pauseBox, this.stopButton, this.progressBar));
            sendPanel.Controls.Add(this.statusLabel);
            this.Controls.Add(this.revBox);
            this.Controls.Add(row(DockStyle.Top, this.revHexBox, this.clearButton, this.countLabel));
            this.Controls.Add(sendPanel);

            this.clearButton.Click += new EventHandler(this.clearButton_Click);
            this.sendButton.Click += new EventHandler(this.sendButton_Click);
            this.autoBox.CheckedChanged += new EventHandler(this.autoBox_CheckedChanged);
            this.repeatBox.CheckedChanged += new EventHandler(this.repeatBox_CheckedChanged);
            this.browseButton.Click += new EventHandler(this.browseButton_Click);
            this.sendFileButton.Click += new EventHandler(this.sendFileButton_Click);
            this.pauseBox.CheckedChanged += new EventHandler(this.pauseBox_CheckedChanged);
            this.stopButton.Click += new EventHandler(this.stopButton_Click);
            this.autoTimer.Tick += new EventHandler(this.autoTimer_Tick);
            this.retryTimer.Tick += new EventHandler(this.retryTimer_Tick);

            this.revHexBox.Text = this.sendHexBox.Text = Program.GetText("Hex", "十六进制", "十六進位");
            this.clearButton.Text = Program.GetText("Clear", "清空", "清除");
            this.sendButton.Text = Program.GetText("Send", "发送", "傳送");
            this.autoBox.Text = Program.GetText("Auto send (ms)", "自动发送(毫秒)", "自動傳送(毫秒)");
            this.repeatBox.Text = Program.GetText("Repeat send", "连续发送", "連續傳送");
            this.browseButton.Text = "...";
            this.sendFileButton.Text = Program.GetText("Send file", "发送文件", "傳送檔案");
            this.pauseBox.Text = Program.GetText("Pause", "暂停", "暫停");
            this.stopButton.Text = Program.GetText("Stop", "停止", "停止");
            this.ClientSize = new Size(600, 420);
            this.HideOnClose = true;
            this.showCount();
        }

        /// <summary>
        /// Lays the controls out left to right on one line that never wraps. AutoSize sizes the row
        /// to its controls.
        /// </summary>
        private static FlowLayoutPanel row(DockStyle dock, params Control[] controls)
        {
            FlowLayoutPanel panel = new FlowLayoutPanel();
            panel.Dock = dock;
            panel.AutoSize = true;
            panel.WrapContents = false;
            panel.Controls.AddRange(controls);
            return panel;
        }

        #region Receive

        /// <summary>
        /// connected calls this as soon as the socket reports it is open.
        /// </summary>
        internal void ReceiveData()
        {
            this.conn.ReceiveData();
        }

        private void connected(bool isConnected)
        {
            if (isConnected)
            {
                this.ReceiveData();
            }
        }

        /// <summary>
        /// The receive delegate's overload. With no sender tag, pieces are appended back to back
        /// with no prefix or line break.
        /// </summary>
        internal void receiveData(byte[] data, int length)
        {
            this.receiveData(data, length, null);
        }

        /// <summary>
        /// Appends received bytes as text or hex, tagged with the sender when one is given. The
        /// caller reuses its buffer, so a call from another thread hands on a copy.
        /// </summary>
        internal void receiveData(byte[] data, int length, string sender)
        {
            if (this.InvokeRequired)
            {
                // The caller reuses its buffer, and BeginInvoke returns before the UI thread runs.
                // The first length bytes are therefore copied so the UI thread reads what was
                // received.
                byte[] copy = new byte[length];
                Array.Copy(data, copy, length);
                this.BeginInvoke(new Action<byte[], int, string>(this.receiveData), new object[] { copy, length, sender });
                return;
            }
            // In hex, every byte is followed by a space; bytes 0x0A and 0xFF give "0A FF ".
            string text = this.revHexBox.Checked ? toHex(data, length) : Encoding.Default.GetString(data, 0, length);
            // With a sender, each piece becomes its own line, "sender: text".
            this.revBox.AppendText((sender == null) ? text : (sender + ": " + text + Environment.NewLine));
            this.revCount += length;
            this.showCount();
        }

        private static string toHex(byte[] data, int length)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < length; i++)
            {
                builder.Append(data[i].ToString("X2")).Append(' ');
            }
            return builder.ToString();
        }

        private void showCount()
        {
            this.countLabel.Text = Program.GetText("Received: ", "接收: ", "接收: ") + this.revCount + "   " + Program.GetText("Sent: ", "发送: ", "傳送: ") + this.sendCount;
        }

        private void clearButton_Click(object sender, EventArgs e)
        {
            this.revBox.Clear();
            // Clear resets the sent count as well as the received one.
            this.revCount = 0;
            this.sendCount = 0;
            this.showCount();
        }

        #endregion

        #region Send

        /// <summary>
        /// Enables or disables sending. Disabling stops and clears the auto, repeat and file
        /// toggles; enabling resumes the toggles a taken-over form kept.
        /// </summary>
        internal void setSendForm(bool isEnabled)
        {
            if (this.InvokeRequired)
            {
                // Invoke waits, so the caller returns only after the controls have been changed.
                this.Invoke(new Action<bool>(this.setSendForm), new object[] { isEnabled });
                return;
            }
            // The flags are copied first. Setting the boxes' Checked fires their CheckedChanged
            // handlers, which overwrite the auto and repeat flags, and closeFile clears the file
            // flag.
            bool isAuto = this.isAutoButtonClick;
            bool isRepeat = this.isRepeatSendButtonClick;
            bool isSendFile = this.isSendFileButtonClick;
            // A change to Checked runs its handler. Unchecking auto stops its timer, checking it
            // starts the timer, and checking repeat sends once at once.
            this.autoBox.Checked = isEnabled && isAuto;
            this.repeatBox.Checked = isEnabled && isRepeat;
            this.pauseBox.Checked = false;
            // Any file send is ended here. When sending is enabled again with the file flag set,
            // sendFile reopens the file and sends it from the start.
            this.closeFile();
            this.sendButton.Enabled = this.autoBox.Enabled = this.repeatBox.Enabled = this.sendFileButton.Enabled = isEnabled;
            if (isEnabled && isSendFile)
            {
                this.sendFile();
            }
        }

        internal void StartTimer(bool isStart)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<bool>(this.StartTimer), new object[] { isStart });
                return;
            }
            // StartTimer(false) also unchecks the box and clears the flag. StartTimer(true) starts
            // only when the flag is set, and it reads the interval box again at each start.
            if (!isStart)
            {
                this.autoTimer.Stop();
                // The flag is cleared before the box. The box's handler then runs
                // StartTimer(false) once more; the box is already unchecked by then, so it goes no
                // further.
                this.autoBox.Checked = this.isAutoButtonClick = false;
            }
            else if (this.isAutoButtonClick)
            {
                this.autoTimer.Interval = (int)this.intervalBox.Value;
                this.autoTimer.Start();
            }
        }

        private void autoBox_CheckedChanged(object sender, EventArgs e)
        {
            this.isAutoButtonClick = this.autoBox.Checked;
            this.StartTimer(this.isAutoButtonClick);
        }

        private void autoTimer_Tick(object sender, EventArgs e)
        {
            // Each tick sends whatever the send box holds at that moment.
            this.sendText();
        }

        private void repeatBox_CheckedChanged(object sender, EventArgs e)
        {
            this.isRepeatSendButtonClick = this.repeatBox.Checked;
            if (this.isRepeatSendButtonClick)
            {
                // Only the first copy is sent here; afterSendStop sends each later one when the
                // previous send reports its end.
                this.sendText();
            }
        }

        private void sendButton_Click(object sender, EventArgs e)
        {
            this.sendText();
        }

        /// <summary>
        /// Sends the send box once, as text or as hex; an empty box or bad hex sends nothing.
        /// </summary>
        private void sendText()
        {
            string text = this.sendBox.Text;
            byte[] data;
            if (text.Length == 0)
            {
                this.statusLabel.Text = Program.GetText("Nothing to send.", "发送内容为空。", "傳送內容為空。");
                return;
            }
            if (this.sendHexBox.Checked)
            {
                // A null separator splits on whitespace, so "0a 0B\r\nff" becomes "0a0Bff", which
                // is sent as the 3 bytes 0x0A, 0x0B and 0xFF.
                string hex = string.Concat(text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
                data = new byte[hex.Length / 2];
                try
                {
                    // An odd digit count such as "ABC" would fill 1 byte and drop the "C". It is
                    // thrown as a FormatException so that it gets the same message as non-hex
                    // digits.
                    if (hex.Length % 2 != 0)
                    {
                        throw new FormatException();
                    }
                    for (int i = 0; i < data.Length; i++)
                    {
                        data[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                    }
                }
                catch (FormatException)
                {
                    this.statusLabel.Text = Program.GetText("The hex text is not valid.", "十六进制格式错误。", "十六進位格式錯誤。");
                    return;
                }
            }
            else
            {
                data = Encoding.Default.GetBytes(text);
            }
            this.statusLabel.Text = "";
            this.conn.SendData(data);
        }

        private void browseButton_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    this.filePathBox.Text = dialog.FileName;
                }
            }
        }

        private void sendFileButton_Click(object sender, EventArgs e)
        {
            this.sendFile();
        }

        private void sendFile()
        {
            // A missing file stops here, before any stream open is closed.
            if (!File.Exists(this.filePathBox.Text))
            {
                this.statusLabel.Text = Program.GetText("The file does not exist.", "文件不存在。", "檔案不存在。");
                return;
            }
            this.closeFile();
            this.sendFileStream = File.OpenRead(this.filePathBox.Text);
            this.fileSentCount = 0;
            this.progressBar.Value = 0;
            // The file button stays disabled until afterSendStop sees the send end.
            this.isSendFileButtonClick = true;
            this.sendFileButton.Enabled = false;
            this.statusLabel.Text = "";
            // The current pause state is set before the stream is handed over, so a send started
            // with Pause checked begins paused.
            this.conn.IsSendPause = this.pauseBox.Checked;
            this.conn.SendData(this.sendFileStream);
        }

        private void closeFile()
        {
            if (this.sendFileStream != null)
            {
                this.sendFileStream.Close();
                this.sendFileStream = null;
            }
            // The flag is cleared even when no stream is open, so setSendForm(true) does not
            // restart a file send that has already finished.
            this.isSendFileButtonClick = false;
        }

        private void pauseBox_CheckedChanged(object sender, EventArgs e)
        {
            this.conn.IsSendPause = this.pauseBox.Checked;
        }

        private void stopButton_Click(object sender, EventArgs e)
        {
            if (this.sendFileStream != null)
            {
                // This only sets the stop flag on the connection and clears pause. The stream is
                // closed later, when afterSendStop gets isOver.
                this.conn.IsSendStop = true;
                this.conn.IsSendPause = this.pauseBox.Checked = false;
            }
        }

        /// <summary>
        /// Progress of a send: the bytes of each piece, then (0, true) when it has ended. A file
        /// send is then over; a repeat send starts again. From the socket's thread the pieces are
        /// added up and posted only when no post is pending, so they never queue up ahead of the
        /// user's clicks, and the socket never waits for the window.
        /// </summary>
        private void afterSendStop(int sendSize, bool isOver)
        {
            if (this.InvokeRequired)
            {
                // The size is added before the flag is tested. For example, pieces of 4096, 4096
                // and 1000 bytes that arrive before the UI runs make one post (the flag goes from
                // 0 to 1) and two more additions; the UI run then takes all 9192. An isOver report
                // always posts, so the end of a send is never dropped.
                System.Threading.Interlocked.Add(ref this.pendingSendSize, sendSize);
                if (isOver || System.Threading.Interlocked.Exchange(ref this.isSendSizePosted, 1) == 0)
                {
                    // Posted with size 0 because the bytes travel in pendingSendSize.
                    this.BeginInvoke(new MySocket.StopSendDel(this.afterSendStop), new object[] { 0, isOver });
                }
                return;
            }
            // The flag is cleared before the total is drained. A piece added after the drain
            // therefore finds the flag at 0 and posts again, and is not left waiting.
            this.isSendSizePosted = 0;
            // A direct call on the UI thread carries its size in sendSize; a posted call carries
            // 0.
            long size = sendSize + System.Threading.Interlocked.Exchange(ref this.pendingSendSize, 0);
            this.sendCount += size;
            this.showCount();
            if (this.sendFileStream != null)
            {
                this.fileSentCount += size;
                // For example, 5000 of 20000 bytes shows 25. Math.Max keeps an empty file from
                // dividing by zero; it shows 0.
                this.progressBar.Value = (int)(this.fileSentCount * 100 / Math.Max(this.sendFileStream.Length, 1));
                if (isOver)
                {
                    this.statusLabel.Text = Program.GetText("File: ", "文件: ", "檔案: ") + this.fileSentCount + Program.GetText(" bytes sent", " 字节已发送", " 位元組已傳送");
                    this.closeFile();
                    // The file button comes back only if sending is enabled, as the send button
                    // shows.
                    this.sendFileButton.Enabled = this.sendButton.Enabled;
                }
            }
            else if (isOver && this.isRepeatSendButtonClick)
            {
                // Repeat sending: each reported end of a send starts the next copy of the send
                // box.
                this.sendText();
            }
        }

        #endregion

        #region Retry and close

        /// <summary>
        /// Starts or stops the one-shot timer that reconnects the client.
        /// </summary>
        internal void RetryTimer(bool isStart, int interval)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<bool, int>(this.RetryTimer), new object[] { isStart, interval });
                return;
            }
            // Stopping first means a second start restarts the countdown instead of being ignored.
            this.retryTimer.Stop();
            if (isStart)
            {
                // The Timer needs a positive interval, so 0 or a negative value becomes 1 ms.
                this.retryTimer.Interval = Math.Max(interval, 1);
                this.retryTimer.Start();
            }
        }

        private void retryTimer_Tick(object sender, EventArgs e)
        {
            // Stopped before connecting, so each start gives exactly one reconnect attempt.
            this.retryTimer.Stop();
            this.conn.ConnectServer();
        }

        /// <summary>
        /// Closing the tab only hides the form; CloseForm(true) closes it for good.
        /// </summary>
        internal void CloseForm(bool isClose)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<bool>(this.CloseForm), new object[] { isClose });
                return;
            }
            // HideOnClose decides whether the Close that follows only hides the form or disposes
            // it.
            this.HideOnClose = !isClose;
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.autoTimer.Dispose();
                this.retryTimer.Dispose();
                // Disposing also releases the stream of a file send that is still open.
                this.closeFile();
            }
            base.Dispose(disposing);
        }

        #endregion
    }
}
