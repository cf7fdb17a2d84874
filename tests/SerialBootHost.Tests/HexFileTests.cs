/*
 * Checks how HexFile turns Intel HEX records into device packets, and when it reports a file as
 * Valid. The packet tests read records in order through Open and GetNextParsedLine. The asserted
 * layout is a leading byte, a four-byte little-endian address, a count, the data and a CRC with
 * its low byte first. Address records produce no packet of their own; they only change where later
 * data goes. Write is shared with ProgramTests.
 */
using System;
using System.IO;
using Xunit;

namespace SerialBootHost.Tests
{
    public class HexFileTests
    {
        /// <summary>
        /// Each call makes a new temporary file. Calling it with no lines leaves that file empty.
        /// </summary>
        internal static string Write(params string[] lines)
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void DataRecordBecomesFramedPacketWithCrcThenEndPacketThenEmpty()
        {
            // Nine data bytes "123456789" at 0x0123, whose CRC-16/CCITT is 0x29B1.
            HexFile hex = new HexFile(Write(":09012300313233343536373839F6", ":00000001FF"));
            hex.Open();

            // Address 0x0123 becomes 23 01 00 00 and the count is 09. The CRC 0x29B1 is stored as
            // B1 29.
            Assert.Equal(new byte[] { 0x02, 0x23, 0x01, 0x00, 0x00, 0x09,
                0x31, 0x32, 0x33, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0xB1, 0x29 }, hex.GetNextParsedLine());
            // The end record gives a packet with zero address and zero count and no CRC. After it
            // comes an empty array.
            Assert.Equal(new byte[] { 0x02, 0x00, 0x00, 0x00, 0x00, 0x00 }, hex.GetNextParsedLine());
            Assert.Empty(hex.GetNextParsedLine());
            hex.Close();
        }

        [Fact]
        public void AddressRecordsMoveDataAndChooseItsTarget()
        {
            // Linear 0x0001 sets the base to 0x010000, plus 0x20 gives 0x010020. Segment 0x1000
            // times 16 is 0x010000, plus 0x0002 gives 0x010002. The data under base 0x300000 is
            // dropped.
            HexFile hex = new HexFile(Write(
                ":020000040001F9",      // linear base 0x010000
                ":01002000AA35",
                ":020000021000EC",      // segment 0x1000, base 0x010000
                ":01000200BB42",
                ":020000040030CA",      // configuration space, never sent
                ":0100000011EE",
                ":0200000400F00A",      // EEPROM at 0xF00000 keeps its low 16 bits
                ":02001000DEAD63"));
            hex.Open();

            // Only the first bytes are compared, so the CRC is not checked here.
            Assert.Equal(new byte[] { 0x02, 0x20, 0x00, 0x01, 0x00, 0x01, 0xAA }, hex.GetNextParsedLine()[..7]);
            Assert.Equal(new byte[] { 0x02, 0x02, 0x00, 0x01, 0x00, 0x01, 0xBB }, hex.GetNextParsedLine()[..7]);
            // The EEPROM packet starts with 0x05 rather than 0x02, and its address is just 0x0010.
            Assert.Equal(new byte[] { 0x05, 0x10, 0x00, 0x00, 0x00, 0x02, 0xDE, 0xAD }, hex.GetNextParsedLine()[..8]);
            // This file has no end record, so the empty array follows the last data packet
            // directly.
            Assert.Empty(hex.GetNextParsedLine());
            hex.Close();
        }

        [Fact]
        public void MissingOrEmptyFileIsNotValid()
        {
            Assert.False(new HexFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".hex")).Valid);
            Assert.False(new HexFile(Write()).Valid);
            Assert.True(new HexFile(Write(":00000001FF")).Valid);
        }

        [Fact]
        public void HexLineDescribesDataRecord()
        {
            // The text puts two spaces between "Data:" and the first byte.
            Assert.Equal("Type: 00, Address: 00000010, Count: 02, Data:  DE AD", new HexLine(":02001000DEAD63").ToString());
        }
    }
}
