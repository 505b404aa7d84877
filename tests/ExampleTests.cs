/*
 * Runs the example's Main against one board of each kind, capturing its console lines, then checks
 * them and the values left in the board files.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Boards.Tests
{
    public class ExampleTests
    {
        [Fact]
        public void ExampleDrivesEachKindOfBoard()
        {
            Boards.Attach(new[] { "R1", "description=BRATADOR USB RELAY", "pins=FF" },
                          new[] { "T1", "description=BRATADOR TOP16DIO", "inputs=A5", "analog1=0200", "count1=002A" },
                          new[] { "U1", "description=TOP16II", "inputs=3C", "volts1=2.5", "count1=0007" });
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // The finally puts the real console back even if Main throws.
            try
            {
                Assembly.Load("WindowsApplication1").EntryPoint.Invoke(null, null);
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("R1: relay 1 on, returned 0", output.ToString());
            // File values are hex: inputs A5 prints as 165, analog 0200 as 512, and count 002A as
            // 42.
            Assert.Contains("T1: outputs 3, inputs 165, analog input 1 512, counter 1 42", output.ToString());
            Assert.Contains("U1: set outputs returned -1, inputs 60, analog input 1 2.5 V, counter 1 7", output.ToString());
            // Switching relay 1 on clears bit 0 and the upper pins, turning FF into 0E.
            Assert.Equal(("0E", "03", "03"), (Boards.Value("R1", "pins"), Boards.Value("T1", "outputs"), Boards.Value("U1", "outputs")));
        }
    }
}
