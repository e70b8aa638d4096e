/*
 * Connects a TCP client from named settings and reports through IClientSocketCallback, with each
 * step on a background thread from Start. The caller resolves the host with ResolveHost, unless
 * host_name is a literal IP, then calls Connect. Connect retries and, once connected, runs the
 * read loop on the same thread until the peer closes or a read fails. AsyncWrite and Disconnect
 * share m_stream, m_client and the m_closing flag with that loop. Errors pass through Error, which
 * logs them and unwraps the exceptions thrown by waiting on tasks.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using xEngine.Framework;

namespace xEngine.Connector.ClientSocket
{
    public interface IClientSocketCallback
    {
        void OnSocketError(eTransportError error, string message);
        void OnDnsQueryComplete(ClientSocketParams socketParams);
        void OnSocketConnected(ClientSocketParams socketParams);
        void OnSocketClosed();
        void OnDataReceived(byte[] data, int length);
        void OnPacketSent(Guid packetUid);
    }

    /// <summary>
    /// The settings of a client socket; times are in seconds. IpAddress stays null unless host_name
    /// is a literal IP, until ResolveHost sets it.
    /// </summary>
    public class ClientSocketParams
    {
        public string HostName { get; }
        public int PortNumber { get; }
        public int ConnectTryCount { get; }
        public int ConnectTryWait { get; }
        public int ConnectTimeout { get; }
        public int DnsTimeout { get; }
        public IPAddress IpAddress { get; set; }

        public ClientSocketParams(xParamDictionary params_)
        {
            HostName = params_["host_name"];
            PortNumber = Number(params_, "port_number");
            ConnectTryCount = Number(params_, "connect_try_count");
            ConnectTryWait = Number(params_, "connect_try_wait");
            ConnectTimeout = Number(params_, "connect_timeout");
            DnsTimeout = Number(params_, "dns_timeout");
            IPAddress.TryParse(HostName, out IPAddress address);
            IpAddress = address;
        }

        /// <summary>
        /// A missing or non-numeric setting reads as 0. A try count of 0 still gives one attempt,
        /// while timeouts of 0 make the waits give up at once unless the task has already finished.
        /// </summary>
        private static int Number(xParamDictionary params_, string key) => int.TryParse(params_[key], out int value) ? value : 0;
    }

    /// <summary>
    /// A TCP client that connects, reads and resolves on threads of its own and reports through
    /// its callback.
    /// </summary>
    public class ClientSocket
    {
        private readonly IClientSocketCallback m_callback;
        private readonly Logger m_log;
        private readonly object m_writeLock = new object();
        private TcpClient m_client;
        private NetworkStream m_stream;
        private volatile bool m_closing;

        public ClientSocket(IClientSocketCallback callback, Logger log)
        {
            m_callback = callback;
            m_log = log;
        }

        /// <summary>
        /// Looks the host name up, taking an IPv4 address first, then calls OnDnsQueryComplete.
        /// </summary>
        public void ResolveHost(ClientSocketParams params_)
        {
            Start(() =>
            {
                try
                {
                    var lookup = Dns.GetHostAddressesAsync(params_.HostName);
                    // The wait bounds the lookup at dns_timeout seconds; a failed lookup surfaces
                    // from Wait as an AggregateException, which Error unwraps.
                    if (!lookup.Wait(params_.DnsTimeout * 1000))
                        throw new TimeoutException("The host name lookup timed out");
                    // Takes the first IPv4 address, else the first address of any family; an empty
                    // result makes First throw, which is reported as DnsFailed.
                    params_.IpAddress = lookup.Result.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? lookup.Result.First();
                }
                catch (Exception ex)
                {
                    Error(eTransportError.DnsFailed, ex);
                    return;
                }
                m_callback.OnDnsQueryComplete(params_);
            });
        }

        /// <summary>
        /// Tries connect_try_count times, connect_try_wait apart, then reads until the peer closes
        /// or the connection fails.
        /// </summary>
        public void Connect(ClientSocketParams params_)
        {
            Start(() =>
            {
                Exception failure = null;
                // The loop ends early once a stream is set. With a try count of 3, a wait of 2 and
                // a timeout of 5, the worst case is three 5-second tries with two 2-second pauses,
                // 19 seconds, before ConnectFailed.
                for (int attempt = 0; attempt < Math.Max(1, params_.ConnectTryCount) && m_stream == null; attempt++)
                {
                    if (attempt > 0)
                        Thread.Sleep(params_.ConnectTryWait * 1000);
                    // IpAddress must be set by this point, either parsed from host_name or filled
                    // in by ResolveHost, and the client takes its address family.
                    var client = new TcpClient(params_.IpAddress.AddressFamily);
                    try
                    {
                        if (!client.ConnectAsync(params_.IpAddress, params_.PortNumber).Wait(params_.ConnectTimeout * 1000))
                            throw new TimeoutException("The connection timed out");
                        m_client = client;
                        m_stream = client.GetStream();
                    }
                    catch (Exception ex)
                    {
                        // A failed client is closed before the next try builds a fresh one, and
                        // only the last failure is reported.
                        client.Close();
                        failure = ex;
                    }
                }
                if (m_stream == null)
                {
                    Error(eTransportError.ConnectFailed, failure);
                    return;
                }
                m_callback.OnSocketConnected(params_);
                // The read loop runs on this connect thread, so the thread stays busy for the life
                // of the connection.
                Read();
            });
        }

        private void Read()
        {
            byte[] buffer = new byte[4096];
            try
            {
                int length;
                // Read returns 0 when the peer closes the connection, which ends the loop
                // normally.
                while ((length = m_stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    byte[] data = new byte[length];
                    Array.Copy(buffer, data, length);
                    m_callback.OnDataReceived(data, length);
                }
                // If Disconnect has not been called, a peer close closes the client here and
                // reports OnSocketClosed once; Disconnect reports the close itself.
                if (!m_closing)
                {
                    m_client.Close();
                    m_callback.OnSocketClosed();
                }
            }
            catch (Exception ex)
            {
                // Disconnect closing the client makes the pending Read throw; m_closing keeps that
                // out of the error reports.
                if (!m_closing)
                    Error(eTransportError.ReadFailed, ex);
            }
        }

        public void AsyncWrite(Guid packetUid, byte[] data)
        {
            try
            {
                // The lock keeps writes from several threads from interleaving their bytes on the
                // stream. A write before connecting fails on the null stream and is reported as
                // WriteFailed.
                lock (m_writeLock)
                    m_stream.Write(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                Error(eTransportError.WriteFailed, ex);
                return;
            }
            m_callback.OnPacketSent(packetUid);
        }

        public void AsyncWrite(Guid packetUid, PacketBuffer pb) => AsyncWrite(packetUid, pb.GetRangeCopy(0, pb.Length));

        public void Disconnect()
        {
            m_closing = true;
            m_client?.Close();
            m_callback.OnSocketClosed();
        }

        private void Error(eTransportError error, Exception ex)
        {
            // GetBaseException reaches the inner error inside the AggregateException that
            // Task.Wait throws, so the message names the real cause.
            string message = ex.GetBaseException().Message;
            m_log?.Error(error + ": " + message);
            m_callback.OnSocketError(error, message);
        }

        /// <summary>
        /// Background threads, so a blocked connect or read never keeps the process alive.
        /// </summary>
        private static void Start(ThreadStart proc) => new Thread(proc) { IsBackground = true }.Start();
    }
}
