/*
 * Tests xAstm1381Impl's ENQ, frame and EOT exchange by pairing it with an in-memory Peer. The Peer
 * collects every byte the link writes and feeds it replies as strings, so each step's output can
 * be checked exactly. The tests cover frame numbering, ETB splitting, retries, duplicate and bad
 * frames, contention and timeouts. The last tests check xAstmStorage parsing and writing,
 * xHL7Storage and Logger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using xEngine.Framework;
using Xunit;

namespace Tests
{
    public class LinkLayerTests
    {
        /// <summary>
        /// The other end of the link: what the link sends, and the messages it reports.
        /// </summary>
        private class Peer : IAstm1381Callback
        {
            /// <summary>
            /// The link writes here from timer threads as well as from the test thread, as the ENQ
            /// retry in the timing test shows, hence the locks.
            /// </summary>
            private readonly StringBuilder m_wire = new StringBuilder();
            public readonly xAstm1381Impl Link = new xAstm1381Impl();
            public readonly List<string> Sent = new List<string>(), Failed = new List<string>(), Received = new List<string>();

            public Peer()
            {
                Link.Initialize(this);
            }

            /// <summary>
            /// What the link sent since the last call.
            /// </summary>
            public string Take()
            {
                lock (m_wire)
                {
                    string wire = m_wire.ToString();
                    m_wire.Clear();
                    return wire;
                }
            }

            public void Reply(string data) => Link.HandleNewData(new PacketBuffer(Encoding.ASCII.GetBytes(data), false));

            public void OnAstmMessageSent(xAstmStorage storage_) => Sent.Add(Text(storage_));
            public void OnAstmMessageFail(xAstmStorage storage_) => Failed.Add(Text(storage_));
            public void OnAstmMessageReceived(xAstmStorage storage_) => Received.Add(Text(storage_));
            public ILogger ProvideLogger() => null;
            public string ProvideModuleName() => "test";
            public void SendToDevice(eAstmControlChar val) { lock (m_wire) m_wire.Append((char)val); }
            public void SendToDevice(Guid frameUid_, PacketBuffer pb_) { lock (m_wire) m_wire.Append(Encoding.ASCII.GetString(pb_.GetRangeCopy(0, pb_.Length))); }
        }

        private const string ENQ = "\x05", ACK = "\x06", NAK = "\x15", EOT = "\x04";

        private static xAstmStorage Message(string text)
        {
            var message = new xAstmStorage();
            message.Deserialize(new PacketBuffer(Encoding.ASCII.GetBytes(text), false), true);
            return message;
        }

        private static string Text(xAstmStorage storage)
        {
            PacketBuffer pb = storage.Serialize(new PacketBuffer());
            return Encoding.ASCII.GetString(pb.GetRangeCopy(0, pb.Length));
        }

        [Fact]
        public void SendsOneRecordAFrameEachAwaitingAckThenEot()
        {
            var peer = new Peer();
            xAstmStorage message = Message("H|\\^&\rP|1|PID7\rL|1|N\r");
            peer.Link.QueMessageToDevice(message);
            // The frame sent below still carries PID7, so the link must keep the message's text as
            // it was when queued.
            message.Header.Patients[0].f03_PracticeId = "changed after queuing";
            Assert.Equal(ENQ, peer.Take());

            peer.Reply(ACK);
            // Checksum E5: the bytes from 1 through ETX sum to 485, and 485 mod 256 is 229, which
            // is hex E5.
            Assert.Equal("\x02" + "1H|\\^&\r\x03" + "E5\r\n", peer.Take());
            peer.Reply(ACK);
            Assert.Equal(Ui.Frame(2, "P|1|PID7\r"), peer.Take());
            // An EOT in place of an ACK still gets the next frame, so the link takes it as an
            // acceptance.
            peer.Reply(EOT);
            Assert.Equal(Ui.Frame(3, "L|1|N\r"), peer.Take());
            Assert.Empty(peer.Sent);
            peer.Reply(ACK);
            Assert.Equal(EOT, peer.Take());
            Assert.Equal(new[] { "H|\\^&\rP|1|PID7\rL|1|N\r" }, peer.Sent);
        }

        [Fact]
        public void SplitsLongRecordsOverEtbFramesAndNumbersFramesOneToSevenThenZero()
        {
            var peer = new Peer();
            string comment = "C|1|" + new string('x', 300);
            peer.Link.QueMessageToDevice(Message("H|\\^&\r" + comment + "\rR|1\rR|2\rR|3\rR|4\rR|5\rR|6\rL|1|N\r"));
            // Drops the ENQ; the first ACK below answers it, and each further ACK answers the
            // previous frame.
            peer.Take();
            var frames = new List<string>();
            for (int i = 0; i < 10; i++)
            {
                peer.Reply(ACK);
                frames.Add(peer.Take());
            }
            // Character 1 of each frame is its number, the frame count mod 8. H gets 1, the
            // comment 2 and 3, R|1 to R|4 get 4 to 7, R|5 gets 0, and R|6 and L get 1 and 2.
            Assert.Equal("1234567012", string.Concat(frames.Select(f => f[1])));
            // The 304-character record puts its first 240 characters in an ETB frame with no CR;
            // the other 64 and the CR go in frame 3.
            Assert.Equal(Ui.Frame(2, comment.Substring(0, 240), '\x17'), frames[1]);
            Assert.Equal(Ui.Frame(3, comment.Substring(240) + "\r"), frames[2]);
            Assert.Equal(Ui.Frame(0, "R|5\r"), frames[7]);
            peer.Reply(ACK);
            Assert.Equal(EOT, peer.Take());
        }

        [Fact]
        public void NakedFrameGoesAgainAndTheSixthFailureEndsWithEot()
        {
            var peer = new Peer();
            peer.Link.QueMessageToDevice(Message("H|\\^&\rL|1|N\r"));
            peer.Link.QueMessageToDevice(Message("H|\\^&\rL|1|Y\r"));
            peer.Reply(ACK);
            // Substring(1) drops the ENQ written at queuing; the second message queued no ENQ of
            // its own.
            string frame = peer.Take().Substring(1);
            for (int i = 0; i < 5; i++)
            {
                peer.Reply(NAK);
                Assert.Equal(frame, peer.Take());
            }
            peer.Reply(NAK);
            // Once the first message fails, the link ends it with EOT and opens the queued second
            // message with a new ENQ.
            Assert.Equal(EOT + ENQ, peer.Take());
            Assert.Equal(new[] { "H|\\^&\rL|1|N\r" }, peer.Failed);
            Assert.Empty(peer.Sent);
        }

        [Fact]
        public void ReceivesFramesInAnyPiecesNaksBadOnesAndDropsARepeat()
        {
            var peer = new Peer();
            string good1 = Ui.Frame(1, "H|\\^&\r"), good2 = Ui.Frame(2, "Q|1|^S1||ALL\r");
            // Swaps the checksum for 00; the real one is 6F, since the body sums to 1135 and 1135
            // mod 256 is 111.
            string badChecksum = good2.Substring(0, good2.Length - 4) + "00\r\n";
            var wire = new StringBuilder();
            // Fed one character at a time: frame 1 twice, then frame 3 out of turn, then frame 2
            // with a bad checksum, then frames 2 and 3 good.
            foreach (char c in ENQ + good1 + good1 + Ui.Frame(3, "L|1|N\r") + badChecksum + good2 + Ui.Frame(3, "L|1|N\r") + EOT)
            {
                peer.Reply(c.ToString());
                wire.Append(peer.Take());
            }
            // The repeated frame 1 is ACKed but not kept, the early frame 3 and the bad frame 2
            // are NAKed, and the message holds each record once.
            Assert.Equal(ACK + ACK + ACK + NAK + NAK + ACK + ACK, wire.ToString());
            Assert.Equal(new[] { "H|\\^&\rQ|1|^S1||ALL\rL|1|N\r" }, peer.Received);
        }

        [Fact]
        public void YieldsOnContentionThenSendsAfterReceiving()
        {
            var peer = new Peer();
            peer.Link.QueMessageToDevice(Message("H|\\^&\rL|1|N\r"));
            Assert.Equal(ENQ, peer.Take());
            // Both sides bid at once; the link answers the other side's ENQ with ACK, lets it send
            // first, and bids for its own message after EOT.
            peer.Reply(ENQ);
            Assert.Equal(ACK, peer.Take());
            peer.Reply(Ui.Frame(1, "H|\\^&\r") + Ui.Frame(2, "L|1|N\r"));
            Assert.Equal(ACK + ACK, peer.Take());
            peer.Reply(EOT);
            Assert.Equal(ENQ, peer.Take());
            Assert.Single(peer.Received);
        }

        [Fact]
        public void NakToEnqRetriesAfterTenSecondsAndNoReplyEndsWithEotAfterFifteen()
        {
            var peer = new Peer();
            peer.Link.QueMessageToDevice(Message("H|\\^&\rL|1|N\r"));
            peer.Take();
            // A NAK to ENQ means wait and try again: nothing by 9 s, then a fresh ENQ by 10.5 s.
            peer.Reply(NAK);
            Thread.Sleep(9000);
            Assert.Equal("", peer.Take());
            Thread.Sleep(1500);
            Assert.Equal(ENQ, peer.Take());
            // With no reply to that ENQ, the link waits 15 s, then sends EOT and reports the
            // message as failed; the test takes about 26 s.
            Thread.Sleep(14000);
            Assert.Equal("", peer.Take());
            Thread.Sleep(1500);
            Assert.Equal(EOT, peer.Take());
            Assert.Single(peer.Failed);
        }

        [Fact]
        public void StorageReadsStampsAndWritesBackTheSampleFiles()
        {
            xAstmStorage query = Message(File.ReadAllText(Emulator.Sample("query.txt")));
            query.Header.Queries[0].f03_StartingRangeId.c02_SpecimenId = "S100";
            Assert.Equal("H|\\^&|||Analyser^1|||||||P|1\rQ|1|^S100||ALL||||||||O\rL|1|N\r", Text(query));

            // CRLF is cut to LF before parsing, yet the expected text has CR between records, so
            // the storage reads LF as a record end and writes CR.
            xAstmStorage result = Message(File.ReadAllText(Emulator.Sample("result.txt")).Replace("\r\n", "\n"));
            result.Header.Patients[0].Orders[0].f03_SpecimenIds[0] = "S7";
            result.Header.Patients[0].f03_PracticeId = "P7";
            Assert.Equal("H|\\^&|||Analyser^1|||||||P|1\rP|1|P7\rO|1|S7||^^^GLU|R\rR|1|^^^GLU|95|mg/dL||N||F\rL|1|N\r", Text(result));

            // The header sets its own delimiters: ! between fields, ~ between repeats, ` between
            // components and & as escape. So A~B holds two ids, P`Q gives Q as the second
            // component, and writing back keeps these delimiters.
            xAstmStorage other = Message("H!~`&!x\rP!1\rO!1!A~B\rQ!1!P`Q\r");
            Assert.Equal("B", other.Header.Patients[0].Orders[0].f03_SpecimenIds[1]);
            Assert.Equal("Q", other.Header.Queries[0].f03_StartingRangeId.c02_SpecimenId);
            other.Header.Patients[0].f03_PracticeId = "ID";
            Assert.Equal("H!~`&!x\rP!1!ID\rO!1!A~B\rQ!1!P`Q\r", Text(other));
        }

        [Fact]
        public void Hl7MessageGivesMsa1WithOrWithoutFraming()
        {
            var framed = new xHL7Storage();
            framed.Deserialize(new PacketBuffer(Encoding.ASCII.GetBytes("\vMSH#^~\\&#LIS\rMSA#AR#7\r\x1c\r"), false), true);
            Assert.Equal("AR", framed.Header.MSA_Segment.f01_AcknowledgementCode);

            var bare = new xHL7Storage();
            bare.Deserialize(new PacketBuffer(new byte[] { 6 }, false), true);
            // A lone ACK byte holds no MSA segment, yet the code reads as an empty string, not
            // null.
            Assert.Equal("", bare.Header.MSA_Segment.f01_AcknowledgementCode);
        }

        [Fact]
        public void LoggerAppendsErrorsToTheCallersFile()
        {
            var context = new Context();
            new Logger(context).Error("link failed");
            // LogDirectory names a folder that does not yet exist, so Logger must create it and
            // write a file named after CallerName.
            Assert.EndsWith("ERROR link failed" + Environment.NewLine, File.ReadAllText(Path.Combine(context.LogDirectory, "caller.log")));
        }

        private class Context : IProvideLoggerContext
        {
            public string CallerName => "caller";
            public string LogDirectory { get; } = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            public LL MaxLogLevel => LL.ERROR;
        }
    }
}
