using System;
using System.Text;
using NorvoBex;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading;

namespace bratador
{
    public class top16dio
    {
     private static Mutex mut = new Mutex();

     /*holds the serial number of the bratador top16dio*/
     private static ArrayList serialNumbers = new ArrayList();


        /*
            Helper function to convert a hex char to a nibble
        */
        private static int hexcharToNibble(char hex)
        {
            int v = 0;
            if (hex >= '0' && hex <= '9')
            {
                // The character ranges here are uppercase only, so a lowercase reply digit such as
                // 'a' returns -1 and is handled as an invalid response.
                v |= (hex - '0');
            }
            else if (hex >= 'A' && hex <= 'F')
            {
                v = 10 + (hex - 'A');
            }
            else
            {
                v = -1;
            }
            return v;
        }
        /*
            Helper function to convert a nibble to a hex char
        */
        private static char nibbleToHexchar(byte b)
        {
            char c = 'X';
            // Values from 0 to 9 map to '0'-'9' and 10 to 15 map to 'A'-'F'; anything above 15
            // returns 'X', so callers mask each value to a nibble before calling.
            if (b >= 0 && b <= 9)
            {
                c = (char)(b + '0');
            }
            else if (b >= 9 && b <= 15)
            {
                c = (char)(b - 10 + 'A');
            }
            return c;
        }

        /*
            Simple function to write out a message to console
        */
        private static void write(string s)
        {
            Console.Out.WriteLine(s);
        }


        //library methods

        /*
            This function lists all the BRATADOR bratador top16dio. 
        */
        public static ArrayList getSerialNumbers() {
            // This call rescans and replaces the shared list, and returns the same ArrayList
            // instance that getSerialNumbersNoScan returns, so earlier references see the change.
            listBRATADORTop16dio();
            return serialNumbers;
         }
        /*
            This function returns the already scanned serial numbers...
            It allows you to run performance critical operations without
            incurring the performance penalty of scanning
        */
        public static ArrayList getSerialNumbersNoScan() {
            // This returns an empty list until getSerialNumbers has run at least once.
            return serialNumbers;
        }

       /* 
            This function takes one string parameter (the serial number)
            and returns an unsigned 32bit integer. If the returned integer
            is 0 then the function failed to open the bratador top16dio board. 
            Otherwise the integer returned is the handle for that board.
            Use this when interfacing with the other library functions.
        */
        public static unsafe uint OpenTOP16DIOBoard(string boardName)
        {
           uint Handle;
           uint Status;

           StringBuilder serialnumber = new StringBuilder(boardName);

           // The device is opened by serial number. A handle of 0 signals failure to the
           // caller, so the handle is only returned on success.
           Status = FTDI_MM232.FT_OpenEx(serialnumber, FTDI_MM232.FT_OPEN_BY_SERIAL_NUMBER, &Handle);

           if (Status != FTDI_MM232.FT_OK)
           {
               //Error Opening Device
               return 0;
           }

           // Summing the status codes only tells whether any setup step failed, not which one. The
           // port is set to 8 data bits, 115200 baud and 500 ms read and write timeouts, and its
           // buffers are purged.
           Status += FTDI_MM232.FT_SetFlowControl(Handle, FTDI_MM232.FT_FLOW_NONE, '\0', '\0');
           Status += FTDI_MM232.FT_SetDataCharacteristics(Handle, FTDI_MM232.FT_BITS_8, FTDI_MM232.FT_STOP_BITS_1, FTDI_MM232.FT_PARITY_NONE);
           Status += FTDI_MM232.FT_SetBaudRate(Handle, FTDI_MM232.FT_BAUD_115200);
           Status += FTDI_MM232.FT_SetTimeouts(Handle, 1000 / 2, 1000 / 2);
           Status += FTDI_MM232.FT_Purge(Handle, FTDI_MM232.FT_PURGE_TX | FTDI_MM232.FT_PURGE_RX);
           if (Status != FTDI_MM232.FT_OK)
           {
               // The handle is closed here so that a partly configured device is not left open.
               FTDI_MM232.FT_Close(Handle);
               return 0;
           }

           return Handle;
        }


        /*
            This function takes one unsigned 32 bit integer (the handle) and
            will close the board. It will return 0 on success and non zero on failure.
        */
        public static uint CloseTop16DIOBoard(uint Handle)
        {
            return FTDI_MM232.FT_Close(Handle);
        }


        /*
            This function takes three parameteres.
            The first is the handle of the board. The second is a bitmask between 0 and 255.
            This lets you set which outputs you want to toggle. The bitmask is AND'd with the 
            value of the next parameter to see if the selected outputs need to be toggled on or off.
            If the bits are high than those outputs are toggled on if the bits are low those outputs
            are toggled off. The return value is either -4 on error or the new value of all the 
            outputs between 0 and 255. It performs multithreaded locks around the serial writes
            and reads. So multiple threads can access the same BratadorUsbGPIO board.
        */
        public static unsafe int SetOutputs(uint Handle, byte mask, byte set)
        {
            // A single static mutex covers every handle, so calls to different boards are
            // serialised as well as calls to the same board. Every return path after this point
            // must call ReleaseMutex, or later callers will block.
            mut.WaitOne();
            uint c;
            uint dw;
            int rval = -1;
            bool tryAgain = true;
            int tries = 3;
            string cAnsi = "";
            string s = "";

            if (set >= 1)
            {
                // The set pattern and then the mask are sent as two uppercase hex digits each; with
                // mask 0xA5 and set 0x81 the command is "#81A5\r", six characters, which matches
                // the six bytes written below.
                s = string.Format("#" + nibbleToHexchar((byte)((set & 0xf0) >> 4)) + nibbleToHexchar((byte)(set & 0x0f)) + nibbleToHexchar((byte)((mask & 0xf0) >> 4)) + nibbleToHexchar((byte)(mask & 0x0f)) + "\r", "");
            }
            else
            {
                // A set of 0 turns every output under the mask off.
                s = string.Format("#00" + nibbleToHexchar((byte)((mask & 0xf0) >> 4)) + nibbleToHexchar((byte)(mask & 0x0f)) + "\r", "");

            }


            // There are three attempts in all. A reply that is short, an echo, or malformed purges
            // both buffers and retries, but a failed FT_Write or FT_Read returns -4 at once
            // without retrying.
            while (tryAgain && tries > 0)
            {
                tryAgain = false;
                tries--;

                //calculate our write bytes
                IntPtr writeBytes = Marshal.StringToCoTaskMemAnsi(s);

                // Do write to check response from controller
                c = FTDI_MM232.FT_Write(Handle, (void*)writeBytes, 6, &dw);
                // The unmanaged copy is freed before the status check, so it is not leaked when
                // the write fails.
                Marshal.FreeCoTaskMem(writeBytes);
                if (c != FTDI_MM232.FT_OK)
                {
                    mut.ReleaseMutex();
                    return -4;
                }

                //alocate our allocation buffer
                IntPtr allocationBuffer = Marshal.AllocCoTaskMem(100);

                //calculate teh allocation bytes
                c = FTDI_MM232.FT_Read(Handle, (void*)allocationBuffer, 6, &dw);

                //copy the ptr to teh buffer into a c sharp type
                cAnsi = Marshal.PtrToStringAnsi(allocationBuffer, (int)dw);

                //cleanup c type buffer
                Marshal.FreeCoTaskMem(allocationBuffer);

                //check for error on read
                if (c != FTDI_MM232.FT_OK)
                {
                    mut.ReleaseMutex();
                    return -4;
                }

                //see if the read character is correct
                if (dw >= 6 && cAnsi.Length >= 5)
                {
                    if (cAnsi[0] != '>')
                    {
                        //must have got an echo back of the write
                        tryAgain = true;
                    }
                    else
                    {
                        // The new output state is read from characters 3 and 4 of the reply, while
                        // GetInputs reads characters 1 and 2; a reply of ">xxA5" gives 0xA5, which
                        // is 165.
                        rval = hexcharToNibble(cAnsi[3]);
                        rval = rval << 4;
                        rval |= hexcharToNibble(cAnsi[4]);

                        // hexcharToNibble returns -1 for any character outside 0-9 and A-F, so a
                        // bad digit leaves rval negative and the loop retries instead of returning
                        // garbage.
                        if (rval > 255 || rval < 0)
                        {
                            //invalid response, try again
                            tryAgain = true;
                        }
                    }
                }
                else
                {
                    //flush out the buffer
                    tryAgain = true;
                }


                if (tryAgain)
                {
                    // The purge clears both the receive and the transmit buffers, so a stale
                    // reply from a failed attempt cannot be read as the answer to the next one.
                    FTDI_MM232.FT_Purge(Handle, FTDI_MM232.FT_PURGE_TX | FTDI_MM232.FT_PURGE_RX);
                }
            }

            // tryAgain is still set only when all three attempts failed.
            if (tryAgain)
            {
                mut.ReleaseMutex();
                return -4;
            }

            mut.ReleaseMutex();

            return rval;
        }

        
        /*
            This function takes one parameter, the Handle of the board.
            It returns either -4 on error or the value of all the 
            inputs as an unsigned 8 bit value. It performs multithreaded locks 
            around the serial writes and reads. So multiple threads can access
            the same BratadorUsbGPIO board
        */
        public static unsafe int GetInputs(uint Handle)
        {
            mut.WaitOne();
            uint c;
            uint dw;
            int rval = -1;
            bool tryAgain = true;
            int tries = 3;
            string cAnsi = "";
            string s = "";


            // This command is exactly six bytes, the length written below.
            s = "#SSSS\r";


            while (tryAgain && tries > 0)
            {
                tryAgain = false;
                tries--;

                //calculate our write bytes
                IntPtr writeBytes = Marshal.StringToCoTaskMemAnsi(s);

                // Do write to check response from controller
                c = FTDI_MM232.FT_Write(Handle, (void*)writeBytes, 6, &dw);
                Marshal.FreeCoTaskMem(writeBytes);
                if (c != FTDI_MM232.FT_OK)
                {
                    mut.ReleaseMutex();
                    return -4;
                }

                //alocate our allocation buffer
                IntPtr allocationBuffer = Marshal.AllocCoTaskMem(100);

                //calculate teh allocation bytes
                c = FTDI_MM232.FT_Read(Handle, (void*)allocationBuffer, 6, &dw);

                //copy the ptr to teh buffer into a c sharp type
                cAnsi = Marshal.PtrToStringAnsi(allocationBuffer, (int)dw);

                //cleanup c type buffer
                Marshal.FreeCoTaskMem(allocationBuffer);

                //check for error on read
                if (c != FTDI_MM232.FT_OK)
                {
                    mut.ReleaseMutex();
                    return -4;
                }

                //see if the read character is correct
                if (dw >= 6 && cAnsi.Length >= 5)
                {
                    if (cAnsi[0] != '>')
                    {
                        //must have got an echo back of the write
                        tryAgain = true;
                    }
                    else
                    {
                        // Input state is read from reply characters 1 and 2, so ">5A.." gives
                        // 0x5A, which is 90.
                        rval = hexcharToNibble(cAnsi[1]);
                        rval = rval << 4;
                        rval |= hexcharToNibble(cAnsi[2]);

                        if (rval > 255 || rval < 0)
                        {
                            //invalid response, try again
                            tryAgain = true;
                        }
                    }
                }
                else
                {
                    //flush out the buffer
                    tryAgain = true;
                }


                if (tryAgain)
                {
                    FTDI_MM232.FT_Purge(Handle, FTDI_MM232.FT_PURGE_TX | FTDI_MM232.FT_PURGE_RX);
                }
            }


            if (tryAgain)
            {
                mut.ReleaseMutex();
                return -4;
            }

            mut.ReleaseMutex();

            return rval;
        }

        /*
            This function takes 3 parameters. The Handle, the pwm value and the output.
            It returns either -4 on error or 0 on success. 
        */
        public static unsafe int SetPWM(uint Handle, byte pwm, byte output)
        {
            mut.WaitOne();
            uint c;
            uint dw;
            bool tryAgain = true;
            int tries = 3;
            string cAnsi = "";
            string s = "";


            if (pwm <= 15)
            {
                // Outputs are masked to a single hex digit. A pwm of 15 or less is padded with "0"
                // so the command is always six bytes; pwm 7 on output 2 gives "#P207\r".
                s = string.Format("#P" + nibbleToHexchar((byte)(output & 0x0f)) + "0" + nibbleToHexchar((byte)(pwm & 0x0f)) + "\r");
            }
            else
            {
                // pwm 200 on output 3 gives "#P3C8\r".
                s = string.Format("#P" + nibbleToHexchar((byte)(output & 0x0f)) +
                nibbleToHexchar((byte)((pwm & 0xf0) >> 4)) + nibbleToHexchar((byte)(pwm & 0x0f)) + "\r");
            }
        

            while (tryAgain && tries > 0)
            {
                tryAgain = false;
                tries--;

                //calculate our write bytes
                IntPtr writeBytes = Marshal.StringToCoTaskMemAnsi(s);

                // Do write to check response from controller
                c = FTDI_MM232.FT_Write(Handle, (void*)writeBytes, 6, &dw);
                Marshal.FreeCoTaskMem(writeBytes);
                if (c != FTDI_MM232.FT_OK)
                {
                    mut.ReleaseMutex();
                    return -4;
                }

                //alocate our allocation buffer
                IntPtr allocationBuffer = Marshal.AllocCoTaskMem(100);

                //calculate teh allocation bytes
                c = FTDI_MM232.FT_Read(Handle, (void*)allocationBuffer, 4, &dw);

                //copy the ptr to teh buffer into a c sharp type
                cAnsi = Marshal.PtrToStringAnsi(allocationBuffer, (int)dw);

                //cleanup c type buffer
                Marshal.FreeCoTaskMem(allocationBuffer);

                //check for error on read
                if (c != FTDI_MM232.FT_OK)
                {
                    mut.ReleaseMutex();
                    return -4;
                }

                //see if the read character is correct
                if (dw >= 4)
                {
                    if (cAnsi[0] != '>')
                    {
                        //must have got an echo back of the write
                        tryAgain = true;
                    }
                }
                else
                {
                    //flush out the buffer
                    tryAgain = true;
                }


                if (tryAgain)
                {
                    FTDI_MM232.FT_Purge(Handle, FTDI_MM232.FT_PURGE_TX | FTDI_MM232.FT_PURGE_RX);
                }
            }

            if (tryAgain)
            {
                mut.ReleaseMutex();
                return -4;
            }

            mut.ReleaseMutex();

            return 0;
        }

        /*
            This function takes 3 parameters. The first is the Handle. The second is the input
            to read 1-8 and the third is the gain of the input which must be in the ranage of T-Z.
            This function returns either -4 on error, -3 for an invalid gain, or the 16 bit count value. 
        */
        public static unsafe int readAnalogInput(uint Handle,int input,char gain)
        {
            mut.WaitOne();
            uint c;
            uint dw;
            int rval = -1;
            bool tryAgain = true;
            int tries = 3;
            string cAnsi = "";
            string s = "";


            // An out-of-range input returns -4, the same code used for I/O errors, while a bad
            // gain returns -3.
            if (input < 1 || input > 8)
            //check range of input parameter
            {
                mut.ReleaseMutex();
                return -4;
            }

            if (gain > 'Z' || gain < 'T')
            {
                mut.ReleaseMutex();
                return -3;
            }

            // This command is four characters long, and four bytes are written below.
            s = string.Format("#" + gain +
            nibbleToHexchar((byte)input) + "\r");


            while (tryAgain && tries > 0)
            {
                tryAgain = false;
                tries--;

                //calculate our write bytes
                IntPtr writeBytes = Marshal.StringToCoTaskMemAnsi(s);

                // Do write to check response from controller
                c = FTDI_MM232.FT_Write(Handle, (void*)writeBytes, 4, &dw);
                Marshal.FreeCoTaskMem(writeBytes);
                if (c != FTDI_MM232.FT_OK)
                {
                    mut.ReleaseMutex();
                    return -4;
                }

                //alocate our allocation buffer
                IntPtr allocationBuffer = Marshal.AllocCoTaskMem(100);

                //calculate teh allocation bytes
                //5 for gain and count chars, 1 for the carriage return
                c = FTDI_MM232.FT_Read(Handle, (void*)allocationBuffer, 6, &dw);

                //copy the ptr to teh buffer into a c sharp type
                cAnsi = Marshal.PtrToStringAnsi(allocationBuffer, (int)dw);

                //cleanup c type buffer
                Marshal.FreeCoTaskMem(allocationBuffer);

                //check for error on read
                if (c != FTDI_MM232.FT_OK)
                {
                    mut.ReleaseMutex();
                    return -4;
                }

                //see if the read character is correct
                if (dw >= 6 && cAnsi.Length >= 5)
                {
                    if (cAnsi[0] != '>')
                    {
                        //must have got an echo back of the write
                        tryAgain = true;
                    }
                    else
                    {
                        //store result
                        rval = hexcharToNibble(cAnsi[1]);
                        rval = rval << 4;
                        rval |= hexcharToNibble(cAnsi[2]);
                        rval = rval << 4;
                        rval |= hexcharToNibble(cAnsi[3]);
                        rval = rval << 4;
                        rval |= hexcharToNibble(cAnsi[4]);

                        if (rval < 0)
                        {
                            //invalid response, try again
                            tryAgain = true;
                        }
                    }
                }
                else
                {
                    //flush out the buffer
                    tryAgain = true;
                }


                if (tryAgain)
                {
                    FTDI_MM232.FT_Purge(Handle, FTDI_MM232.FT_PURGE_TX | FTDI_MM232.FT_PURGE_RX);
                }
            }

            if (tryAgain)
            {
                mut.ReleaseMutex();
                return -4;
            }

            mut.ReleaseMutex();

            return rval;
        }

       /*
            This function takes two parameters. The first is the board handle and the second is the
            input to read. The value read is returned as a 16 bit count value. Otherwise -4 is returned
            to signal an error. 
        */
        public static unsafe int readInputCount(uint Handle, int input)
        {
            mut.WaitOne();
            uint c;
            uint dw;
            int rval = -1;
            bool tryAgain = true;
            int tries = 3;
            string cAnsi = "";
            string s = "";


            if (input < 1 || input > 8)
            //check range of input parameter
            {
                mut.ReleaseMutex();
                return -4;
            }

            // The same four-character command is written as four bytes, as in readAnalogInput.
            s = string.Format("#I" + nibbleToHexchar((byte)input) + "\r", "");

            while (tryAgain && tries > 0)
            {
                tryAgain = false;
                tries--;

                //calculate our write bytes
                IntPtr writeBytes = Marshal.StringToCoTaskMemAnsi(s);

                // Do write to check response from controller
                c = FTDI_MM232.FT_Write(Handle, (void*)writeBytes, 4, &dw);
                Marshal.FreeCoTaskMem(writeBytes);
                if (c != FTDI_MM232.FT_OK)
                {
                    mut.ReleaseMutex();
                    return -4;
                }

                //alocate our allocation buffer
                IntPtr allocationBuffer = Marshal.AllocCoTaskMem(100);

                //calculate teh allocation bytes
                c = FTDI_MM232.FT_Read(Handle, (void*)allocationBuffer, 6, &dw);

                //copy the ptr to teh buffer into a c sharp type
                cAnsi = Marshal.PtrToStringAnsi(allocationBuffer, (int)dw);

                //cleanup c type buffer
                Marshal.FreeCoTaskMem(allocationBuffer);

                //check for error on read
                if (c != FTDI_MM232.FT_OK)
                {
                    mut.ReleaseMutex();
                    return -4;
                }

                //see if the read character is correct
                if (dw >= 6 && cAnsi.Length >= 5)
                {
                    if (cAnsi[0] != '>')
                    {
                        //must have got an echo back of the write
                        tryAgain = true;
                    }
                    else
                    {
                        //store result
                        rval = hexcharToNibble(cAnsi[1]);
                        rval = rval << 4;
                        rval |= hexcharToNibble(cAnsi[2]);
                        rval = rval << 4;
                        rval |= hexcharToNibble(cAnsi[3]);
                        rval = rval << 4;
                        rval |= hexcharToNibble(cAnsi[4]);

                        if (rval < 0)
                        {
                            //invalid response, try again
                            tryAgain = true;
                        }
                    }
                }
                else
                {
                    //flush out the buffer
                    tryAgain = true;
                }


                if (tryAgain)
                {
                    FTDI_MM232.FT_Purge(Handle, FTDI_MM232.FT_PURGE_TX | FTDI_MM232.FT_PURGE_RX);
                }
            }

            if (tryAgain)
            {
                mut.ReleaseMutex();
                return -4;
            }

            mut.ReleaseMutex();

            return rval;
        }



        /*
            Helper function to find all BRATADOR top16dio devices
        */
        private static unsafe void listBRATADORTop16dio()
        {
            mut.WaitOne();
            UInt32 originalNumDevices;
            UInt32 newNumDevices;
            UInt32 OldDevFlags, OldDevType, OldDevLocID, OldDevID;
            StringBuilder serialnumber = new StringBuilder(255);
            UInt32 OldDevHandle;
            StringBuilder descriptionbuffer = new StringBuilder(255);

            // FT_LIST_NUMBER_ONLY asks only for the number of devices; the count is then refreshed
            // by FT_CreateDeviceInfoList, which sets the bound for the loop.
            FTDI_MM232.FT_ListDevices(&originalNumDevices, &newNumDevices, FTDI_MM232.FT_LIST_NUMBER_ONLY);

            write("\n\n\n" + "FTDI Devices = " + originalNumDevices.ToString());

            write("");

            FTDI_MM232.FT_CreateDeviceInfoList(&originalNumDevices);

            write("Device\t\t\tSerialNumber");
            write("----------------------------------------------------------");
            write("");

            // The list is cleared while the mutex is held, so readers inside the other locked
            // calls never see a half-built list.
            serialNumbers.Clear();

            for (UInt32 loop = 0; loop < originalNumDevices; loop++)
            {
                FTDI_MM232.FT_GetDeviceInfoDetail(loop, &OldDevFlags, &OldDevType,
                                                     &OldDevID, &OldDevLocID,
                                                     serialnumber, descriptionbuffer, &OldDevHandle);

                // Only an exact description match is kept, so devices with any other description
                // are left out of the list.
                if (descriptionbuffer.ToString()== "BRATADOR TOP16DIO")
                {
                write(descriptionbuffer.ToString() + "\t\t" + serialnumber.ToString());
                serialNumbers.Add(serialnumber.ToString());
                }

            }
            write("\n\n\n");
            mut.ReleaseMutex();
        }




    }
}
