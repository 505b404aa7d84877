/*
 * AttachOne writes the same lines to T1 and U1, so both classes are checked against the same
 * values. Each test opens a handle per board, passes it to every call and closes it at the end.
 * Results are checked through return values and through hex values read back from the board files.
 */
using System.Globalization;
using System.Linq;
using bratador;
using Xunit;

namespace Boards.Tests
{
    /// <summary>
    /// Each job once on a TOP16DIO board through top16dio and once on a TOP16II board through
    /// top16dioII.
    /// </summary>
    public class Top16Tests
    {
        private static void AttachOne(params string[] lines)
        {
            // Both boards get the same extra lines, and any other attached board is detached.
            Boards.Attach(new[] { "T1", "description=BRATADOR TOP16DIO" }.Concat(lines).ToArray(),
                          new[] { "U1", "description=TOP16II" }.Concat(lines).ToArray());
        }

        [Fact]
        public void FindsTheBoardsOfEachDescription()
        {
            Boards.Attach(new[] { "T2", "description=BRATADOR TOP16DIO" }, new[] { "U1", "description=TOP16II" },
                          new[] { "R1", "description=BRATADOR USB RELAY" }, new[] { "T1", "description=BRATADOR TOP16DIO" },
                          new[] { "U2", "description=TOP16II" });

            // Each class keeps only boards of its own description and lists them by serial,
            // whatever the attach order.
            Assert.Equal(new[] { "T1", "T2" }, top16dio.getSerialNumbers().Cast<string>());
            Assert.Equal(new[] { "U1", "U2" }, top16dioII.getSerialNumbers().Cast<string>());
            // With every board detached, the NoScan calls still return the lists from the last
            // scan.
            Boards.Attach();
            Assert.Equal(new[] { "T1", "T2" }, top16dio.getSerialNumbersNoScan().Cast<string>());
            Assert.Equal(new[] { "U1", "U2" }, top16dioII.getSerialNumbersNoScan().Cast<string>());
        }

        [Fact]
        public void OpensAndClosesOnlyAttachedBoards()
        {
            AttachOne();

            uint t = top16dio.OpenTOP16DIOBoard("T1"), u = top16dioII.OpenTOP16DIOBoard("U1");
            // An open board gives a nonzero handle and a close gives 0, while an unknown serial
            // gives handle 0.
            Assert.NotEqual(0u, t);
            Assert.NotEqual(0u, u);
            Assert.Equal(0u, top16dio.CloseTop16DIOBoard(t));
            Assert.Equal(0u, top16dioII.CloseTop16DIOBoard(u));
            Assert.Equal(0u, top16dio.OpenTOP16DIOBoard("NONE"));
            Assert.Equal(0u, top16dioII.OpenTOP16DIOBoard("NONE"));
        }

        [Fact]
        public void SetsOutputsOnAndOff()
        {
            AttachOne("outputs=10");
            uint t = top16dio.OpenTOP16DIOBoard("T1"), u = top16dioII.OpenTOP16DIOBoard("U1");

            // top16dio returns the new output byte: 0x10 with the masked bits 0x81 set gives 0x91.
            Assert.Equal(0x91, top16dio.SetOutputs(t, 0x81, 0xFF));
            // Each output under the mask follows its own bit of set.
            Assert.Equal(0x90, top16dio.SetOutputs(t, 0x81, 0x80));
            // 0x91 with bit 0 turned off and bit 7 kept on leaves 90 in the file.
            Assert.Equal("90", Boards.Value("T1", "outputs"));
            // top16dioII takes one on/off flag for all masked bits and returns -1 here. Flag 1
            // turns on mask 0x9B, making 0x9B, and flag 0 then turns off 0x0A, leaving 0x91.
            Assert.Equal(-1, top16dioII.SetOutputs(u, 0x9B, 1));
            Assert.Equal(-1, top16dioII.SetOutputs(u, 0x0A, 0));
            Assert.Equal("91", Boards.Value("U1", "outputs"));
            top16dio.CloseTop16DIOBoard(t);
            top16dioII.CloseTop16DIOBoard(u);
        }

        [Fact]
        public void ReadsInputs()
        {
            AttachOne("inputs=5A", "outputs=0F");
            uint t = top16dio.OpenTOP16DIOBoard("T1"), u = top16dioII.OpenTOP16DIOBoard("U1");

            // Inputs are read as they stand and are not affected by the outputs line.
            Assert.Equal(0x5A, top16dio.GetInputs(t));
            Assert.Equal(0x5A, top16dioII.GetInputs(u));
            top16dio.CloseTop16DIOBoard(t);
            top16dioII.CloseTop16DIOBoard(u);
        }

        [Fact]
        public void SetsPwmDuties()
        {
            AttachOne();
            uint t = top16dio.OpenTOP16DIOBoard("T1"), u = top16dioII.OpenTOP16DIOBoard("U1");

            // The duty comes before the channel: duty 7 on channel 2 and 200 on channel 3 show as
            // 07 and C8.
            Assert.Equal(0, top16dio.SetPWM(t, 7, 2));
            Assert.Equal(0, top16dio.SetPWM(t, 200, 3));
            Assert.Equal(0, top16dioII.SetPWM(u, 12, 3));
            Assert.Equal(0, top16dioII.SetPWM(u, 0x4E, 5));
            Assert.Equal(("07", "C8"), (Boards.Value("T1", "pwm2"), Boards.Value("T1", "pwm3")));
            Assert.Equal(("0C", "4E"), (Boards.Value("U1", "pwm3"), Boards.Value("U1", "pwm5")));
            top16dio.CloseTop16DIOBoard(t);
            top16dioII.CloseTop16DIOBoard(u);
        }

        [Fact]
        public void ReadsAnAnalogInput()
        {
            AttachOne("analog3=0123", "volts3=8.7760");
            uint t = top16dio.OpenTOP16DIOBoard("T1"), u = top16dioII.OpenTOP16DIOBoard("U1");

            Assert.Equal(0x123, top16dio.readAnalogInput(t, 3, 'T'));
            // With 'S' instead of 'T', the same input gives -3.
            Assert.Equal(-3, top16dio.readAnalogInput(t, 3, 'S'));
            // top16dioII returns the volts line as a double, which is compared to three decimal
            // places.
            Assert.Equal(8.776, top16dioII.readAnalogInput(u, 3), 3);
            // The board's '.' is read as the decimal point under a culture that writes ','.
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(8.776, top16dioII.readAnalogInput(u, 3), 3);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            top16dio.CloseTop16DIOBoard(t);
            top16dioII.CloseTop16DIOBoard(u);
        }

        [Fact]
        public void ReadsAnInputCounter()
        {
            AttachOne("count8=1A2F");
            uint t = top16dio.OpenTOP16DIOBoard("T1"), u = top16dioII.OpenTOP16DIOBoard("U1");

            // Counts are hex in the file: 1A2F is 6703.
            Assert.Equal(6703, top16dio.readInputCount(t, 8));
            Assert.Equal(6703, top16dioII.readInputCount(u, 8));
            top16dio.CloseTop16DIOBoard(t);
            top16dioII.CloseTop16DIOBoard(u);
        }

        [Fact]
        public void InputOutsideOneToEightGivesMinusFour()
        {
            AttachOne();
            uint t = top16dio.OpenTOP16DIOBoard("T1"), u = top16dioII.OpenTOP16DIOBoard("U1");

            // Channels run from 1 to 8; 0 or 9 gives -4 from both classes, for analog reads and
            // for counter reads.
            Assert.Equal(-4, top16dio.readAnalogInput(t, 9, 'T'));
            Assert.Equal(-4, top16dio.readInputCount(t, 0));
            Assert.Equal(-4, top16dioII.readAnalogInput(u, 0));
            Assert.Equal(-4, top16dioII.readInputCount(u, 9));
            top16dio.CloseTop16DIOBoard(t);
            top16dioII.CloseTop16DIOBoard(u);
        }
    }
}
