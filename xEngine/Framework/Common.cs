using System;
using System.Collections.Generic;
using System.Threading;

namespace xEngine.Framework
{
    /// <summary>
    /// Named settings handed to the connectors, as text.
    /// </summary>
    public class xParamDictionary : Dictionary<string, string>
    {
    }

    /// <summary>
    /// The kinds of connector failure.
    /// </summary>
    public enum eTransportError
    {
        DnsFailed,
        ConnectFailed,
        OpenFailed,
        ReadFailed,
        WriteFailed
    }

    /// <summary>
    /// A growable byte buffer; ReadPosition is the next byte a reader takes.
    /// </summary>
    public class PacketBuffer
    {
        private byte[] m_data;
        private int m_length;

        public int Length => m_length;

        public int ReadPosition { get; set; }

        public PacketBuffer()
        {
            m_data = new byte[256];
        }

        public PacketBuffer(byte[] data, bool copy) : this(data, 0, data.Length, copy)
        {
        }

        /// <summary>
        /// Without copy the array itself is held where the bytes start at offset 0.
        /// </summary>
        public PacketBuffer(byte[] data, int offset, int length, bool copy)
        {
            if (copy || offset != 0)
            {
                m_data = new byte[length];
                Array.Copy(data, offset, m_data, 0, length);
            }
            else
                m_data = data;
            m_length = length;
        }

        public void Write(byte[] data, int length)
        {
            if (m_length + length > m_data.Length)
                Array.Resize(ref m_data, Math.Max(m_data.Length * 2, m_length + length));
            Array.Copy(data, 0, m_data, m_length, length);
            m_length += length;
        }

        public byte[] GetRangeCopy(int offset, int count)
        {
            byte[] range = new byte[count];
            Array.Copy(m_data, offset, range, 0, count);
            return range;
        }
    }

    public class ThreadProcImpl
    {
        private readonly ManualResetEvent m_exitEvent = new ManualResetEvent(false);

        /// <summary>
        /// Runs proc on a background thread, so that it ends with the program; proc returns once
        /// the exit event is set.
        /// </summary>
        public static ThreadProcImpl CreateThread(Action<ManualResetEvent> proc)
        {
            ThreadProcImpl impl = new ThreadProcImpl();
            new Thread(() => proc(impl.m_exitEvent)) { IsBackground = true }.Start();
            return impl;
        }
    }

    public static class ObjectExtensions
    {
        public static string OtoString(this object obj) => obj == null ? "" : obj.ToString();
    }
}
