/*
 * Checks the relay-board functions against board files written by Boards.Attach. The tests cover
 * scanning by description, switching relays through the pin byte, and reading and writing EEPROM
 * data through the shared eEpromData field. Each test attaches its own boards first, because
 * Attach detaches all others.
 */
using System;
using System.Linq;
using Xunit;

namespace Boards.Tests
{
    public class NorvoBexTests
    {
        private static readonly string[] relay1 = { "R1", "description=BRATADOR USB RELAY", "pins=FF" };
        private static readonly string[] relay2 = { "R2", "description=BRATADOR USB RELAY" };
        private static readonly string[] top16 = { "T1", "description=BRATADOR TOP16DIO" };

        [Fact]
        public void FindsOnlyTheRelayBoards()
        {
            Boards.Attach(relay2, top16, relay1);

            // R1 comes before R2 although R2 was attached first, and the TOP16DIO board is left
            // out of the scan.
            Assert.Equal(new[] { "R1", "R2" }, NorvoBex.NorvoBex.getSerialNumbers().Cast<string>());
        }

        [Fact]
        public void SwitchesRelaysActiveLow()
        {
            Boards.Attach(relay1);

            Assert.Equal(0, NorvoBex.NorvoBex.setupOutputs("R1"));
            Assert.Equal("FF", Boards.Value("R1", "bitmask"));
            // The first call finds the upper pins high and drives them low before switching.
            Assert.Equal(0, NorvoBex.NorvoBex.setBits("R1", 0x03, true));
            // With the upper pins low the byte is 0F; switching relays 1 and 2 on clears bits 0
            // and 1, giving 0C.
            Assert.Equal("0C", Boards.Value("R1", "pins"));
            Assert.Equal(0, NorvoBex.NorvoBex.setBits("R1", 0x01, false));
            // Switching relay 1 off sets bit 0 again, so 0C becomes 0D and relay 2 stays on.
            Assert.Equal("0D", Boards.Value("R1", "pins"));
        }

        [Fact]
        public void ReadsTheEeprom()
        {
            byte[] block = new byte[104];
            // The test writes 0x0403 at byte 12 and 90 at byte 48 of the 104-byte block, and
            // expects them back as VendorId and MaxPower.
            BitConverter.GetBytes((ushort)0x0403).CopyTo(block, 12);
            BitConverter.GetBytes((ushort)90).CopyTo(block, 48);
            // A description longer than 40 characters comes back whole.
            string description = "BRATADOR USB RELAY 8 CHANNEL BOARD, WORKSHOP SPARE";
            Boards.Attach(new[] { "R1", "description=" + description, "manufacturer=BRATADOR", "eeprom=" + Convert.ToHexString(block) });

            Assert.Equal(0, NorvoBex.NorvoBex.read_EEPROM("R1"));
            NorvoBex.NorvoBex.ft_program_data ee = NorvoBex.NorvoBex.eEpromData;
            Assert.Equal((description, "R1", "BRATADOR"), (ee.Description, ee.SerialNumber, ee.Manufacturer));
            Assert.Equal((0x0403, 90), (ee.VendorId, ee.MaxPower));
        }

        [Fact]
        public void ProgrammedDescriptionAndSerialShowInTheNextScan()
        {
            Boards.Attach(relay1, relay2);

            // read_EEPROM fills the shared eEpromData, which is then edited in place and written
            // back with write_EEPROM.
            NorvoBex.NorvoBex.read_EEPROM("R1");
            NorvoBex.NorvoBex.eEpromData.Description = "SPARE";
            Assert.Equal(0, NorvoBex.NorvoBex.write_EEPROM("R1"));
            // A board whose description is no longer the relay description drops out of the scan.
            Assert.Equal(new[] { "R2" }, NorvoBex.NorvoBex.getSerialNumbers().Cast<string>());

            NorvoBex.NorvoBex.read_EEPROM("R1");
            NorvoBex.NorvoBex.eEpromData.Description = "BRATADOR USB RELAY";
            NorvoBex.NorvoBex.eEpromData.SerialNumber = "R3";
            Assert.Equal(0, NorvoBex.NorvoBex.write_EEPROM("R1"));
            Assert.Equal(new[] { "R2", "R3" }, NorvoBex.NorvoBex.getSerialNumbers().Cast<string>());
            // After the serial changes to R3, the old serial R1 no longer finds a board and gives
            // 1.
            Assert.Equal(1, NorvoBex.NorvoBex.read_EEPROM("R1"));
        }

        [Fact]
        public void BoardNotAttachedGivesOne()
        {
            Boards.Attach(relay1);

            Assert.Equal(1, NorvoBex.NorvoBex.setupOutputs("NONE"));
            Assert.Equal(1, NorvoBex.NorvoBex.setBits("NONE", 0x01, true));
            Assert.Equal(1, NorvoBex.NorvoBex.read_EEPROM("NONE"));
        }
    }
}
