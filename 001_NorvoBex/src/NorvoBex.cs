/*
 * Drives relay boards through the FTD2XX driver: it scans for devices whose description matches a
 * fixed name, sets their pins to outputs, switches individual relay bits, and reads and programs
 * their EEPROM. Each method that touches a board opens it by serial number and closes the handle
 * before returning, so no handle is kept between calls. A scan fills a shared static list of
 * serial numbers, which getSerialNumbers hands out. EEPROM contents travel through the static
 * eEpromData field: read_EEPROM fills it, a caller may edit it, and write_EEPROM programs the
 * board from it.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices; //for PInvoke

namespace NorvoBex
{
    /// <summary>
    /// Every working member is static, so the class acts as a set of functions around its shared
    /// static fields.
    /// </summary>
    public unsafe class NorvoBex
    {
        public const string versionString = "version 2.3 17-04-2008";

        /// <summary>
        /// Managed copy of the EEPROM block, holding the four strings as string instead of
        /// pointers. read_EEPROM and write_EEPROM copy it field by field to and from
        /// FTDI_MM232.ft_program_data, so a field added to one struct must also be added to both
        /// copy lists.
        /// </summary>
        public struct ft_program_data
        {
            public uint Signature1;
            public uint Signature2;
            public uint Version;
            public ushort VendorId;
            public ushort ProductId;
            public string Manufacturer;
            public string ManufacturerId;
            public string Description;
            public string SerialNumber;
            public ushort MaxPower;
            public ushort PnP;
            public ushort SelfPowered;
            public ushort RemoteWakeup;
            public char Rev4;
            public char IsoIn;
            public char IsoOut;
            public char PullDownEnable;
            public char SerNumEnable;
            public char USBVersionEnable;
            public ushort USBVersion;
            public char Rev5;
            public char IsoInA;
            public char IsoInB;
            public char IsoOutA;
            public char IsoOutB;
            public char PullDownEnable5;
            public char SerNumEnable5;
            public char USBVersionEnable5;
            public ushort USBVersion5;
            public char AIsHighCurrent;
            public char BIsHighCurrent;
            public char IFAIsFifo;
            public char IFAIsFifoTar;
            public char IFAIsFastSer;
            public char AIsVCP;
            public char IFBIsFifo;
            public char IFBIsFifoTar;
            public char IFBIsFastSer;
            public char BIsVCP;
            public char UseExtOsc;
            public char HighDriveIOs;
            public char EndpointSize;
            public char PullDownEnableR;
            public char SerNumEnableR;
            public char InvertTXD;
            public char InvertRXD;
            public char InvertRTS;
            public char InvertCTS;
            public char InvertDTR;
            public char InvertDSR;
            public char InvertDCD;
            public char InvertRI;
            public char Cbus0;
            public char Cbus1;
            public char Cbus2;
            public char Cbus3;
            public char Cbus4;
            public char RIsVCP;
        };

        /// <summary>
        /// Filled only by listBRATADORRelays, which clears it first, so it holds the boards found by
        /// the most recent scan.
        /// </summary>
        private static ArrayList serialNumbers = new ArrayList();
        private static ArrayList relayNameMap = new ArrayList();
        /// <summary>
        /// Shared by read_EEPROM, which replaces it with fresh data, and write_EEPROM, which
        /// programs each field from it except the header values it sets itself. Call read_EEPROM
        /// first, or fill the struct fully, before writing.
        /// </summary>
        public static NorvoBex.ft_program_data eEpromData = new NorvoBex.ft_program_data();

        /// <summary>
        /// Console output for the scan table and the error messages.
        /// </summary>
        private static void write(string s)
        {
            Console.WriteLine(s);
        }

        //***************************************************************************
        // Return all USB serial numbers
        //***************************************************************************
        public static ArrayList getSerialNumbers()
        {
            // Rescans before returning, so each call reflects the boards present now. The list
            // returned is the same static instance that the next scan clears and refills.
            listBRATADORRelays();

            return serialNumbers;
        }

        //***************************************************************************
        // Setup the port as an output port
        //***************************************************************************
        public static int setupOutputs(string deviceSerialNumber)
        {

            uint ftHandle, ftStatus;

            System.Text.StringBuilder input = new System.Text.StringBuilder(deviceSerialNumber);

            ftStatus = FTDI_MM232.FT_OpenEx(input, FTDI_MM232.FT_OPEN_BY_SERIAL_NUMBER, &ftHandle);

            if (ftStatus != FTDI_MM232.FT_OK)
            {
                return 1;
            }

            // The 0xff mask applies mode 0x01 to all eight pins. The statuses of this call and of
            // FT_Close are ignored, so the method returns 0 whenever the open succeeded and 1 only
            // when it failed.
            FTDI_MM232.FT_SetBitMode(ftHandle, 0xff, 0x01);

            ftStatus = FTDI_MM232.FT_Close(ftHandle);

            return 0;
        }

        //***************************************************************************
        // Write a byte to the port
        //***************************************************************************
        private static int writeNibble(String deviceSerialNumber, byte b)
        {

            uint ftHandle, ftStatus;

            System.Text.StringBuilder input = new System.Text.StringBuilder(deviceSerialNumber);

            ftStatus = FTDI_MM232.FT_OpenEx(input, FTDI_MM232.FT_OPEN_BY_SERIAL_NUMBER, &ftHandle);

            if (ftStatus != FTDI_MM232.FT_OK)
            {
                return 1;
            }

            // Sends the single byte b. The written-byte count lands in ftStatus, which FT_Close
            // then overwrites, so only an open failure shows in the result.
            FTDI_MM232.FT_Write(ftHandle, &b, 1, &ftStatus);

            ftStatus = FTDI_MM232.FT_Close(ftHandle);

            return 0;
        }

        //***************************************************************************
        // Return the board EEPROM data
        //***************************************************************************
        public static int read_EEPROM(string deviceSerialNumber)
        {
            // Each builder, like each native buffer below, holds the longest string a USB string
            // descriptor can carry: 126 characters and the terminator.
            System.Text.StringBuilder Manufacturer = new System.Text.StringBuilder(128);
            System.Text.StringBuilder ManufacturerId = new System.Text.StringBuilder(128);
            System.Text.StringBuilder Description = new System.Text.StringBuilder(128);
            System.Text.StringBuilder SerialNumber = new System.Text.StringBuilder(128);

            FTDI_MM232.ft_program_data fptr = new FTDI_MM232.ft_program_data();
            // Replaced before the open, so a failed open leaves eEpromData as an empty struct with
            // null strings rather than the previous board's data.
            NorvoBex.eEpromData = new NorvoBex.ft_program_data();

            uint ftHandle, ftStatus;
            int ans = -1;

            System.Text.StringBuilder input = new System.Text.StringBuilder(deviceSerialNumber);

            ftStatus = FTDI_MM232.FT_OpenEx(input, FTDI_MM232.FT_OPEN_BY_SERIAL_NUMBER, &ftHandle);

            if (ftStatus != FTDI_MM232.FT_OK)
            {
                // Returns before any unmanaged memory is allocated, so this path has nothing to
                // free.
                return 1;
            }

            // Each string gets a 128-byte native buffer, and the driver writes through the pointers
            // stored in the struct.
            IntPtr DescriptionPtr = Marshal.AllocCoTaskMem(128);
            IntPtr ManufacturerPtr = Marshal.AllocCoTaskMem(128);
            IntPtr ManufacturerIdPtr = Marshal.AllocCoTaskMem(128);
            IntPtr SerialNumberPtr = Marshal.AllocCoTaskMem(128);
            // Sized by the marshalled size of the struct, which is what StructureToPtr writes into
            // this block.
            IntPtr fptrPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(fptr));

            fptr.Description = (char*)DescriptionPtr.ToPointer();
            fptr.Manufacturer = (char*)ManufacturerPtr.ToPointer();
            fptr.ManufacturerId = (char*)ManufacturerIdPtr.ToPointer();
            fptr.SerialNumber = (char*)SerialNumberPtr.ToPointer();

            // Copies the struct, with its four buffer pointers, into unmanaged memory. The false
            // argument fits because the block is fresh from AllocCoTaskMem and has no old contents
            // to release.
            Marshal.StructureToPtr(fptr, fptrPtr, false);

            // The driver fills the unmanaged block in place; the managed fptr stays unchanged
            // until PtrToStructure reads the block back below.
            ans = (int)FTDI_MM232.FT_EE_ReadEx(
                        ftHandle,
                        fptrPtr.ToPointer(),
                        Manufacturer,
                        ManufacturerId,
                        Description,
                        SerialNumber);

            // The result is the sum of the read and close statuses, so 0 means both succeeded. For
            // example, a read status of 11 with a good close gives 11.
            ans += (int)FTDI_MM232.FT_Close(ftHandle);

            // Reads the filled block back after closing. The block lives in memory allocated here
            // rather than with the handle, so closing does not affect it.
            fptr = (FTDI_MM232.ft_program_data)Marshal.PtrToStructure(fptrPtr, typeof(FTDI_MM232.ft_program_data));

            // Copied one field at a time because the two structs differ in the type of their
            // string members, so a single assignment cannot convert between them.
            eEpromData.AIsHighCurrent = fptr.AIsHighCurrent;
            eEpromData.AIsVCP = fptr.AIsVCP;
            eEpromData.BIsHighCurrent = fptr.BIsHighCurrent;
            eEpromData.BIsVCP = fptr.BIsVCP;
            eEpromData.Cbus0 = fptr.Cbus0;
            eEpromData.Cbus1 = fptr.Cbus1;
            eEpromData.Cbus2 = fptr.Cbus2;
            eEpromData.Cbus3 = fptr.Cbus3;
            eEpromData.Cbus4 = fptr.Cbus4;
            eEpromData.EndpointSize = fptr.EndpointSize;
            eEpromData.HighDriveIOs = fptr.HighDriveIOs;
            eEpromData.IFAIsFastSer = fptr.IFAIsFastSer;
            eEpromData.IFAIsFifo = fptr.IFAIsFifo;
            eEpromData.IFAIsFifoTar = fptr.IFAIsFifoTar;
            eEpromData.IFBIsFastSer = fptr.IFBIsFastSer;
            eEpromData.IFBIsFifo = fptr.IFBIsFifo;
            eEpromData.IFBIsFifoTar = fptr.IFBIsFifoTar;
            eEpromData.InvertCTS = fptr.InvertCTS;
            eEpromData.InvertDCD = fptr.InvertDCD;
            eEpromData.InvertDSR = fptr.InvertDSR;
            eEpromData.InvertDTR = fptr.InvertDTR;
            eEpromData.InvertRI = fptr.InvertRI;
            eEpromData.InvertRTS = fptr.InvertRTS;
            eEpromData.InvertRXD = fptr.InvertRXD;
            eEpromData.InvertTXD = fptr.InvertTXD;
            eEpromData.IsoIn = fptr.IsoIn;
            eEpromData.IsoInA = fptr.IsoInA;
            eEpromData.IsoInB = fptr.IsoInB;
            eEpromData.IsoOut = fptr.IsoOut;
            eEpromData.IsoOutA = fptr.IsoOutA;
            eEpromData.IsoOutB = fptr.IsoOutB;
            eEpromData.MaxPower = fptr.MaxPower;
            eEpromData.PnP = fptr.PnP;
            eEpromData.ProductId = fptr.ProductId;
            eEpromData.PullDownEnable = fptr.PullDownEnable;
            eEpromData.PullDownEnable5 = fptr.PullDownEnable5;
            eEpromData.PullDownEnableR = fptr.PullDownEnableR;
            eEpromData.RemoteWakeup = fptr.RemoteWakeup;
            eEpromData.Rev4 = fptr.Rev4;
            eEpromData.Rev5 = fptr.Rev5;
            eEpromData.RIsVCP = fptr.RIsVCP;
            eEpromData.SelfPowered = fptr.SelfPowered;
            eEpromData.SerNumEnable = fptr.SerNumEnable;
            eEpromData.SerNumEnable5 = fptr.SerNumEnable5;
            eEpromData.SerNumEnableR = fptr.SerNumEnableR;
            eEpromData.Signature1 = fptr.Signature1;
            eEpromData.Signature2 = fptr.Signature2;
            eEpromData.USBVersion = fptr.USBVersion;
            eEpromData.USBVersion5 = fptr.USBVersion5;
            eEpromData.USBVersionEnable = fptr.USBVersionEnable;
            eEpromData.USBVersionEnable5 = fptr.USBVersionEnable5;
            eEpromData.UseExtOsc = fptr.UseExtOsc;
            eEpromData.VendorId = fptr.VendorId;
            eEpromData.Version = fptr.Version;

            // The strings come from the StringBuilder arguments and not from the 128-byte buffers.
            eEpromData.Description = Description.ToString();
            eEpromData.Manufacturer = Manufacturer.ToString();
            eEpromData.ManufacturerId = ManufacturerId.ToString();
            eEpromData.SerialNumber = SerialNumber.ToString();

            // Freed only after every value has been copied out. The pointers left in fptr then
            // refer to released memory and are not used again.
            Marshal.FreeCoTaskMem(fptrPtr);
            Marshal.FreeCoTaskMem(DescriptionPtr);
            Marshal.FreeCoTaskMem(ManufacturerPtr);
            Marshal.FreeCoTaskMem(ManufacturerIdPtr);
            Marshal.FreeCoTaskMem(SerialNumberPtr);

            return ans;
        }

        //***************************************************************************
        // Write the board EEPROM data
        //***************************************************************************
        public static int write_EEPROM(string deviceSerialNumber)
        {
            // These builders carry the strings to program as the StringBuilder arguments of
            // FT_EE_ProgramEx. The same strings also reach the struct through the ANSI copies made
            // below.
            System.Text.StringBuilder Manufacturer = new System.Text.StringBuilder(eEpromData.Manufacturer);
            System.Text.StringBuilder ManufacturerId = new System.Text.StringBuilder(eEpromData.ManufacturerId);
            System.Text.StringBuilder Description = new System.Text.StringBuilder(eEpromData.Description);
            System.Text.StringBuilder SerialNumber = new System.Text.StringBuilder(eEpromData.SerialNumber);

            FTDI_MM232.ft_program_data fptr = new FTDI_MM232.ft_program_data();

            uint ftHandle, ftStatus;
            int ans = -1;

            System.Text.StringBuilder input = new System.Text.StringBuilder(deviceSerialNumber);

            ftStatus = FTDI_MM232.FT_OpenEx(input, FTDI_MM232.FT_OPEN_BY_SERIAL_NUMBER, &ftHandle);

            if (ftStatus != FTDI_MM232.FT_OK)
            {
                // Returns before any allocation, so a failed open leaves nothing to free.
                return 1;
            }

            // Null-terminated ANSI copies of the strings, kept alive past the programming call and
            // freed at the end.
            IntPtr DescriptionPtr = Marshal.StringToCoTaskMemAnsi(eEpromData.Description);
            IntPtr ManufacturerPtr = Marshal.StringToCoTaskMemAnsi(eEpromData.Manufacturer);
            IntPtr ManufacturerIdPtr = Marshal.StringToCoTaskMemAnsi(eEpromData.ManufacturerId);
            IntPtr SerialNumberPtr = Marshal.StringToCoTaskMemAnsi(eEpromData.SerialNumber);

            IntPtr fptrPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(fptr));

            fptr.Description = (char*)DescriptionPtr.ToPointer();
            fptr.Manufacturer = (char*)ManufacturerPtr.ToPointer();
            fptr.ManufacturerId = (char*)ManufacturerIdPtr.ToPointer();
            fptr.SerialNumber = (char*)SerialNumberPtr.ToPointer();

            fptr.AIsHighCurrent = eEpromData.AIsHighCurrent;
            fptr.AIsVCP = eEpromData.AIsVCP;
            fptr.BIsHighCurrent = eEpromData.BIsHighCurrent;
            fptr.BIsVCP = eEpromData.BIsVCP;
            fptr.Cbus0 = eEpromData.Cbus0;
            fptr.Cbus1 = eEpromData.Cbus1;
            fptr.Cbus2 = eEpromData.Cbus2;
            fptr.Cbus3 = eEpromData.Cbus3;
            fptr.Cbus4 = eEpromData.Cbus4;
            fptr.EndpointSize = eEpromData.EndpointSize;
            fptr.HighDriveIOs = eEpromData.HighDriveIOs;
            fptr.IFAIsFastSer = eEpromData.IFAIsFastSer;
            fptr.IFAIsFifo = eEpromData.IFAIsFifo;
            fptr.IFAIsFifoTar = eEpromData.IFAIsFifoTar;
            fptr.IFBIsFastSer = eEpromData.IFBIsFastSer;
            fptr.IFBIsFifo = eEpromData.IFBIsFifo;
            fptr.IFBIsFifoTar = eEpromData.IFBIsFifoTar;
            fptr.InvertCTS = eEpromData.InvertCTS;
            fptr.InvertDCD = eEpromData.InvertDCD;
            fptr.InvertDSR = eEpromData.InvertDSR;
            fptr.InvertDTR = eEpromData.InvertDTR;
            fptr.InvertRI = eEpromData.InvertRI;
            fptr.InvertRTS = eEpromData.InvertRTS;
            fptr.InvertRXD = eEpromData.InvertRXD;
            fptr.InvertTXD = eEpromData.InvertTXD;
            fptr.IsoIn = eEpromData.IsoIn;
            fptr.IsoInA = eEpromData.IsoInA;
            fptr.IsoInB = eEpromData.IsoInB;
            fptr.IsoOut = eEpromData.IsoOut;
            fptr.IsoOutA = eEpromData.IsoOutA;
            fptr.IsoOutB = eEpromData.IsoOutB;
            fptr.MaxPower = eEpromData.MaxPower;
            fptr.PnP = eEpromData.PnP;
            fptr.ProductId = eEpromData.ProductId;
            fptr.PullDownEnable = eEpromData.PullDownEnable;
            fptr.PullDownEnable5 = eEpromData.PullDownEnable5;
            fptr.PullDownEnableR = eEpromData.PullDownEnableR;
            fptr.RemoteWakeup = eEpromData.RemoteWakeup;
            fptr.Rev4 = eEpromData.Rev4;
            fptr.Rev5 = eEpromData.Rev5;
            fptr.RIsVCP = eEpromData.RIsVCP;
            fptr.SelfPowered = eEpromData.SelfPowered;
            fptr.SerNumEnable = eEpromData.SerNumEnable;
            fptr.SerNumEnable5 = eEpromData.SerNumEnable5;
            fptr.SerNumEnableR = eEpromData.SerNumEnableR;
            // The header fields are set to fixed values here instead of being copied, so whatever
            // read_EEPROM stored in Signature1, Signature2 and Version is not written back.
            fptr.Signature1 = 0;
            fptr.Signature2 = uint.MaxValue;
            fptr.USBVersion = eEpromData.USBVersion;
            fptr.USBVersion5 = eEpromData.USBVersion5;
            fptr.USBVersionEnable = eEpromData.USBVersionEnable;
            fptr.USBVersionEnable5 = eEpromData.USBVersionEnable5;
            fptr.UseExtOsc = eEpromData.UseExtOsc;
            fptr.VendorId = eEpromData.VendorId;
            fptr.Version = 2;

            // Must run after every field is set: it snapshots fptr into unmanaged memory, so later
            // changes to fptr would not reach the driver.
            Marshal.StructureToPtr(fptr, fptrPtr, false);

            ans = (int)FTDI_MM232.FT_EE_ProgramEx(
                        ftHandle,
                        fptrPtr.ToPointer(),
                        Manufacturer,
                        ManufacturerId,
                        Description,
                        SerialNumber);

            // Makes the board re-enumerate after programming. Its status is not added to the
            // result.
            FTDI_MM232.FT_CyclePort(ftHandle);

            // The result is the programming status plus the close status, which is 0 when both
            // succeed.
            ans += (int)FTDI_MM232.FT_Close(ftHandle);

            Marshal.FreeCoTaskMem(fptrPtr);
            Marshal.FreeCoTaskMem(DescriptionPtr);
            Marshal.FreeCoTaskMem(ManufacturerPtr);
            Marshal.FreeCoTaskMem(ManufacturerIdPtr);
            Marshal.FreeCoTaskMem(SerialNumberPtr);

            return ans;
        }


        //***************************************************************************
        // Read a byte from the port
        //***************************************************************************
        private static byte readNibble(String deviceSerialNumber)
        {

            uint ftHandle, ftStatus;

            System.Text.StringBuilder input = new System.Text.StringBuilder(deviceSerialNumber);

            byte b = 0;

            ftStatus = FTDI_MM232.FT_OpenEx(input, FTDI_MM232.FT_OPEN_BY_SERIAL_NUMBER, &ftHandle);

            if (ftStatus != FTDI_MM232.FT_OK)
            {
                // On a failed open the method returns 1 in place of a byte read from the port.
                return 1;
            }

            // Reads one byte into b. The count of bytes read goes into ftStatus, which FT_Close
            // then overwrites.
            FTDI_MM232.FT_Read(ftHandle, &b, 1, &ftStatus);

            ftStatus = FTDI_MM232.FT_Close(ftHandle);

            return b;
        }

        //***************************************************************************
        // Get a list of the NORVOBEX devices
        //***************************************************************************
        public static void listBRATADORRelays()
        {
            uint ftHandle, ftStatus;
            uint numDevs;
            System.Text.StringBuilder serialNumber = new System.Text.StringBuilder(255);
            uint flags;
            System.Text.StringBuilder description = new System.Text.StringBuilder(255);

            // create the device information list
            FTDI_MM232.FT_ListDevices(&numDevs, &ftStatus, FTDI_MM232.FT_LIST_NUMBER_ONLY);

            write("\n\n\nFTDI Devices = " + numDevs);
            write("");

            // Overwrites numDevs with the size of the driver's table. The loop bound comes from
            // here, while the printed count came from FT_ListDevices above.
            FTDI_MM232.FT_CreateDeviceInfoList(&numDevs);

            write("Device\t\t\tSerialNumber");
            write("----------------------------------------------------------");
            write("");

            // Cleared only here, after the header is printed, so a scan that finds no matching
            // board leaves the list empty.
            serialNumbers.Clear();

            // Walks indexes 0 to numDevs - 1 of the table just built. With numDevs at 0, the body
            // never runs.
            for (int i = 0; i < numDevs; i++)
            {
                uint type, id, locid;
                // The two 255-character builders are reused for each index, and this call's status
                // is not checked.
                FTDI_MM232.FT_GetDeviceInfoDetail((uint)i, &flags, &type, &id, &locid, serialNumber, description, &ftHandle);

                // An exact, case-sensitive match on the description. Boards with any other
                // description count toward the printed total but are never added to the list.
                if (description.ToString() == "BRATADOR USB RELAY")
                {
                    write(description + "\t\t" + serialNumber);
                    // ToString copies the text, so the stored string is unaffected when the
                    // builder is refilled on the next pass.
                    serialNumbers.Add(serialNumber.ToString());
                }
            }

            write("\n\n\n");
        }

        //***************************************************************************
        // Set (or clear) bits
        //***************************************************************************
        public static int setBits(String serialNumber, byte mask, bool on)
        {
            uint ftHandle, ftStatus;
            System.Text.StringBuilder input = new System.Text.StringBuilder(serialNumber);

            byte b = 0;

            // The method returns 1 when the open or the first mode query fails and 2 when
            // resetting the mode fails. Otherwise it returns 0, and the later read and write
            // statuses are not checked.
            ftStatus = FTDI_MM232.FT_OpenEx(input, FTDI_MM232.FT_OPEN_BY_SERIAL_NUMBER, &ftHandle);

            if (ftStatus != FTDI_MM232.FT_OK)
            {
                write("Device did not open, returned = " + ftStatus);
                return 1;
            }

            byte bitMode;
            ftStatus = FTDI_MM232.FT_GetBitMode(ftHandle, &bitMode);

            // A failed mode query closes the handle and returns 1.
            if (ftStatus != FTDI_MM232.FT_OK)
            {
                FTDI_MM232.FT_Close(ftHandle);
                return 1;
            }

            //check and reset bit mode
            if (bitMode > 0xf)
            {
                // This path runs when the value is above 0x0f, meaning any of the upper four bits
                // is set. It sets mask 0xf0 with mode 0x01, writes the byte 0x0f, then sets mask
                // 0xff so all eight pins are under the mode again.
                ftStatus = FTDI_MM232.FT_SetBitMode(ftHandle, 0xf0, 0x01);

                if (ftStatus != FTDI_MM232.FT_OK)
                {
                    write("Error setting bit mode, returned = " + ftStatus);
                    FTDI_MM232.FT_Close(ftHandle);
                    return 2;
                }

                // The re-read and the following write and mode calls are unchecked. Only the first
                // FT_SetBitMode in this block can end the method with 2.
                ftStatus = FTDI_MM232.FT_GetBitMode(ftHandle, &bitMode);
                b = 0x0f;
                FTDI_MM232.FT_Write(ftHandle, &b, 1, &ftStatus);
                FTDI_MM232.FT_SetBitMode(ftHandle, 0xff, 0x01);
            }


            //read the current bits
            FTDI_MM232.FT_Read(ftHandle, &b, 1, &ftStatus);

            //fip the bits as the don't pass through an inverter
            b = (byte)~b;

            //change the states or the bits we are interested in
            if (on)
            {
                // Example with mask 0x04 and on true: the read byte 0xFF inverts to 0x00, or-ing
                // gives 0x04, and inverting back gives 0xFB. The chosen bit goes low on the pins
                // while the others keep their read state.
                b = (byte)(b | mask);
            }
            else
            {
                // Example with mask 0x04, on false and 0xFB read: inverting gives 0x04, and-ing
                // with ~0x04 gives 0x00, and inverting back gives 0xFF. The bit returns high, and
                // bits outside the mask keep what was read.
                b = (byte)(b & ~mask);
            }

            //flip back again
            b = (byte)~b;

            //Send out the contents of our byte array to the port
            FTDI_MM232.FT_Write(ftHandle, &b, 1, &ftStatus);
            // The same byte is written a second time, and neither write's status is checked.
            FTDI_MM232.FT_Write(ftHandle, &b, 1, &ftStatus);


            // The close status is stored but not returned, so a successful open and mode query
            // lead to 0 whatever the later I/O did.
            ftStatus = FTDI_MM232.FT_Close(ftHandle);

            return 0;
        }
    }
}
