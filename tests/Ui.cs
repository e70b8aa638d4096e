/*
 * Ui owns a window thread that every test reaches through Invoke. Emulator drives the shown
 * InstAstmEmul window by control name. LisPeer plays the host side over a loopback TCP socket.
 * Frame builds checksummed ASTM frames for replies and expected output. Test parallelization is
 * switched off for the assembly because all tests share that one window thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using EmulInstAstm;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One window thread for all tests; Run executes on it and waits.
    /// </summary>
    static class Ui
    {
        private static readonly Control Anchor = Start();

        private static Control Start()
        {
            Control anchor = null;
            var ready = new ManualResetEvent(false);
            new Thread(() =>
            {
                anchor = new Control();
                anchor.CreateControl();
                // Reading Handle forces the window handle to exist on this thread; Invoke needs a
                // handle and runs delegates on the thread that made it.
                IntPtr handle = anchor.Handle;
                ready.Set();
                // A message loop with no form keeps serving Invoke calls; the background flag lets
                // the process exit past it.
                Application.Run();
            }) { IsBackground = true }.Start();
            ready.WaitOne();
            return anchor;
        }

        /// <summary>
        /// Invoke blocks until the delegate has run on the window thread and passes its exceptions
        /// back to the caller.
        /// </summary>
        public static T Run<T>(Func<T> func) => (T)Anchor.Invoke(func);

        public static void Run(Action action) => Anchor.Invoke(action);

        /// <summary>
        /// Polls condition on the window thread every 50 ms. A condition that is already true
        /// returns at once, and the check fails the test once ms milliseconds pass.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int ms = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!Run(condition))
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }

        public static string Frame(int frameNo, string text, char end = '\x03')
        {
            string body = frameNo + text + end;
            // The checksum is the sum of the bytes from the frame number through the end
            // character, mod 256, as two upper-case hex digits. For frame 1 of H|\^& and CR, that
            // is 485 mod 256 = 229, written E5.
            return "\x02" + body + (Encoding.ASCII.GetBytes(body).Sum(b => b) % 256).ToString("X2") + "\r\n";
        }
    }

    /// <summary>
    /// The emulator's main window, shown; its controls are found by name.
    /// </summary>
    class Emulator : IDisposable
    {
        public readonly InstAstmEmul Form = Ui.Run(() => { var form = new InstAstmEmul(); form.Show(); return form; });

        public Emulator()
        {
            Ui.WaitFor(() => Find<ComboBox>("cb_RawHandler").Items.Count > 0);
        }

        /// <summary>
        /// Searches all nested controls and takes the first match; a missing name throws. Call it
        /// on the window thread.
        /// </summary>
        public T Find<T>(string name) where T : Control => (T)Form.Controls.Find(name, true)[0];

        public string this[string name]
        {
            get { return Ui.Run(() => Find<Control>(name).Text); }
            set { Ui.Run(() => Find<Control>(name).Text = value); }
        }

        public void Click(string name) => Ui.Run(() => Find<Button>(name).PerformClick());

        public void Check(string name) => Ui.Run(() => Find<RadioButton>(name).Checked = true);

        /// <summary>
        /// Reads the form's private ErrorProvider field err by reflection; GetError gives an empty
        /// string for a control with no error set.
        /// </summary>
        public string Error(string name) => Ui.Run(() => ((ErrorProvider)typeof(InstAstmEmul).GetField("err", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form)).GetError(Find<Control>(name)));

        public void WaitText(string name, string text, int ms = 10000) => Ui.WaitFor(() => Find<Control>(name).Text == text, ms);

        /// <summary>
        /// Clicks Browse, picks the file in the open dialog and waits for the click handler to end;
        /// where a further box opens first, or it does not end within 5 s, closes what is open and fails with its text.
        /// </summary>
        public void Browse(string button, string file)
        {
            // BeginInvoke queues the click and returns, because the handler blocks in the dialog's
            // modal loop and a blocking Invoke would not come back.
            IAsyncResult click = Ui.Run(() => Form.BeginInvoke(new Action(() => Find<Button>(button).PerformClick())));
            Form dialog = null;
            Ui.WaitFor(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form)) != null);
            Ui.Run(() =>
            {
                // The path goes into the combo box that sits level with the File name: label.
                int top = dialog.Controls.OfType<Label>().First(l => l.Text == "File name:").Top;
                dialog.Controls.OfType<ComboBox>().First(c => c.Top == top).Text = file;
                // Open is also clicked through BeginInvoke, so a box it raises cannot block this
                // call.
                Form.BeginInvoke(new Action(() => dialog.Controls.OfType<Button>().First(b => b.Text == "Open").PerformClick()));
            });
            DateTime end = DateTime.Now.AddSeconds(5);
            // Stops when the handler has ended, after 5 s, or once a third form is open.
            while (!click.IsCompleted && DateTime.Now < end && Ui.Run(() => Application.OpenForms.Count < 3))
                Thread.Sleep(50);
            if (click.IsCompleted)
                return;
            string shown = Ui.Run(() =>
            {
                // Newest forms come first; closing them unwinds their modal loops so the failure
                // can be raised.
                Form[] open = Application.OpenForms.Cast<Form>().Where(f => f != Form).Reverse().ToArray();
                string texts = string.Join(" | ", open.SelectMany(f => new[] { f.Text }.Concat(f.Controls.Cast<Control>().Select(c => c.Text))).Where(t => t != ""));
                foreach (Form f in open)
                    f.Close();
                return texts;
            });
            Assert.Fail("the open dialog did not take " + file + "; shown: " + shown);
        }

        public void ConnectSocket(LisPeer peer, string host = "127.0.0.1")
        {
            Check("rb_ClientSocket");
            this["tb_URL"] = host;
            this["tb_Port"] = peer.Port.ToString();
            Click("btn_SocketConnect");
            WaitText("lbl_SocketStatus", "Connected");
        }

        public void Start(string mode, string startId, string endId, string sidSegment = "O")
        {
            Check(mode);
            this["tb_StartId"] = startId;
            this["tb_EndId"] = endId;
            this["ntb_Delay"] = "20";
            Ui.Run(() => Find<ComboBox>("cb_SidSegment").SelectedItem = sidSegment);
            Click("btn_Start");
        }

        public static string Sample(string name) => System.IO.Path.GetFullPath("../../../../001_EmulInstAstm/samples/" + name);

        public void Dispose() => Ui.Run(() => Form.Close());
    }

    /// <summary>
    /// A LIS on a loopback port that ACKs every ENQ and frame, keeps each message's text, and
    /// answers a message with Reply's frames where Reply is set.
    /// </summary>
    class LisPeer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which the constructor reads back.
        /// </summary>
        private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly StringBuilder m_received = new StringBuilder();
        private Socket m_socket;
        public readonly int Port;
        public readonly List<string> Messages = new List<string>();
        public Func<string, string> Reply;

        public LisPeer()
        {
            m_listener.Start();
            Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Received { get { lock (this) return m_received.ToString(); } }

        private void Serve()
        {
            // A failed accept or receive, as when Dispose stops the listener or Reset closes the
            // socket, ends this thread for good.
            try
            {
                while (true)
                {
                    m_socket = m_listener.AcceptSocket();
                    byte[] buffer = new byte[4096];
                    int length;
                    while ((length = m_socket.Receive(buffer)) > 0)
                    {
                        // Code page 28591 is ISO-8859-1, which maps each byte to the character of
                        // the same value.
                        foreach (char c in Encoding.GetEncoding(28591).GetString(buffer, 0, length))
                        {
                            lock (this)
                                m_received.Append(c);
                            // Each frame ends in CR LF, so ACKing every LF ACKs every frame
                            // whatever its checksum; raw lines ending in LF get an ACK too.
                            if (c == '\x05' || c == '\n')
                                Send("\x06");
                            if (c == '\x04')
                                EndOfMessage();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void EndOfMessage()
        {
            // The transfer runs from the last ENQ. The regex joins each frame's body between the
            // STX and digit and the ETX or ETB, so a record split over ETB frames comes back whole
            // and without checksums.
            string transfer = Received.Substring(Received.LastIndexOf('\x05'));
            string text = string.Concat(Regex.Matches(transfer, "\x02[0-7](.*?)[\x03\x17]").Cast<Match>().Select(m => m.Groups[1].Value));
            lock (this)
                Messages.Add(text);
            string reply = Reply?.Invoke(text);
            if (reply != null)
                Send(reply);
        }

        public void Send(string data) => m_socket.Send(Encoding.ASCII.GetBytes(data));

        public void Reset()
        {
            // Linger on with a timeout of 0 makes Close reset the connection instead of shutting
            // it down in order.
            m_socket.LingerState = new LingerOption(true, 0);
            m_socket.Close();
        }

        public string[] Take(int count)
        {
            // Returns every message so far, which can be more than count, so callers index from
            // the peer's first message.
            Ui.WaitFor(() => { lock (this) return Messages.Count >= count; }, 20000);
            lock (this)
                return Messages.ToArray();
        }

        public void Dispose()
        {
            m_listener.Stop();
            // Closing the socket makes the blocked Receive throw, which ends the serving thread.
            m_socket?.Close();
        }
    }
}
