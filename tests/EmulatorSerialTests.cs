/*
 * Drives the emulator's serial client through one scripted session against a LisPeer. It checks
 * the port validation message, an open that fails on a missing device, and a connect. It then runs
 * two ids as results, which the peer records, and ends with a disconnect and a second connect on
 * the same port. socat is killed in finally whatever the outcome.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs over a pseudo-terminal that socat ties to the test's LIS; needs the modem-line stand-in
    /// in LD_PRELOAD, as the README's test command sets it.
    /// </summary>
    public class EmulatorSerialTests
    {
        [Fact]
        public void SerialConnectErrorsThenSendsResultsDisconnectsAndConnectsAgain()
        {
            using (var emu = new Emulator())
            using (var peer = new LisPeer())
            {
                string tty = "/tmp/emul-tty-" + peer.Port;
                // raw with echo=0 passes bytes through the terminal unchanged and does not echo
                // them back to the emulator.
                var socat = Process.Start("socat", "pty,link=" + tty + ",raw,echo=0 tcp:127.0.0.1:" + peer.Port);
                try
                {
                    emu.Check("rb_ClientSerial");
                    emu.Click("btn_Connect");
                    Assert.Equal("You must make a selection", emu.Error("cb_Port"));
                    Assert.Equal("", emu.Error("cb_Baud"));

                    SelectPort(emu, "/tmp/no-such-tty");
                    emu.Click("btn_Connect");
                    Assert.Equal("Serial Data - Not Connected", emu["gb_SerialData"]);
                    Assert.Equal("No such file or directory", emu["lbl_ComErrors"]);

                    // socat makes the link asynchronously; choosing it before it exists would give
                    // the same missing-file error as above.
                    Ui.WaitFor(() => File.Exists(tty));
                    SelectPort(emu, tty);
                    emu.Click("btn_Connect");
                    Assert.Equal("Serial Data - Connected", emu["gb_SerialData"]);
                    Assert.True(Ui.Run(() => emu.Find<Button>("btn_Start").Enabled));

                    emu.Browse("btn_ResultBrowse", Emulator.Sample("result.txt"));
                    emu.Start("rb_ResultsOnly", "S1", "S2");
                    emu.WaitText("tb_CurrentOrderId", "Done", 20000);
                    // Take waits for at least two messages and returns them in the order the
                    // emulator sent them.
                    string[] messages = peer.Take(2);
                    Assert.Contains("O|1|S1|", messages[0]);
                    Assert.Contains("O|1|S2|", messages[1]);
                    Assert.Contains("[RX]:<F>", emu["rtb_Output"]);

                    emu.Click("btn_Disconnect");
                    Assert.Equal("Serial Data - Closed", emu["gb_SerialData"]);
                    Assert.True(Ui.Run(() => emu.Find<Button>("btn_Connect").Enabled && !emu.Find<Button>("btn_Start").Enabled));

                    emu.Click("btn_Connect");
                    Assert.Equal("Serial Data - Connected", emu["gb_SerialData"]);
                    Assert.True(Ui.Run(() => emu.Find<Button>("btn_Start").Enabled));
                    emu.Click("btn_Disconnect");
                }
                finally
                {
                    socat.Kill();
                }
            }
        }

        /// <summary>
        /// The path is added to cb_Port's items so that it can be selected; this runs on the window
        /// thread through Ui.Run.
        /// </summary>
        private static void SelectPort(Emulator emu, string port) => Ui.Run(() =>
        {
            var ports = emu.Find<ComboBox>("cb_Port");
            ports.Items.Add(port);
            ports.SelectedItem = port;
        });
    }
}
