/*
 * Reads and writes length-prefixed strings over any stream. A write encodes the text and sends the
 * length and the bytes, then flushes. A read loops until the whole payload has arrived.
 */
using System.IO;
using System.Text;

namespace NortaTo
{
    /// <summary>
    /// The framing of the named pipe to the VPN service: a two-byte big-endian length, then that
    /// many bytes of UTF-16 text.
    /// </summary>
    public class StreamString
    {
        readonly Stream stream;

        public StreamString(Stream stream)
        {
            this.stream = stream;
        }

        public string ReadString()
        {
            int high = stream.ReadByte();
            int low = stream.ReadByte();
            if (low < 0)
            {
                throw new EndOfStreamException();
            }
            // For example, the bytes 0x01 0x02 give a 258-byte payload, which is 129 UTF-16
            // characters.
            byte[] buffer = new byte[high * 256 + low];
            // Read may return fewer bytes than asked for, hence the loop; a return of 0 means the
            // stream ended mid-message.
            for (int read = 0, count; read < buffer.Length; read += count)
            {
                count = stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    throw new EndOfStreamException();
                }
            }
            return Encoding.Unicode.GetString(buffer);
        }

        public void WriteString(string text)
        {
            byte[] buffer = Encoding.Unicode.GetBytes(text);
            // The length goes out high byte first, to match ReadString.
            stream.WriteByte((byte)(buffer.Length >> 8));
            stream.WriteByte((byte)buffer.Length);
            stream.Write(buffer, 0, buffer.Length);
            stream.Flush();
        }
    }
}
