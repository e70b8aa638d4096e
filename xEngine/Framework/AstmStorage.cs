using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace xEngine.Framework
{
    /// <summary>
    /// An ASTM E1394 message: its records in order, with the H > P > O and H > Q hierarchy over
    /// them. Records and fields that are not modelled pass through unchanged.
    /// </summary>
    public class xAstmStorage
    {
        internal static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private readonly List<xAstmRecord> m_records = new List<xAstmRecord>();
        internal char FieldDelimiter = '|';
        internal char RepeatDelimiter = '\\';
        internal char ComponentDelimiter = '^';

        public xAstmHeader Header { get; private set; }

        /// <summary>
        /// Reads the records from the read position to the end, one a line, where a line ends with
        /// CR, LF or CRLF; the H record sets the delimiters. With consume_ the read position moves to
        /// the end.
        /// </summary>
        public void Deserialize(PacketBuffer pb_, bool consume_)
        {
            m_records.Clear();
            Header = null;
            string text = Latin1.GetString(pb_.GetRangeCopy(pb_.ReadPosition, pb_.Length - pb_.ReadPosition));
            if (consume_)
                pb_.ReadPosition = pb_.Length;

            xAstmPatient patient = null;
            foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line[0] == 'H' && line.Length >= 5)
                {
                    FieldDelimiter = line[1];
                    RepeatDelimiter = line[2];
                    ComponentDelimiter = line[3];
                }
                List<string> fields = line.Split(FieldDelimiter).ToList();
                xAstmRecord record;
                switch (line[0])
                {
                    case 'H':
                        record = Header = new xAstmHeader(this, fields);
                        patient = null;
                        break;
                    case 'P':
                        record = patient = new xAstmPatient(this, fields);
                        Header?.Patients.Add(patient);
                        break;
                    case 'O':
                        var order = new xAstmOrder(this, fields);
                        patient?.Orders.Add(order);
                        record = order;
                        break;
                    case 'Q':
                        var query = new xAstmQuery(this, fields);
                        Header?.Queries.Add(query);
                        record = query;
                        break;
                    default:
                        record = new xAstmRecord(this, fields);
                        break;
                }
                m_records.Add(record);
            }
        }

        /// <summary>
        /// Writes the records, a CR after each, and returns the buffer.
        /// </summary>
        public PacketBuffer Serialize(PacketBuffer pb_)
        {
            foreach (xAstmRecord record in m_records)
            {
                byte[] data = Latin1.GetBytes(string.Join(FieldDelimiter.ToString(), record.Fields) + "\r");
                pb_.Write(data, data.Length);
            }
            return pb_;
        }
    }

    /// <summary>
    /// A record's fields, numbered from its type as field 1.
    /// </summary>
    public class xAstmRecord
    {
        internal readonly xAstmStorage Storage;
        internal readonly List<string> Fields;

        internal xAstmRecord(xAstmStorage storage, List<string> fields)
        {
            Storage = storage;
            Fields = fields;
        }

        internal string GetPart(int fieldNo, char delimiter, int index)
        {
            string[] parts = (fieldNo <= Fields.Count ? Fields[fieldNo - 1] : "").Split(delimiter);
            return index < parts.Length ? parts[index] : "";
        }

        internal void SetPart(int fieldNo, char delimiter, int index, string value)
        {
            while (Fields.Count < fieldNo)
                Fields.Add("");
            List<string> parts = Fields[fieldNo - 1].Split(delimiter).ToList();
            while (parts.Count <= index)
                parts.Add("");
            parts[index] = value;
            Fields[fieldNo - 1] = string.Join(delimiter.ToString(), parts);
        }
    }

    public class xAstmHeader : xAstmRecord
    {
        public List<xAstmPatient> Patients { get; } = new List<xAstmPatient>();
        public List<xAstmQuery> Queries { get; } = new List<xAstmQuery>();

        internal xAstmHeader(xAstmStorage storage, List<string> fields) : base(storage, fields)
        {
        }
    }

    public class xAstmPatient : xAstmRecord
    {
        public List<xAstmOrder> Orders { get; } = new List<xAstmOrder>();

        /// <summary>
        /// P.3, the practice-assigned patient ID, as one text.
        /// </summary>
        public string f03_PracticeId
        {
            get { return GetPart(3, Storage.FieldDelimiter, 0); }
            set { SetPart(3, Storage.FieldDelimiter, 0, value); }
        }

        internal xAstmPatient(xAstmStorage storage, List<string> fields) : base(storage, fields)
        {
        }
    }

    public class xAstmOrder : xAstmRecord
    {
        /// <summary>
        /// O.3, the specimen IDs, one a repeat.
        /// </summary>
        public xAstmRepeats f03_SpecimenIds => new xAstmRepeats(this, 3);

        internal xAstmOrder(xAstmStorage storage, List<string> fields) : base(storage, fields)
        {
        }
    }

    public class xAstmQuery : xAstmRecord
    {
        /// <summary>
        /// Q.3, the starting range ID: patient ID ^ specimen ID ^ ...
        /// </summary>
        public xAstmRangeId f03_StartingRangeId => new xAstmRangeId(this, 3);

        internal xAstmQuery(xAstmStorage storage, List<string> fields) : base(storage, fields)
        {
        }
    }

    /// <summary>
    /// One field of a record, read and written in place.
    /// </summary>
    public abstract class xAstmFieldRef
    {
        protected readonly xAstmRecord m_record;
        protected readonly int m_fieldNo;

        internal xAstmFieldRef(xAstmRecord record, int fieldNo)
        {
            m_record = record;
            m_fieldNo = fieldNo;
        }
    }

    public class xAstmRepeats : xAstmFieldRef
    {
        internal xAstmRepeats(xAstmRecord record, int fieldNo) : base(record, fieldNo)
        {
        }

        public string this[int index]
        {
            get { return m_record.GetPart(m_fieldNo, m_record.Storage.RepeatDelimiter, index); }
            set { m_record.SetPart(m_fieldNo, m_record.Storage.RepeatDelimiter, index, value); }
        }
    }

    public class xAstmRangeId : xAstmFieldRef
    {
        internal xAstmRangeId(xAstmRecord record, int fieldNo) : base(record, fieldNo)
        {
        }

        public string c02_SpecimenId
        {
            get { return m_record.GetPart(m_fieldNo, m_record.Storage.ComponentDelimiter, 1); }
            set { m_record.SetPart(m_fieldNo, m_record.Storage.ComponentDelimiter, 1, value); }
        }
    }
}
