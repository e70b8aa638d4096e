/*
 * Opens a serial port from named settings, reads it on a background thread and reports connecting,
 * data, sends, errors and closing through IClientSerialCallback. Connect must set up the port
 * before AsyncWrite or Disconnect is called. The m_closing flag, set by Disconnect, tells the read
 * thread to stop and to stay silent about the error that closing the port causes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using xEngine.Framework;

namespace xEngine.Connector.ClientSerial
{
    public interface IClientSerialCallback
    {
        void OnSerialError(eTransportError error, string message);
        void OnSerialConnected(ClientSerialParams serialParams);
        void OnSerialClosed();
        void OnDataReceived(byte[] data, int length);
        void OnPacketSent(Guid packetUid);
    }

    /// <summary>
    /// The settings of a serial port; parity and stop_bits are the names of System.IO.Ports' Parity
    /// and StopBits.
    /// </summary>
    public class ClientSerialParams
    {
        /// <summary>
        /// Maps the flow_control text to a Handshake; any other text makes the constructor throw
        /// KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, Handshake> FlowControls = new Dictionary<string, Handshake>
        {
            { "none", Handshake.None },
            { "xon-xoff", Handshake.XOnXOff },
            { "rts", Handshake.RequestToSend },
            { "rts-xon-xoff", Handshake.RequestToSendXOnXOff }
        };

        public string PortName { get; }
        public int BaudRate { get; }
        public int DataBits { get; }
        public Parity Parity { get; }
        public StopBits StopBits { get; }
        public Handshake Handshake { get; }

        public ClientSerialParams(xParamDictionary params_)
        {
            PortName = params_["port_name"];
            // int.Parse throws on a non-numeric value, so a bad setting fails here rather than at
            // Connect.
            BaudRate = int.Parse(params_["baud_rate"]);
            DataBits = int.Parse(params_["data_bits"]);
            // Enum.Parse wants the enum member names, such as Even or One, matched by case, and
            // throws on anything else.
            Parity = (Parity)Enum.Parse(typeof(Parity), params_["parity"]);
            StopBits = (StopBits)Enum.Parse(typeof(StopBits), params_["stop_bits"]);
            Handshake = FlowControls[params_["flow_control"]];
        }
    }

    /// <summary>
    /// A serial port that reads on a thread of its own, since Mono never raises DataReceived.
    /// </summary>
    public class ClientSerial
    {
        private readonly IClientSerialCallback m_callback;
        private SerialPort m_port;
        /// <summary>
        /// Volatile so the read thread sees the write made by Disconnect without a lock.
        /// </summary>
        private volatile bool m_closing;

        public ClientSerial(IClientSerialCallback callback)
        {
            m_callback = callback;
        }

        public void Connect(ClientSerialParams params_)
        {
            try
            {
                // Mono takes StopBits.None, which no line can use; the framework refuses it.
                if (params_.StopBits == StopBits.None)
                    throw new ArgumentOutOfRangeException(nameof(params_.StopBits), "StopBits None is not supported");
                m_port = new SerialPort(params_.PortName, params_.BaudRate, params_.Parity, params_.DataBits, params_.StopBits)
                {
                    Handshake = params_.Handshake,
                    ReadTimeout = 500
                };
                m_port.Open();
            }
            catch (Exception ex)
            {
                // A failed open is reported and no read thread starts; OnSerialConnected comes
                // only after Open succeeds.
                m_callback.OnSerialError(eTransportError.OpenFailed, ex.Message);
                return;
            }
            m_callback.OnSerialConnected(params_);
            // Background, so this thread never keeps the process alive.
            new Thread(Read) { IsBackground = true }.Start();
        }

        private void Read()
        {
            // One buffer is reused for every read, so each chunk is copied into its own array
            // before it is handed on.
            byte[] buffer = new byte[4096];
            while (!m_closing)
            {
                try
                {
                    int length = m_port.Read(buffer, 0, buffer.Length);
                    // A zero-byte read is treated as a hang-up and ends the loop through the error
                    // path below.
                    if (length == 0)
                        throw new IOException("The serial line was hung up");
                    byte[] data = new byte[length];
                    Array.Copy(buffer, data, length);
                    m_callback.OnDataReceived(data, length);
                }
                catch (TimeoutException)
                {
                }
                catch (Exception ex)
                {
                    // Closing the port makes the pending Read throw; m_closing keeps that from
                    // being reported as a read failure.
                    if (!m_closing)
                        m_callback.OnSerialError(eTransportError.ReadFailed, ex.Message);
                    return;
                }
            }
        }

        public void AsyncWrite(Guid packetUid, byte[] data)
        {
            try
            {
                // The write runs on the caller's thread, and OnPacketSent follows only after it
                // returns without error.
                m_port.Write(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                m_callback.OnSerialError(eTransportError.WriteFailed, ex.Message);
                return;
            }
            m_callback.OnPacketSent(packetUid);
        }

        /// <summary>
        /// Sends the buffer's bytes from 0 to Length, whatever its ReadPosition.
        /// </summary>
        public void AsyncWrite(Guid packetUid, PacketBuffer pb) => AsyncWrite(packetUid, pb.GetRangeCopy(0, pb.Length));

        public void Disconnect()
        {
            // The flag is set before Close so the read thread treats the exception that Close
            // causes as a normal stop.
            m_closing = true;
            m_port.Close();
            m_callback.OnSerialClosed();
        }
    }
}
