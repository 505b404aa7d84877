/*
 * Declares the constants and native entry points of the FTD2XX driver DLL so the rest of the
 * program can reach a USB device through it. Every function returns a uint status that callers
 * compare with FT_OK. FT_OpenEx hands back a handle through its out pointer, and that handle is
 * passed as a uint to the read, write, bit-mode, EEPROM and close calls until FT_Close. The
 * ft_program_data struct is the block that FT_EE_ReadEx fills and FT_EE_ProgramEx consumes; its
 * four string members point into buffers the caller allocates.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace NorvoBex
{
    /// <summary>
    /// Marked unsafe so the extern signatures can use pointer types such as uint* and void*.
    /// Callers pass the addresses of their own locals, so they need an unsafe context of their own.
    /// </summary>
    public static unsafe class FTDI_MM232
    {
        /// <summary>
        /// Flags for FT_ListDevices. With FT_LIST_NUMBER_ONLY, the first pointer argument receives
        /// the device count.
        /// </summary>
        public const uint FT_LIST_NUMBER_ONLY = 0x80000000;
        public const uint FT_LIST_BY_INDEX = 0x40000000;
        public const uint FT_LIST_ALL = 0x20000000;
        /// <summary>
        /// Selectors for FT_OpenEx that decide how its first argument is matched. NorvoBex opens
        /// only by serial number.
        /// </summary>
        public const uint FT_OPEN_BY_SERIAL_NUMBER = 1;
        public const uint FT_OPEN_BY_DESCRIPTION = 2;
        public const uint FT_OPEN_BY_LOCATION = 4;
        /// <summary>
        /// Zero is the single success status, and each status check in NorvoBex compares against
        /// it.
        /// </summary>
        public const uint FT_OK = 0;
        /// <summary>
        /// Bit masks for FT_Purge. They can be or-ed together: 1 | 2 = 3 selects both receive and
        /// transmit.
        /// </summary>
        public const uint FT_PURGE_RX = 1;
        public const uint FT_PURGE_TX = 2;
        /// <summary>
        /// Flow-control values for FT_SetFlowControl, each in its own bit of the high byte.
        /// </summary>
        public const ushort FT_FLOW_NONE = 0x0000;
        public const ushort FT_FLOW_RTS_CTS = 0x0100;
        public const ushort FT_FLOW_DTR_DSR = 0x0200;
        public const ushort FT_FLOW_XON_XOFF = 0x0400;
        /// <summary>
        /// Word-length, stop-bit and parity codes, typed as char to match the Char parameters of
        /// FT_SetDataCharacteristics.
        /// </summary>
        public const char FT_BITS_8 = '\u0008';
        public const char FT_BITS_7 = '\u0007';
        public const char FT_STOP_BITS_1 = '\0';
        public const char FT_STOP_BITS_2 = '\u0002';
        public const char FT_PARITY_NONE = '\0';
        public const char FT_PARITY_ODD = '\u0001';
        public const char FT_PARITY_EVEN = '\u0002';
        public const char FT_PARITY_MARK = '\u0003';
        public const char FT_PARITY_SPACE = '\u0004';
        public const uint FT_BAUD_115200 = 115200;


        /// <summary>
        /// Nonzero statuses a call may return in place of FT_OK. read_EEPROM and write_EEPROM add
        /// two statuses together, so their result need not be one of these codes.
        /// </summary>
        public const uint FT_INVALID_HANDLE = 1;
        public const uint FT_DEVICE_NOT_FOUND = 2;
        public const uint FT_DEVICE_NOT_OPENED = 3;
        public const uint FT_IO_ERROR = 4;
        public const uint FT_INSUFFICIENT_RESOURCES = 5;
        public const uint FT_INVALID_PARAMETER = 6;
        public const uint FT_INVALID_BAUD_RATE = 7;
        public const uint FT_DEVICE_NOT_OPENED_FOR_ERASE = 8;
        public const uint FT_DEVICE_NOT_OPENED_FOR_WRITE = 9;
        public const uint FT_FAILED_TO_WRITE_DEVICE = 10;
        public const uint FT_EEPROM_READ_FAILED = 11;
        public const uint FT_EEPROM_WRITE_FAILED = 12;
        public const uint FT_EEPROM_ERASE_FAILED = 13;
        public const uint FT_EEPROM_NOT_PRESENT = 14;
        public const uint FT_EEPROM_NOT_PROGRAMMED = 15;
        public const uint FT_INVALID_ARGS = 16;
        public const uint FT_NOT_SUPPORTED = 17;
        public const uint FT_OTHER_ERROR = 18;


        /// PInvoke Declarations

        [DllImport("FTD2XX.dll", CharSet = CharSet.Ansi)]
        public static extern uint FT_ListDevices(
          void* pvArg1,
          void* pvArg2,
          uint dwFlags);

        /// <summary>
        /// Builds the driver's device table and returns its size. FT_GetDeviceInfoDetail indexes
        /// into that table, so this call must come first.
        /// </summary>
        [DllImport("FTD2XX.dll", CharSet = CharSet.Ansi)]
        public static extern uint FT_CreateDeviceInfoList(uint* lpdwNumDevs);

        /// <summary>
        /// Reads the EEPROM into pData, which must point at an unmanaged ft_program_data whose four
        /// string pointers already address writable buffers. The StringBuilder arguments receive
        /// the strings as ANSI text, sized by each builder's capacity.
        /// </summary>
        [DllImport("FTD2XX.dll", CharSet = CharSet.Ansi)]
        public unsafe static extern uint FT_EE_ReadEx(
          uint ftHandle,
          void* pData,
          StringBuilder Manufacturer,
          StringBuilder ManufacturerId,
          StringBuilder Description,
          StringBuilder SerialNumber);

        /// <summary>
        /// Reads up to bytesToRead bytes into buffer and stores the count actually read at
        /// bytesRead.
        /// </summary>
        [DllImport("FTD2XX.dll", CharSet = CharSet.Ansi)]
        public static extern uint FT_Read(
          uint ftHandle,
          void* buffer,
          uint bytesToRead,
          void* bytesRead);

        /// <summary>
        /// Reports one entry of the table built by FT_CreateDeviceInfoList. dwIndex runs from 0 to
        /// the count minus one, and the two builders receive the serial number and the description.
        /// </summary>
        [DllImport("FTD2XX.dll", CharSet = CharSet.Ansi)]
        public static extern uint FT_GetDeviceInfoDetail(
          uint dwIndex,
          uint* lpdwFlags,
          uint* lpdwType,
          uint* lpdwID,
          uint* lpdwLocId,
          StringBuilder pcSerialNumber,
          StringBuilder pcDescription,
          uint* ftHandle);

        /// <summary>
        /// Sets the pin mode of an open device: ucMask selects the pins and ucMode the mode.
        /// NorvoBex passes mask bytes such as 0xff and 0xf0 with mode 0x01.
        /// </summary>
        [DllImport("FTD2XX.dll", CharSet = CharSet.Ansi)]
        public static extern uint FT_SetBitMode(
          uint ftHandle,
          byte ucMask,
          byte ucMode);

        /// <summary>
        /// Stores one byte at ucMode, so the pointer must address a byte.
        /// </summary>
        [DllImport("FTD2XX.dll", CharSet = CharSet.Ansi)]
        public static extern uint FT_GetBitMode(
          uint ftHandle,
          void* ucMode);

        /// <summary>
        /// Opens a device and writes its handle to ftHandle. dwFlags, one of the FT_OPEN_BY values,
        /// decides whether pvArg1 is matched as a serial number, a description or a location.
        /// </summary>
        [DllImport("FTD2XX.dll", CharSet = CharSet.Ansi)]
        public static extern uint FT_OpenEx(
          StringBuilder pvArg1,
          uint dwFlags,
          uint* ftHandle);

        /// <summary>
        /// Releases a handle obtained from FT_OpenEx. The handle must not be used after this call.
        /// </summary>
        [DllImport("FTD2XX.dll", CharSet = CharSet.Ansi)]
        public static extern uint FT_Close(uint ftHandle);

        /// <summary>
        /// Sends dwBytesToWrite bytes from lpBuffer and stores the number sent at lpdwBytesWritten.
        /// </summary>
        [DllImport("FTD2XX.dll", CharSet = CharSet.Ansi)]
        public static extern uint FT_Write(
          uint ftHandle,
          void* lpBuffer,
          uint dwBytesToWrite,
          uint* lpdwBytesWritten);

        /// <summary>
        /// Programs the EEPROM from the struct at pData. The struct's string pointers must address
        /// null-terminated ANSI text that stays allocated until the call returns.
        /// </summary>
        [DllImport("FTD2XX.dll", CharSet = CharSet.Ansi)]
        public unsafe static extern uint FT_EE_ProgramEx(
          uint ftHandle,
          void* pData,
          StringBuilder Manufacturer,
          StringBuilder ManufacturerId,
          StringBuilder Description,
          StringBuilder SerialNumber);

        /// <summary>
        /// Makes the device re-enumerate on the bus. NorvoBex calls it after programming and before
        /// closing the handle.
        /// </summary>
        [DllImport("FTD2XX.dll", CharSet = CharSet.Ansi)]
        public static extern uint FT_CyclePort(uint ftHandle);

        [DllImport("FTD2XX.dll", CharSet = CharSet.Ansi)]
        public unsafe static extern uint FT_SetFlowControl(
          uint ftHandle,
          ushort usFlowControl,
          char uXon,
          char uXoff);

        [DllImport("FTD2XX.dll", CharSet = CharSet.Ansi)]
        public static extern uint FT_SetDataCharacteristics(
          uint ftHandle,
          Char WordLength,
          Char uStopBits,
          Char uParity);

        /// <summary>
        /// Takes the rate itself in bits per second, as FT_BAUD_115200 = 115200 shows.
        /// </summary>
        [DllImport("FTD2XX.dll", CharSet = CharSet.Ansi)]
        public static extern uint FT_SetBaudRate(
          uint ftHandle,
          uint dwBaudRate);

        /// <summary>
        /// Sets the read and write timeouts for an open handle, one value for each direction.
        /// </summary>
        [DllImport("FTD2XX.dll", CharSet = CharSet.Ansi)]
        public static extern uint FT_SetTimeouts(
          uint ftHandle,
          uint dwReadTimeout,
          uint dwWriteTimeout);

        [DllImport("FTD2XX.dll", CharSet = CharSet.Ansi)]
        public static extern uint FT_Purge(
          uint ftHandle,
          uint dwMask);

        /// <summary>
        /// Native layout of the EEPROM block. Marshalling copies the fields in declaration order,
        /// so their order and types must match what the driver expects; reordering a field shifts
        /// every field after it.
        /// </summary>
        public struct ft_program_data
        {
            public uint Signature1;
            public uint Signature2;
            public uint Version;
            public ushort VendorId;
            public ushort ProductId;
            /// <summary>
            /// Raw pointers rather than strings, so the caller owns the buffers. read_EEPROM points
            /// them at 128-byte allocations, and write_EEPROM points them at ANSI copies of the
            /// strings to program.
            /// </summary>
            public char* Manufacturer;
            public char* ManufacturerId;
            public char* Description;
            public char* SerialNumber;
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
    }
}
