/*
 * Exercises the emulator's socket client against a LisPeer on a loopback port. The tests cover
 * field validation, connecting by address and by host name, and failure states. They also cover
 * results runs that stamp each id, queries the peer answers, raw Status Plus output and HL7
 * replies. Each test opens a fresh Emulator and LisPeer and disposes of both.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    public class EmulatorSocketTests
    {
        [Fact]
        public void ConnectMarksEmptyFieldsThenConnectsByIpAndByNameAndDisconnects()
        {
            using (var emu = new Emulator())
            using (var peer = new LisPeer())
            {
                emu.Check("rb_ClientSocket");
                emu.Click("btn_SocketConnect");
                Assert.Equal("You must specify an IP or URL", emu.Error("tb_URL"));
                Assert.Equal("You must specify a port", emu.Error("tb_Port"));

                emu.ConnectSocket(peer);
                Assert.True(Ui.Run(() => emu.Find<GroupBox>("gb_AstmParams").Visible));
                Assert.Equal("", emu.Error("tb_URL"));
                emu.Click("btn_SocketDisconnect");
                emu.WaitText("lbl_SocketStatus", "Closed");

                // A host name must also reach the loopback peer; ConnectSocket fails the test
                // unless the status reaches Connected.
                emu.ConnectSocket(peer, "localhost");
            }
        }

        [Fact]
        public void SocketErrorsShowTheirNameAndThenARunIsOnlyLoggedAndEndsDone()
        {
            // Binding port 0 lets the system pick a free port, and stopping the listener leaves
            // nothing on it, so the connect below is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using (var emu = new Emulator())
            using (var peer = new LisPeer())
            {
                emu.Check("rb_ClientSocket");
                emu["tb_URL"] = "127.0.0.1";
                emu["tb_Port"] = port.ToString();
                emu.Click("btn_SocketConnect");
                emu.WaitText("lbl_SocketStatus", "ConnectFailed", 30000);

                emu.ConnectSocket(peer);
                // Reset closes the peer's side with a reset, which the emulator reports as a
                // failed read.
                peer.Reset();
                emu.WaitText("lbl_SocketStatus", "ReadFailed");
                emu.Browse("btn_ResultBrowse", Emulator.Sample("result.txt"));
                emu.Start("rb_ResultsOnly", "S1", "S1");
                emu.WaitText("tb_CurrentOrderId", "Done");
                // The run must log its transmitted <E> as the last entry, with nothing received
                // after it, and still end at Done.
                Assert.EndsWith("[TX]:<E>\n", emu["rtb_Output"]);
                emu.Check("rb_Raw");
                // Clearing the box makes the wait below see the second run's Done, not the first
                // run's.
                emu["tb_CurrentOrderId"] = "";
                emu.Start("rb_ResultsOnly", "S2", "S2");
                emu.WaitText("tb_CurrentOrderId", "Done");
            }
        }

        [Fact]
        public void StartMarksEachEmptyField()
        {
            using (var emu = new Emulator())
            using (var peer = new LisPeer())
            {
                emu.ConnectSocket(peer);
                emu.Click("btn_Start");
                Assert.Equal("You must select a Query File", emu.Error("tb_QueryFile"));
                Assert.Equal("You must select a Result File", emu.Error("tb_ResultFile"));
                Assert.Equal("You must select starting id", emu.Error("tb_StartId"));
                Assert.Equal("You must select ending id", emu.Error("tb_EndId"));
                Assert.Equal("Please set a Delay time (in ms)", emu.Error("ntb_Delay"));
            }
        }

        [Theory]
        [InlineData("O", "O|1|S100|", "O|1|S101|", "O|1|S102|")]
        [InlineData("P", "P|1|S100\r", "P|1|S101\r", "P|1|S102\r")]
        public void ResultsOnlyStampsEachIdInTurnThenShowsDoneAndStartsAgainAtTheStartId(string segment, params string[] stamped)
        {
            using (var emu = new Emulator())
            using (var peer = new LisPeer())
            {
                emu.ConnectSocket(peer);
                emu.Browse("btn_ResultBrowse", Emulator.Sample("result.txt"));
                // With segment P the id goes into the patient record instead of the order record,
                // as the second InlineData row expects.
                emu.Start("rb_ResultsOnly", "S100", "S102", segment);
                emu.WaitText("tb_CurrentOrderId", "Done", 20000);

                string[] messages = peer.Take(3);
                Assert.Equal(3, messages.Length);
                // Message i carries the i-th id, so the ids go out in rising order: S100, S101,
                // S102.
                for (int i = 0; i < 3; i++)
                    Assert.Contains(stamped[i], messages[i]);
                Assert.StartsWith("H|\\^&|||Analyser^1|||||||P|1\r", messages[0]);
                string log = emu["rtb_Output"];
                // In caret notation 0x05, 0x06 and 0x02 are ^E, ^F and ^B, which match the ENQ
                // sent, the ACK the peer returns and the STX that opens frame 1.
                Assert.Contains("[TX]:<E>", log);
                Assert.Contains("[RX]:<F>", log);
                Assert.Contains("[TX]:<B>1H|\\^&", log);

                emu.Start("rb_ResultsOnly", "T08", "T10", segment);
                // Messages keeps every message of the connection, so this waits for the second
                // run's three messages on top of the first run's three.
                peer.Take(6);
                emu.WaitText("tb_CurrentOrderId", "Done", 20000);
                // The pause lets any message beyond the expected six arrive before the count is
                // checked; T08 to T10 then shows the number counting up at a fixed two-digit
                // width.
                Thread.Sleep(300);
                messages = peer.Take(6);
                Assert.Equal(6, messages.Length);
                Assert.Contains("|T08", messages[3]);
                Assert.Contains("|T09", messages[4]);
                Assert.Contains("|T10", messages[5]);
            }
        }

        [Theory]
        [InlineData("rb_QueryOnly", "Q|1|^A1|", "Q|1|^A2|")]
        [InlineData("rb_QueryThenResult", "Q|1|^A1|", "O|1|A1|", "Q|1|^A2|", "O|1|A2|")]
        public void QueriesCarryEachIdAndWaitForTheHostsReply(string mode, params string[] expected)
        {
            using (var emu = new Emulator())
            using (var peer = new LisPeer())
            {
                // Answers each query with ENQ, four frames and EOT, and the order record carries
                // the queried id. For Q|1|^A1||ALL, splitting on ^ gives A1||ALL as the fourth
                // piece, and splitting that on | gives A1. Any other message gets no reply.
                peer.Reply = text => text.StartsWith("H|\\^&|||Analyser^1|||||||P|1\rQ")
                    ? "\x05" + Ui.Frame(1, "H|\\^&\r") + Ui.Frame(2, "P|1\r") + Ui.Frame(3, "O|1|" + text.Split('^')[3].Split('|')[0] + "\r") + Ui.Frame(4, "L|1|N\r") + "\x04"
                    : null;
                emu.ConnectSocket(peer);
                emu.Browse("btn_QueryBrowse", Emulator.Sample("query.txt"));
                emu.Browse("btn_ResultBrowse", Emulator.Sample("result.txt"));
                emu.Start(mode, "A1", "A2");
                emu.WaitText("tb_CurrentOrderId", "Done", 20000);

                // In query-then-result mode each id gives a query and then a result, so four
                // messages arrive in the listed order.
                string[] messages = peer.Take(expected.Length);
                Assert.Equal(expected.Length, messages.Length);
                for (int i = 0; i < expected.Length; i++)
                    Assert.Contains(expected[i], messages[i]);
            }
        }

        [Fact]
        public void RawStatusPlusSendsTheResultTextUnframedWithTheId()
        {
            using (var emu = new Emulator())
            using (var peer = new LisPeer())
            {
                emu.ConnectSocket(peer);
                emu.Check("rb_Raw");
                Assert.Equal("Status Plus", emu["cb_RawHandler"]);
                emu.Browse("btn_ResultBrowse", Emulator.Sample("status.txt"));
                emu.Start("rb_ResultsOnly", "S000001", "S000001");
                emu.WaitText("tb_CurrentOrderId", "Done", 20000);

                // Received holds every byte the peer got, so the equality also shows that no ENQ
                // or frame went out in raw mode.
                Ui.WaitFor(() => peer.Received.Length > 0);
                Assert.Equal("M 0000000000PN0000000000001   0S000001000\r\n", peer.Received);
            }
        }

        [Fact]
        public void Hl7RepliesAreParsedWithOrWithoutAnMsaSegment()
        {
            using (var emu = new Emulator())
            using (var peer = new LisPeer())
            {
                emu.Check("rb_HL7");
                emu.ConnectSocket(peer);
                foreach (string reply in new[] { "\vMSH|^~\\&|LIS||EMU||20261214||ACK|1|P|2.5\rMSA|AE|1\r\x1c\r", "\x06" })
                {
                    // Clearing the label first means each wait sees the status set by this reply,
                    // not the one before it.
                    emu["lbl_SocketStatus"] = "";
                    peer.Send(reply);
                    emu.WaitText("lbl_SocketStatus", "Data Received");
                }
                // After the pause the status must still read Data Received, so nothing changed it
                // after the second reply.
                Thread.Sleep(300);
                Assert.Equal("Data Received", emu["lbl_SocketStatus"]);
            }
        }
    }
}
