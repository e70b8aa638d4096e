// Stand-in for the laboratory information system (LIS) that the emulator talks to: it listens on
// 127.0.0.1 at the port given, speaks ASTM E1381 as the computer side, prints each message it
// receives record by record and any bytes that come outside a transfer, and answers a query with
// an order message for the specimen id asked for.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using xEngine.Framework;

namespace LisHost
{
    class Program : IAstm1381Callback, IProvideLoggerContext
    {
        private readonly xAstm1381Impl m_link = new xAstm1381Impl();
        private NetworkStream m_stream;

        static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("LIS host listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                    new Program().Serve(client);
            }
        }

        private void Serve(TcpClient client)
        {
            Console.WriteLine("Connected: " + client.Client.RemoteEndPoint);
            m_stream = client.GetStream();
            m_link.Initialize(this);
            byte[] buffer = new byte[4096];
            int length;
            try
            {
                while ((length = m_stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (m_link.AstmLinkState == eAstmLinkState.Neutral && buffer[0] != (byte)eAstmControlChar.ENQ)
                        Console.WriteLine("Outside a transfer: " + Encoding.ASCII.GetString(buffer, 0, length));
                    else
                        m_link.HandleNewData(new PacketBuffer(buffer, 0, length, true));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            m_link.AstmLinkState = eAstmLinkState.NeutralAbort;
            Console.WriteLine("Closed");
        }

        public void OnAstmMessageReceived(xAstmStorage storage_)
        {
            PacketBuffer pb = storage_.Serialize(new PacketBuffer());
            Console.WriteLine("Message received:");
            foreach (string record in Encoding.ASCII.GetString(pb.GetRangeCopy(0, pb.Length)).Split(new[] { '\r' }, StringSplitOptions.RemoveEmptyEntries))
                Console.WriteLine("  " + record);

            if (storage_.Header == null || storage_.Header.Queries.Count == 0)
                return;
            string specimenId = storage_.Header.Queries[0].f03_StartingRangeId.c02_SpecimenId;
            var order = new xAstmStorage();
            byte[] text = Encoding.ASCII.GetBytes("H|\\^&|||LisHost|||||||P|1\rP|1\rO|1|" + specimenId + "||^^^GLU|R\rL|1|N\r");
            order.Deserialize(new PacketBuffer(text, false), true);
            Console.WriteLine("Answering with an order for " + specimenId);
            m_link.QueMessageToDevice(order);
        }

        public void OnAstmMessageSent(xAstmStorage storage_) => Console.WriteLine("Order sent");

        public void OnAstmMessageFail(xAstmStorage storage_) => Console.WriteLine("Order not sent");

        public ILogger ProvideLogger() => new Logger(this);

        public string ProvideModuleName() => "LisHost";

        public void SendToDevice(eAstmControlChar val) => Write(new[] { (byte)val });

        public void SendToDevice(Guid frameUid_, PacketBuffer pb_) => Write(pb_.GetRangeCopy(0, pb_.Length));

        private void Write(byte[] data)
        {
            try
            {
                m_stream.Write(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        public string CallerName => "LisHost";

        public string LogDirectory => "LisHost";

        public LL MaxLogLevel => LL.SYS;
    }
}
