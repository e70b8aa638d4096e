using System;

namespace xEngine.Framework
{
    /// <summary>
    /// One HL7 message, with or without MLLP framing (VT ... FS CR); its segments exist even where
    /// the data has none, with empty fields.
    /// </summary>
    public class xHL7Storage
    {
        public xHL7Header Header { get; } = new xHL7Header();

        /// <summary>
        /// Reads from the read position to the end; with consume_ the read position moves to the end.
        /// </summary>
        public void Deserialize(PacketBuffer pb_, bool consume_)
        {
            string text = xAstmStorage.Latin1.GetString(pb_.GetRangeCopy(pb_.ReadPosition, pb_.Length - pb_.ReadPosition));
            if (consume_)
                pb_.ReadPosition = pb_.Length;

            char separator = '|';
            foreach (string segment in text.Split(new[] { '\r', '\n', '\v', '\x1c' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (segment.StartsWith("MSH") && segment.Length > 3)
                    separator = segment[3];
                string[] fields = segment.Split(separator);
                if (fields[0] == "MSA")
                    Header.MSA_Segment.f01_AcknowledgementCode = fields.Length > 1 ? fields[1] : "";
            }
        }
    }

    public class xHL7Header
    {
        public xHL7MsaSegment MSA_Segment { get; } = new xHL7MsaSegment();
    }

    public class xHL7MsaSegment
    {
        /// <summary>
        /// MSA-1: AA, AE or AR.
        /// </summary>
        public string f01_AcknowledgementCode { get; set; } = "";
    }
}
