using System;
using System.Collections;
using System.Globalization;
using System.Text;
using NorvoBex;
using System.Threading;

namespace bratador
{

    /// <summary>
    /// This class defines just the static methods for interfacing with the TOP16 DIO board.
    /// Methods of exception are those that work on the actual currently open device.
    /// </summary>
    public class top16dioII
    {
        /// <summary>
        /// I know that UInt32's are OK I just wanted to use the same base type throughout
        /// in order to minimize the amount of casting that must be done. This prevents certain coding
        /// errors from occurring.
        /// </summary>


        // CLASS VARIABLES
        static private Mutex mut = new Mutex();
        /// <summary>
        /// Filled only by listBRATADORTop16dio, which clears it first. Callers holding the reference
        /// see its contents change on the next scan.
        /// </summary>
        static private ArrayList serialNumbers = new ArrayList();


        

        // HELPER METHODS
        static private Int32 hexcharToNibble(char hex)
        {
            Int32 b = 0;
            if (hex >= '0' && hex <= '9')
                b |= hex - '0';
            else if (hex >= 'A' && hex <= 'F')
                b = 10 + (hex - 'A');
            else
                b = -1;

            return b;
        }

        /// <summary>
        /// Values 0 to 15 give '0'-'9' or 'A'-'F'; anything larger gives 'X'. For example, 11 gives
        /// 'B'.
        /// </summary>
        static private char nibbleToHexchar(byte b)
        {
            char e = 'X';
            if (b >= 0 && b <= 0x9)
                e = (char)(b + '0');
            else if (b >= 0x9 && b <= 0xF)
                e = (char)(b - 10 + 'A');

            return e;
        }

        private static void write(string s)
        {
            Console.Out.WriteLine(s);

        }

        /// <summary>
        /// Rescans the bus before returning, so this blocks on the shared mutex and prints the
        /// device table to the console. The list returned is the same instance that every later
        /// scan clears and refills.
        /// </summary>
        public static ArrayList getSerialNumbers()
        {

            listBRATADORTop16dio();

            return serialNumbers;
        }


        //makes ArrayList of serialNumbers available without refreshing
        public static ArrayList getSerialNumbersNoScan()
        {

            // Returns the list from the most recent scan with no bus access. It is empty until
            // getSerialNumbers has run at least once.
            return serialNumbers;
        }

        /// <summary>
        /// reopens the connection to a board that has already been enumerated.
        /// This is needed because the original objects created by listBRATADORTop16dio were
        /// disposed of thus wiping out the previous connection.
        /// </summary>
        /// <param name="boardName"></param>
        /// <returns></returns>
        public static unsafe UInt32 OpenTOP16DIOBoard(String boardName)
        {
            UInt32 err, handle;
            StringBuilder bNm = new StringBuilder(boardName);

            // A return of 0 always means failure. Callers must treat 0 as no connection rather
            // than as a handle.
            err = FTDI_MM232.FT_OpenEx(bNm, FTDI_MM232.FT_OPEN_BY_SERIAL_NUMBER, &handle);
            if (err != FTDI_MM232.FT_OK)
                return 0;

            /* additional setup config for COM port */
            err += FTDI_MM232.FT_SetFlowControl(handle, FTDI_MM232.FT_FLOW_NONE, (char)0, (char)0);
            err += FTDI_MM232.FT_SetDataCharacteristics(handle, FTDI_MM232.FT_BITS_8, FTDI_MM232.FT_STOP_BITS_1, FTDI_MM232.FT_PARITY_NONE);
            err += FTDI_MM232.FT_SetBaudRate(handle, FTDI_MM232.FT_BAUD_115200);
            // Read and write time out after 500 ms. A board that never answers therefore costs
            // about 1.5 s over the three attempts.
            err += FTDI_MM232.FT_SetTimeouts(handle, 500, 500);
            // Clears stale bytes so the first reply read belongs to the first command sent.
            err += FTDI_MM232.FT_Purge(handle, FTDI_MM232.FT_PURGE_TX | FTDI_MM232.FT_PURGE_RX);
            if (err != FTDI_MM232.FT_OK)
            {
                FTDI_MM232.FT_Close(handle);
                return 0;
            }


            return (handle);
        }

        /// <summary>
        /// Returns the D2XX status code directly; FT_OK means the handle was closed.
        /// </summary>
        public static UInt32 CloseTop16DIOBoard(UInt32 Handle)
        {
            return FTDI_MM232.FT_Close(Handle);
        }

        /// <summary>
        /// Writes the DIO output pattern as selected by mask with the given 
        /// values supplied in set.   Mask is the bit mask representing the relays
        /// and set is a field with 0 meaning to keed the outputs off and none-zero
        /// meaning turn them on for the particular bits set in the appropriate bit of
        /// mask.
        /// 
        /// For example suppose we want outputs 1,5,7,8 on and we will leave others
        /// alone, and all but relay 3 on an other relay alone, we would call
        ///
        ///     top16dioII.SetOutputs(Handle, (Byte)0x9B, (Byte)1);
        ///     top16dioII.SetOutputs(Handle, (Byte)0x0A, (Byte)0);
        /// </summary>
        /// <param name="Handle"></param>
        /// <param name="mask"></param>
        /// <param name="set"></param>
        /// <returns></returns>
        public static unsafe int SetOutputs(UInt32 Handle, Byte mask, Byte set)
        {

            mut.WaitOne();
        



            int e = -1;
            UInt32 b;
            UInt32 lpdwAmountWritten;

            bool resend = true;
            int count = 3;

            string s = "";
            string s2 = "";

            // Builds "#FF" or "#00" followed by the mask as two hex digits. For example, mask 0x9B
            // with set 1 gives "#FF9B\r", which is exactly the 6 bytes written below.
            if (set >= 1)
                s2 = "#FF" + nibbleToHexchar((byte)((mask & 0xF0) >> 4)) +
                     nibbleToHexchar((byte)((mask & 0x0F))) + "\r";
            else
                s2 = "#00" + nibbleToHexchar((byte)((mask & 0xF0) >> 4)) +
                     nibbleToHexchar((byte)((mask & 0x0F))) + "\r";


            // At most three attempts. After any bad or short reply, both buffers are purged before
            // resending, so leftover bytes do not shift the next reply.
            while (resend && count > 0)
            {
                resend = false;
                count--;
                IntPtr ptrTmp = System.Runtime.InteropServices.Marshal.StringToCoTaskMemAnsi(s2);
                b = FTDI_MM232.FT_Write(Handle, (void*)ptrTmp, 6, &lpdwAmountWritten);
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(ptrTmp);
                if (b != FTDI_MM232.FT_OK)
                {
                    mut.ReleaseMutex();
                    return -4;
                }
                IntPtr replyBuffer = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(100);
                b = FTDI_MM232.FT_Read(Handle, (void*)replyBuffer, 6, &lpdwAmountWritten);
                s = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(replyBuffer, (int)lpdwAmountWritten);
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(replyBuffer);
                if (b != FTDI_MM232.FT_OK)
                {
                    mut.ReleaseMutex();
                    return -4;
                }
                // A reply counts as good only when it starts with '>'. The content after it is not
                // checked.
                if (lpdwAmountWritten >= 6 && s.Length >= 5)
                {
                    if (s[0] != '>')
                        resend = true;
                }
                else
                    resend = true;
                if (resend)
                    FTDI_MM232.FT_Purge(Handle, FTDI_MM232.FT_PURGE_TX | FTDI_MM232.FT_PURGE_RX);
            }

            if (resend)
            {
                mut.ReleaseMutex();
                return -4;
            }
            mut.ReleaseMutex();
            // Success returns -1 and every failure returns -4. Callers must test for -4, not for a
            // negative value.
            return (e);

        }

        /// <summary>
        /// Readx from the TOP16DIO the logic states of the input relays.   A 1 bit is logic 0 V
        /// (i.e. relay on) and a 0 bit is logic 3.3V (i.e. inpput off).   Only the lower 8 bits
        /// matter; -4 is returned if unsucccessful.
        /// </summary>
        /// <param name="Handle"></param>
        /// <returns></returns>
        public static unsafe int GetInputs(UInt32 Handle)
        {

            mut.WaitOne();

            int e = -1;
            UInt32 b;
            UInt32 lpdwAmountWritten;

            bool resend = true;
            int count = 3;


            string s = "";
            string s2 = "";

            // "#SSSS\r" is 6 characters, matching the write length.
            s2 = "#SSSS" + "\r";

            while (resend && count > 0)
            {
                resend = false;
                count--;
                IntPtr ptrTmp = System.Runtime.InteropServices.Marshal.StringToCoTaskMemAnsi(s2);
                b = FTDI_MM232.FT_Write(Handle, (void*)ptrTmp, 6, &lpdwAmountWritten);
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(ptrTmp);
                if (b != FTDI_MM232.FT_OK)
                {
                    mut.ReleaseMutex();
                    return -4;
                }
                IntPtr replyBuffer = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(100);
                b = FTDI_MM232.FT_Read(Handle, (void*)replyBuffer, 6, &lpdwAmountWritten);
                s = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(replyBuffer, (int)lpdwAmountWritten);
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(replyBuffer);
                if (b != FTDI_MM232.FT_OK)
                {
                    mut.ReleaseMutex();
                    return -4;
                }
                if (lpdwAmountWritten >= 6 && s.Length >= 5)
                {
                    if (s[0] != '>')
                        resend = true;
                    else
                    {
                        // The first two characters after '>' are read as one hex byte. For
                        // example, ">3C" gives 0x3C = 60. A bad digit makes a nibble -1, which
                        // drives the result negative and forces a resend.
                        e = hexcharToNibble(s[1]);
                        e <<= 4;
                        e |= hexcharToNibble(s[2]);
                        if (e > 0xFF || e < 0)
                            resend = true;
                    }
                }
                else
                    resend = true;
                if (resend)
                    FTDI_MM232.FT_Purge(Handle, FTDI_MM232.FT_PURGE_TX | FTDI_MM232.FT_PURGE_RX);
            }

            if (resend)
            {
                mut.ReleaseMutex();
                return -4;
            }
            mut.ReleaseMutex();
            return (e);

        }


        /// <summary>
        /// Set the TOP16 DIO board's binary representation for the duty cycle of the pulse
        /// width modulated outputs.   The duty cycle out of 16 is output.  The outputs are mapped
        /// as follows:
        ///     output     Board Pin
        ///        0              3
        ///        1              4
        ///        2              5
        ///        3              6
        ///        4              7
        ///        5              9
        ///        6             11
        ///        7             13
        /// 
        /// </summary>
        /// <param name="Handle"></param>
        /// <param name="pwm"></param>
        /// <param name="output"></param>
        /// <returns></returns>
        public static unsafe int SetPWM(UInt32 Handle, Byte pwm, Byte output)
        {

            mut.WaitOne();

            UInt32 b;
            UInt32 lpdwAmountWritten;

            bool resend = true;
            int count = 3;


            string s = "";
            string s2 = "";

            // Values up to 0xF get a leading '0' so the duty field is always two hex digits. For
            // example, output 3 with pwm 12 gives "#P30C\r". Only the low nibble of output is
            // sent.
            if (pwm <= 0xF)
                s2 = "#P" + nibbleToHexchar((byte)(output & 0x0F)) +
                    "0" + nibbleToHexchar((byte)(pwm & 0x0F)) + '\r';
            else
                s2 = "#P" + nibbleToHexchar((byte)(output & 0x0F)) +
                     nibbleToHexchar((byte)((pwm & 0xF0) >> 4)) +
                     nibbleToHexchar((byte)(pwm & 0x0F)) + '\r';


            while (resend && count > 0)
            {
                resend = false;
                count--;
                IntPtr ptrTmp = System.Runtime.InteropServices.Marshal.StringToCoTaskMemAnsi(s2);
                b = FTDI_MM232.FT_Write(Handle, (void*)ptrTmp, 6, &lpdwAmountWritten);
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(ptrTmp);
                if (b != FTDI_MM232.FT_OK)
                {
                    mut.ReleaseMutex();
                    return -4;
                }
                IntPtr replyBuffer = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(100);
                b = FTDI_MM232.FT_Read(Handle, (void*)replyBuffer, 4, &lpdwAmountWritten);
                s = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(replyBuffer, (int)lpdwAmountWritten);
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(replyBuffer);
                if (b != FTDI_MM232.FT_OK)
                {
                    mut.ReleaseMutex();
                    return -4;
                }
                // The reply is read as 4 bytes here, unlike the 6 or 10 bytes used elsewhere.
                if (lpdwAmountWritten >= 4)
                {
                    if (s[0] != '>')
                        resend = true;
                }
                else
                    resend = true;
                if (resend)
                    FTDI_MM232.FT_Purge(Handle, FTDI_MM232.FT_PURGE_TX | FTDI_MM232.FT_PURGE_RX);
            }

            if (resend)
            {
                mut.ReleaseMutex();
                return -4;
            }
            mut.ReleaseMutex();
            return (0);

        }



        /// <summary>
        /// Convert the input voltage, from 0.004 to 8.776 V.
        /// There are eight analog inputs, numbered 1-8.  Note that any
        /// of the eight inputs has to be appropriately jumperred in order for the
        /// TOP16DIO to connect that input to the DMMlike A/D converter.
        /// 
        /// Valid input arguments range from 1-8.
        /// 
        /// </summary>
        /// <param name="Handle"></param>
        /// <param name="input"></param>
        /// <returns></returns>
        public static unsafe double readAnalogInput(UInt32 Handle, int input)
        {

            mut.WaitOne();

            UInt32 b;
            UInt32 lpdwAmountWritten;


            bool resend = true;
            int count = 3;

            double result = 0;

            string s = "";
            string s2 = "";

            // Inputs outside 1-8 return -4 without touching the board. A reading of -4 V therefore
            // cannot be told apart from an error.
            if (input < 1 || input > 8)
            {
                mut.ReleaseMutex();
                return -4;
            }

            // "#z" plus one digit and '\r' makes 4 bytes, the length written below.
            s2 = "#z" + nibbleToHexchar((byte)(input)) + "\r";


            while (resend && count > 0)
            {
                resend = false;
                count--;
                IntPtr ptrTmp = System.Runtime.InteropServices.Marshal.StringToCoTaskMemAnsi(s2);
                b = FTDI_MM232.FT_Write(Handle, (void*)ptrTmp, 4, &lpdwAmountWritten);
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(ptrTmp);
                if (b != FTDI_MM232.FT_OK)
                {
                    mut.ReleaseMutex();
                    return -4;
                } 
                
                IntPtr replyBuffer = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(100);
                b = FTDI_MM232.FT_Read(Handle, (void*)replyBuffer, 10, &lpdwAmountWritten);
                s = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(replyBuffer, (int)lpdwAmountWritten);
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(replyBuffer);
                if (b != FTDI_MM232.FT_OK)
                {
                    mut.ReleaseMutex();
                    return -4;
                }
                // At least 10 characters must arrive, and only those 10 are requested.
                if (lpdwAmountWritten >= 6 && s.Length >= 10)
                {
                    if (s[0] != '>')
                        resend = true;
                    else
                    {
                        // Everything after '>' is parsed as a decimal number with a '.' point,
                        // whatever the current culture; a reply that is no number is resent.
                        if (!double.TryParse(s.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                            resend = true;
                    }
                }
                else
                    resend = true;
                if (resend)
                    FTDI_MM232.FT_Purge(Handle, FTDI_MM232.FT_PURGE_TX | FTDI_MM232.FT_PURGE_RX);
            }

            if (resend)
            {
                mut.ReleaseMutex();
                return -4;
            }
            mut.ReleaseMutex();
            return (result);

        }

        /// <summary>
        /// Read from the TOP16DIO 2^16 count.  There are eight input counters, numbered 1-8.  
        /// </summary>
        /// <param name="Handle"></param>
        /// <param name="input"></param>
        /// <returns></returns>
        public static unsafe int readInputCount(UInt32 Handle, int input)
        {

            mut.WaitOne();

            int e = -1;
            UInt32 b;
            UInt32 lpdwAmountWritten;


            bool resend = true;
            int count = 3;

            string s = "";
            string s2 = "";

            // The range check happens before any write, and the mutex is released on this early
            // return.
            if (input < 1 || input > 8)
            {
                mut.ReleaseMutex();
                return -4;
            }

            s2 = "#I" + nibbleToHexchar((byte)(input)) + "\r";


            while (resend && count > 0)
            {
                resend = false;
                count--;
                IntPtr ptrTmp = System.Runtime.InteropServices.Marshal.StringToCoTaskMemAnsi(s2);
                b = FTDI_MM232.FT_Write(Handle, (void*)ptrTmp, 4, &lpdwAmountWritten);
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(ptrTmp);
                if (b != FTDI_MM232.FT_OK)
                {
                    mut.ReleaseMutex();
                    return -4;
                }
                IntPtr replyBuffer = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(100);
                b = FTDI_MM232.FT_Read(Handle, (void*)replyBuffer, 6, &lpdwAmountWritten);
                s = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(replyBuffer, (int)lpdwAmountWritten);
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(replyBuffer);
                if (b != FTDI_MM232.FT_OK)
                {
                    mut.ReleaseMutex();
                    return -4;
                }
                if (lpdwAmountWritten >= 6 && s.Length >= 5)
                {
                    if (s[0] != '>')
                        resend = true;
                    else
                    {
                        // Four hex digits after '>' form a 16-bit count. For example, ">1A2F"
                        // gives 6703. As in GetInputs, a bad digit forces a resend.
                        e = hexcharToNibble(s[1]);
                        e <<= 4;
                        e |= hexcharToNibble(s[2]);
                        e <<= 4;
                        e |= hexcharToNibble(s[3]);
                        e <<= 4;
                        e |= hexcharToNibble(s[4]);
                        if (e < 0)
                            resend = true;
                    }
                }
                else
                    resend = true;
                if (resend)
                    FTDI_MM232.FT_Purge(Handle, FTDI_MM232.FT_PURGE_TX | FTDI_MM232.FT_PURGE_RX);
            }

            if (resend)
            {
                mut.ReleaseMutex();
                return -4;
            }
            mut.ReleaseMutex();
            return (e);

        }





        private static unsafe void listBRATADORTop16dio()
        {

            mut.WaitOne();

            UInt32 numDevs, index;
            UInt32 flags, type, id, locId;

            StringBuilder serialNumber = new StringBuilder(255);
            UInt32 handle;
            StringBuilder description = new StringBuilder(255);




            // This call only counts devices. The count is refreshed by FT_CreateDeviceInfoList,
            // which builds the table that FT_GetDeviceInfoDetail indexes.
            FTDI_MM232.FT_ListDevices(&numDevs, &index, FTDI_MM232.FT_LIST_NUMBER_ONLY);
            
            write(("\n\n" + "\nFTDI Devices = " + numDevs));
            write("");

            FTDI_MM232.FT_CreateDeviceInfoList(&numDevs);
            write("Device" + "\t\t\t" + "SerialNumber");
            write("----------------------------------------------------------");
            write("");


            // Clearing before the loop means a scan that finds no boards leaves the list empty
            // rather than stale.
            serialNumbers.Clear();
            for (index = 0; index < numDevs; index++)
            {
                FTDI_MM232.FT_GetDeviceInfoDetail(index, &flags, &type, &id, &locId, 
                    serialNumber, description, &handle);


                // Only devices whose description is exactly "TOP16II" are kept, by the serial
                // number that OpenTOP16DIOBoard later opens by.
                if (description.ToString() == "TOP16II")
                {

                    write(description.ToString() + "\t\t" + serialNumber.ToString());

                    serialNumbers.Add(serialNumber.ToString());
                }
            }

            write("\n\n" + "\n");

        mut.ReleaseMutex();
    }
    }
}
