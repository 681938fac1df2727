/*
 * Checks StreamString framing. 211 characters make 422 UTF-16 bytes, and 422 = 1 × 256 + 166, so
 * the prefix is 1 then 166, high byte first. The character 'C' follows as 67 then 0.
 */
using System.IO;
using Xunit;

namespace NortaTo.Tests
{
    public class StreamStringTests
    {
        [Fact]
        public void PipeStringsAreFramedByABigEndianLengthOfUtf16Bytes()
        {
            MemoryStream pipe = new MemoryStream();
            new StreamString(pipe).WriteString("ConnectVPN " + new string('x', 200));
            byte[] frame = pipe.ToArray();
            Assert.Equal(new byte[] { 1, 166, (byte)'C', 0 }, new[] { frame[0], frame[1], frame[2], frame[3] });

            // The stream must be rewound before reading, or ReadString would start at the end.
            pipe.Position = 0;
            Assert.Equal("ConnectVPN " + new string('x', 200), new StreamString(pipe).ReadString());
        }
    }
}
