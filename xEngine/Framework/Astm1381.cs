using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace xEngine.Framework
{
    public enum eAstmControlChar : byte
    {
        STX = 0x02,
        ETX = 0x03,
        EOT = 0x04,
        ENQ = 0x05,
        ACK = 0x06,
        LF = 0x0A,
        CR = 0x0D,
        NAK = 0x15,
        ETB = 0x17
    }

    /// <summary>
    /// Setting NeutralAbort drops any transfer and leaves the link in Neutral. Waiting is the pause
    /// after a NAK to ENQ.
    /// </summary>
    public enum eAstmLinkState
    {
        Neutral,
        NeutralAbort,
        Establishing,
        Sending,
        Receiving,
        Waiting
    }

    public interface IAstm1381Callback
    {
        void OnAstmMessageSent(xAstmStorage storage_);
        void OnAstmMessageFail(xAstmStorage storage_);
        void OnAstmMessageReceived(xAstmStorage storage_);
        ILogger ProvideLogger();
        string ProvideModuleName();
        void SendToDevice(eAstmControlChar val);
        void SendToDevice(Guid frameUid_, PacketBuffer pb_);
    }

    /// <summary>
    /// The ASTM E1381 link layer: queued messages go out framed, one record a frame, each frame
    /// awaiting ACK; received frames are checked and joined into a message. On contention it yields,
    /// as an instrument does, and sends once the other side's message is in.
    /// </summary>
    public class xAstm1381Impl
    {
        private const int MaxFrameText = 240;
        private const int ReplyTimeout = 15000;
        private const int EnqRetryWait = 10000;
        private const int MaxFrameFailures = 6;

        private readonly object m_lock = new object();
        private readonly Queue<xAstmStorage> m_queue = new Queue<xAstmStorage>();
        private IAstm1381Callback m_callback;
        private ILogger m_log;
        private eAstmLinkState m_state = eAstmLinkState.Neutral;
        private Timer m_timer;
        private int m_timerGeneration;

        private List<PacketBuffer> m_frames;
        private int m_frameIndex;
        private int m_failures;

        private readonly List<byte> m_frame = new List<byte>();
        private readonly StringBuilder m_text = new StringBuilder();
        private int m_expectedFrameNo;
        private int m_lastFrameNo;

        public void Initialize(IAstm1381Callback callback)
        {
            m_callback = callback;
            m_log = callback.ProvideLogger();
        }

        public eAstmLinkState AstmLinkState
        {
            get { return m_state; }
            set
            {
                lock (m_lock)
                {
                    m_state = value == eAstmLinkState.NeutralAbort ? eAstmLinkState.Neutral : value;
                    m_frames = null;
                    m_frame.Clear();
                    ArmTimer(Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Queues a copy of the message as it is now; an idle link starts sending at once.
        /// </summary>
        public void QueMessageToDevice(xAstmStorage storage_)
        {
            var copy = new xAstmStorage();
            copy.Deserialize(storage_.Serialize(new PacketBuffer()), true);
            lock (m_lock)
            {
                m_queue.Enqueue(copy);
                if (m_state == eAstmLinkState.Neutral)
                    StartSend();
            }
        }

        public void HandleNewData(PacketBuffer pb_)
        {
            lock (m_lock)
            {
                foreach (byte b in pb_.GetRangeCopy(pb_.ReadPosition, pb_.Length - pb_.ReadPosition))
                    HandleByte(b);
                pb_.ReadPosition = pb_.Length;
            }
        }

        private void HandleByte(byte b)
        {
            if (m_state == eAstmLinkState.Receiving)
            {
                if (m_frame.Count > 0 || b == (byte)eAstmControlChar.STX)
                {
                    m_frame.Add(b);
                    if (b == (byte)eAstmControlChar.LF)
                        CheckFrame();
                }
                else if (b == (byte)eAstmControlChar.EOT)
                    EndReceive();
                return;
            }

            switch ((eAstmControlChar)b)
            {
                case eAstmControlChar.ENQ:
                    // Establishing here is contention: the instrument yields to the computer.
                    if (m_state == eAstmLinkState.Neutral || m_state == eAstmLinkState.Waiting || m_state == eAstmLinkState.Establishing)
                    {
                        m_state = eAstmLinkState.Receiving;
                        m_expectedFrameNo = 1;
                        m_lastFrameNo = -1;
                        m_text.Clear();
                        ArmTimer(Timeout.Infinite);
                        Send(eAstmControlChar.ACK);
                    }
                    break;
                case eAstmControlChar.ACK:
                    if (m_state == eAstmLinkState.Establishing)
                    {
                        m_frames = BuildFrames(m_queue.Peek());
                        m_frameIndex = 0;
                        m_failures = 0;
                        m_state = eAstmLinkState.Sending;
                        SendFrame();
                    }
                    else if (m_state == eAstmLinkState.Sending)
                        NextFrame();
                    break;
                case eAstmControlChar.EOT:
                    // EOT in place of ACK asks the sender to stop soon; the frame counts as ACKed.
                    if (m_state == eAstmLinkState.Sending)
                        NextFrame();
                    break;
                case eAstmControlChar.NAK:
                    if (m_state == eAstmLinkState.Establishing)
                    {
                        m_state = eAstmLinkState.Waiting;
                        ArmTimer(EnqRetryWait);
                    }
                    else if (m_state == eAstmLinkState.Sending)
                    {
                        if (++m_failures == MaxFrameFailures)
                            Finish(false);
                        else
                            SendFrame();
                    }
                    break;
            }
        }

        private void StartSend()
        {
            m_state = eAstmLinkState.Establishing;
            Send(eAstmControlChar.ENQ);
            ArmTimer(ReplyTimeout);
        }

        private void SendFrame()
        {
            m_callback.SendToDevice(Guid.NewGuid(), m_frames[m_frameIndex]);
            ArmTimer(ReplyTimeout);
        }

        private void NextFrame()
        {
            m_failures = 0;
            if (++m_frameIndex < m_frames.Count)
                SendFrame();
            else
                Finish(true);
        }

        /// <summary>
        /// Ends the transfer of the message at the head of the queue with EOT, then starts the next.
        /// </summary>
        private void Finish(bool sent)
        {
            Send(eAstmControlChar.EOT);
            ArmTimer(Timeout.Infinite);
            m_state = eAstmLinkState.Neutral;
            m_frames = null;
            xAstmStorage message = m_queue.Dequeue();
            if (sent)
                m_callback.OnAstmMessageSent(message);
            else
            {
                m_log?.Error(m_callback.ProvideModuleName() + ": ASTM message not sent");
                m_callback.OnAstmMessageFail(message);
            }
            if (m_queue.Count > 0 && m_state == eAstmLinkState.Neutral)
                StartSend();
        }

        /// <summary>
        /// Checks a frame from STX to LF: a good one is ACKed and its text kept, a repeat of the last
        /// one ACKed and dropped, and one with a bad checksum or frame number NAKed.
        /// </summary>
        private void CheckFrame()
        {
            byte[] f = m_frame.ToArray();
            m_frame.Clear();
            int n = f.Length;
            bool good = n >= 7 && f[n - 2] == (byte)eAstmControlChar.CR
                && (f[n - 5] == (byte)eAstmControlChar.ETX || f[n - 5] == (byte)eAstmControlChar.ETB);
            if (good)
                good = xAstmStorage.Latin1.GetString(f, n - 4, 2) == Checksum(f, 1, n - 5);
            int frameNo = good ? f[1] - '0' : -1;
            if (good && frameNo == m_expectedFrameNo)
            {
                m_text.Append(xAstmStorage.Latin1.GetString(f, 2, n - 7));
                m_lastFrameNo = frameNo;
                m_expectedFrameNo = (frameNo + 1) % 8;
                Send(eAstmControlChar.ACK);
            }
            else if (good && frameNo == m_lastFrameNo)
                Send(eAstmControlChar.ACK);
            else
                Send(eAstmControlChar.NAK);
        }

        private void EndReceive()
        {
            m_state = eAstmLinkState.Neutral;
            var message = new xAstmStorage();
            message.Deserialize(new PacketBuffer(xAstmStorage.Latin1.GetBytes(m_text.ToString()), false), true);
            m_callback.OnAstmMessageReceived(message);
            if (m_queue.Count > 0 && m_state == eAstmLinkState.Neutral)
                StartSend();
        }

        /// <summary>
        /// Frames of one record each, numbered 1 to 7 then 0; a record over MaxFrameText characters
        /// goes on in ETB frames and ends in an ETX frame.
        /// </summary>
        private static List<PacketBuffer> BuildFrames(xAstmStorage message)
        {
            var frames = new List<PacketBuffer>();
            PacketBuffer pb = message.Serialize(new PacketBuffer());
            string text = xAstmStorage.Latin1.GetString(pb.GetRangeCopy(0, pb.Length));
            int frameNo = 1;
            foreach (string record in text.Split(new[] { '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string rest = record + "\r";
                while (rest.Length > 0)
                {
                    bool last = rest.Length <= MaxFrameText;
                    string body = frameNo + rest.Substring(0, last ? rest.Length : MaxFrameText)
                        + (char)(last ? eAstmControlChar.ETX : eAstmControlChar.ETB);
                    byte[] bytes = xAstmStorage.Latin1.GetBytes(body);
                    byte[] frame = xAstmStorage.Latin1.GetBytes((char)eAstmControlChar.STX + body + Checksum(bytes, 0, bytes.Length) + "\r\n");
                    frames.Add(new PacketBuffer(frame, false));
                    rest = last ? "" : rest.Substring(MaxFrameText);
                    frameNo = (frameNo + 1) % 8;
                }
            }
            return frames;
        }

        /// <summary>
        /// The sum of the bytes from the frame number through ETX or ETB, modulo 256, as two hex digits.
        /// </summary>
        private static string Checksum(byte[] data, int offset, int count)
        {
            int sum = 0;
            for (int i = offset; i < offset + count; i++)
                sum += data[i];
            return (sum % 256).ToString("X2");
        }

        private void Send(eAstmControlChar val)
        {
            m_callback.SendToDevice(val);
        }

        /// <summary>
        /// Each arming replaces the last, so a timer that fires late for an older state does nothing.
        /// </summary>
        private void ArmTimer(int ms)
        {
            int generation = ++m_timerGeneration;
            m_timer?.Dispose();
            m_timer = ms == Timeout.Infinite ? null : new Timer(_ => OnTimer(generation), null, ms, Timeout.Infinite);
        }

        /// <summary>
        /// No reply in time ends the transfer with EOT; the pause after a NAK to ENQ ends with ENQ.
        /// </summary>
        private void OnTimer(int generation)
        {
            lock (m_lock)
            {
                if (generation != m_timerGeneration)
                    return;
                if (m_state == eAstmLinkState.Establishing || m_state == eAstmLinkState.Sending)
                    Finish(false);
                else if (m_state == eAstmLinkState.Waiting)
                    StartSend();
            }
        }
    }
}
