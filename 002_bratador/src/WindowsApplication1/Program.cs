using System;
using bratador;

namespace WindowsApplication1
{
    /// <summary>
    /// The libraries' example: it finds each kind of board and drives every board it finds.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            // Relay boards are opened and closed inside every call, by serial number.
            foreach (string serial in NorvoBex.NorvoBex.getSerialNumbers())
            {
                NorvoBex.NorvoBex.setupOutputs(serial);
                Console.WriteLine(serial + ": relay 1 on, returned " + NorvoBex.NorvoBex.setBits(serial, 0x01, true));
            }

            // TOP16 boards are opened once, and the handle is passed to every call.
            foreach (string serial in top16dio.getSerialNumbers())
            {
                uint handle = top16dio.OpenTOP16DIOBoard(serial);
                Console.WriteLine(serial + ": outputs " + top16dio.SetOutputs(handle, 0x03, 0x03) + ", inputs " + top16dio.GetInputs(handle) +
                    ", analog input 1 " + top16dio.readAnalogInput(handle, 1, 'T') + ", counter 1 " + top16dio.readInputCount(handle, 1));
                top16dio.CloseTop16DIOBoard(handle);
            }

            foreach (string serial in top16dioII.getSerialNumbers())
            {
                uint handle = top16dioII.OpenTOP16DIOBoard(serial);
                Console.WriteLine(serial + ": set outputs returned " + top16dioII.SetOutputs(handle, 0x03, 1) + ", inputs " + top16dioII.GetInputs(handle) +
                    ", analog input 1 " + top16dioII.readAnalogInput(handle, 1) + " V, counter 1 " + top16dioII.readInputCount(handle, 1));
                top16dioII.CloseTop16DIOBoard(handle);
            }
        }
    }
}
