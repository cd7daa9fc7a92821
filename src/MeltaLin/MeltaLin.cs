/*
 * Loads a native USB interface library through P/Invoke and brings up the first device found in
 * its neutral firmware mode. The constructor creates a log file and points the DLL search path at
 * a 32- or 64-bit subfolder. That choice only takes effect if it is made before the first WUSBLib
 * call loads the library. FindAndInitialize runs select firmware, open, version check, reset,
 * start and device info in that order, logging each failure and closing the handle on every
 * failure after the open. Test repeats the same sequence for device 0, then sends a fixed frame
 * over and over at 38400 baud.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace MeltaLin
{
    public class MeltaLin
    {
        /// <summary>
        /// Changes the folder Windows searches for DLLs loaded afterwards. The constructor uses it
        /// to choose which WUSBLib.dll build gets loaded.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "SetDllDirectory")]
        static extern bool SetDllDirectory(string lpPathName);

        #region WUSD Library
        /* Public Structures */
        public struct USBVERS
        {
            /// <summary>
            /// The struct is passed by ref to WUSB_GetVersion with the default sequential layout,
            /// so the field order must match what the library fills in. FindAndInitialize reads
            /// dwDllVers, dwDrvVers and dwFWVers.
            /// </summary>
            public uint cb;
            public uint dwDllVers;
            public uint dwDrvVers;
            public uint dwFWProgID;
            public uint dwFWVers;
        }

        /// <summary>
        /// Program IDs passed to WUSB_SelectFirmware. The shown code only selects USB_PROG_NEUTRAL,
        /// and does so before any WUSB_Neutral_ call.
        /// </summary>
        public const byte USB_PROG_LOADER = 0;
        public const byte USB_PROG_WBUS = 1;
        public const byte USB_PROG_TTZC = 2;
        public const byte USB_PROG_NEUTRAL = 3;
        public const byte USB_PROG_TTBMW = 4;
        public const byte USB_PROG_TTAudi = 5;
        public const byte USB_PROG_TT98 = 6;
        public const byte USB_PROG_GATEWAY = 99;

        // Neutral Related entities
        public const byte NEUTRAL_MODE_NO_PARITY = 0;
        /// <summary>
        /// Passed as bParity to WUSB_Neutral_SetBaud. No constant is defined for the value 2.
        /// </summary>
        public const byte NEUTRAL_MODE_EVEN_PARITY = 1;
        public const byte NEUTRAL_MODE_ODD_PARITY = 3;
        public const byte KLINE_HIGH = 1;
        public const byte KLINE_LOW = 0;

        // Neutral Status
        public const byte NEUTRAL_STATE_OK = 0;
        public const byte NEUTRAL_STATE_WRONG_ECHO = 1;
        public const byte NEUTRAL_STATE_NO_ECHO = 2;
        public const byte NEUTRAL_STATE_RX_OVERFLOW = 3;
        public const byte NEUTRAL_STATE_RX_ERROR = 4;

        /* General Functions */
        [DllImport("WUSBLib.dll")]
        public static extern Boolean WUSB_Present(uint n, ref byte pfDongle, ref uint pulSerNum, ref uint pulData1, ref uint pulData2);
        [DllImport("WUSBLib.dll")]
        public static extern Boolean WUSB_SelectFirmware(uint n, byte bProgID);
        [DllImport("WUSBLib.dll")]
        public static extern Boolean WUSB_Open(ref IntPtr pHandle, uint n);
        [DllImport("WUSBLib.dll")]
        public static extern Boolean WUSB_Close(ref IntPtr pHandle);
        [DllImport("WUSBLib.dll")]
        public static extern Boolean WUSB_Reset(IntPtr hUSB);
        [DllImport("WUSBLib.dll")]
        public static extern Boolean WUSB_Start(IntPtr hUSB);
        [DllImport("WUSBLib.dll")]
        public static extern Boolean WUSB_GetVersion(IntPtr hUSB, ref USBVERS pUSBVers);
        [DllImport("WUSBLib.dll")]
        public static extern Boolean WUSB_GetDeviceInfo(IntPtr hUSB, ref bool pfDongle, ref ulong pulSerNum, ref ulong pulData1, ref ulong pulData2);

        /* WUSBUSB Neutral Commands */
        [DllImport("WUSBLib.dll")]
        public static extern Boolean WUSB_Neutral_SetBaud(IntPtr hUSB, ushort usBaud, byte bParity);


        [DllImport("WUSBLib.dll")]
        public static extern Boolean WUSB_Neutral_SetTxState(IntPtr hUSB, byte bParity);

        [DllImport("WUSBLib.dll")]
        public static extern Boolean WUSB_Neutral_Status(IntPtr hUSB, ref byte pbStatus, ref byte pcbTx, ref byte pcbRx);


        /// <summary>
        /// pbLength is a byte, so a reported length can be at most 255. The managed array is
        /// marshaled as a pointer, so the caller must supply a buffer large enough for what the
        /// device returns.
        /// </summary>
        [DllImport("WUSBLib.dll")]
        public static extern Boolean WUSB_Neutral_Rx(IntPtr hUSB, [Out] [MarshalAs(UnmanagedType.LPArray, SizeConst = 256)] byte[] pbRxData, ref byte pbLength);

        /// <summary>
        /// bLength is a byte, so one call can send at most 255 bytes. A caller that casts a longer
        /// array length, as Test does, gets a wrapped count.
        /// </summary>
        [DllImport("WUSBLib.dll")]
        public static extern Boolean WUSB_Neutral_Tx(IntPtr hUSB, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] pbTxData, byte bLength);


        /// <summary>
        /// The relative name puts the log in the current working directory. FileMode.Create
        /// truncates any existing file, so each instance starts a fresh log. The field initializer
        /// runs before the constructor body.
        /// </summary>
        static string logFileName = "MelsatiaDiagnosticsLog.txt";
        StreamWriter logFileStreamWriter = new StreamWriter(new FileStream(logFileName,FileMode.Create));
       
        #endregion

        public MeltaLin()
        {
            // Each entry is pushed to the file as soon as it is written, without any Flush call.
            logFileStreamWriter.AutoFlush = true;
            // This checks the process's bitness, not the OS's. A 32-bit process on 64-bit Windows
            // therefore gets the 32bit folder, which matches the DLL it can actually load.
            if (Environment.Is64BitProcess)
            {
                LogDriverStatus("Selecting 64 bit driver");
                SetDllDirectory("64bit");
            }
            else
            {
                LogDriverStatus("Selecting 32 bit driver");
                SetDllDirectory("32bit");
            }
            
        }

        /// <summary>
        /// Prefixes a UTC timestamp, formatted with the current culture, to each entry. Any
        /// exception is swallowed, so a logging failure never interrupts device setup.
        /// </summary>
        private void LogDriverStatus(string status)
        {
            try
            {
                string dataStr = string.Format("{0} {1}", DateTime.Now.ToUniversalTime(), status);
                logFileStreamWriter.WriteLine(dataStr);
            }
            catch
            {

            }
        }


        /// <summary>
        /// Returns true only once the whole bring-up sequence succeeds, with serialNumber taken
        /// from WUSB_GetDeviceInfo. handleUSB is assigned right after the open, so only rely on it
        /// when the method returns true.
        /// </summary>
        public bool FindAndInitialize(out IntPtr handleUSB, out ulong serialNumber)
        {
            uint i;
            byte pfDongle = 0;
            uint pulSerNum = 0, pulData1 = 0, pulData2 = 0;
            IntPtr hUSB = IntPtr.Zero;
            USBVERS USBVers = new USBVERS();
            serialNumber = 0;
            handleUSB = IntPtr.Zero;
            LogDriverStatus("Scanning for Melsatia Diagnostics Module...");
            // Tries indexes 0 through 9. The first present device is handled, and the method
            // returns from inside the loop whether setup succeeds or fails. Later indexes are
            // therefore never tried once a device has been found.
            for (i = 0; i < 10;i++)
            {
                if (WUSB_Present(i, ref pfDongle, ref pulSerNum, ref pulData1, ref pulData2))
                {
                    
                    if (hUSB == IntPtr.Zero)
                    {
                        // Firmware is chosen by device index before a handle exists, so this step
                        // has to come before WUSB_Open.
                        if (WUSB_SelectFirmware(i, USB_PROG_NEUTRAL) == false)
                        {
                            LogDriverStatus("WUSB_SelectFirmware FAILED!");
                            return false;                        
                        }
                        if (WUSB_Open(ref hUSB, i) == false)
                        {
                            LogDriverStatus("WUSB_Open FAILED!");
                            return false;
                        }
                        handleUSB = hUSB;
                        if (WUSB_GetVersion(hUSB, ref USBVers) == false)
                        {
                            WUSB_Close(ref hUSB);
                            LogDriverStatus("WUSB_GetVersion FAILED!");
                            return false;
                        }

                        // These are raw uint comparisons. For example, a value of 0x00010000
                        // passes the driver check but fails both the DLL and firmware checks. The
                        // log line only reports the firmware value, in decimal.
                        if (USBVers.dwDllVers < 0x00010001 || USBVers.dwDrvVers < 0x00010000 || USBVers.dwFWVers < 0x00010001)
                        {
                            WUSB_Close(ref hUSB);
                            LogDriverStatus("WUSB_GetVersion, Wrong version, "+USBVers.dwFWVers.ToString());
                            return false;
                        }


                        // The device is reset and then started before its info is queried. Each
                        // failure closes the handle before returning.
                        if (WUSB_Reset(hUSB) == false)
                        {
                            WUSB_Close(ref hUSB);
                            LogDriverStatus("WUSB_Reset FAILED!");
                           
                            return false;
                        }


                        if (WUSB_Start(hUSB) == false)
                        {
                            WUSB_Close(ref hUSB);
                            LogDriverStatus("WUSB_Start FAILED!");
                            return false;
                        }

                        bool fDongle = false;
                        ulong pulSerialNum = 0, pulData_1 = 0, pulData_2 = 0;

                        if (WUSB_GetDeviceInfo(hUSB, ref fDongle, ref pulSerialNum, ref pulData_1, ref pulData_2) == false)
                        {
                            WUSB_Close(ref hUSB);
                            LogDriverStatus("WUSB_GetDeviceInfo FAILED!");
                            return false;
                        }

                        // Only the serial number is passed back. The dongle flag and the two data
                        // values are dropped.
                        serialNumber = pulSerialNum;
                        LogDriverStatus("Melsatia Diagnostics Module successfully loaded!");
                        return true;
                    }
                    else
                        LogDriverStatus("hUSB not zero!");

                }

            }
            LogDriverStatus("Melsatia Diagnostics Module not present...");
            return false;
        }





        /// <summary>
        /// Because Test is static, calling it does not run the constructor. SetDllDirectory is
        /// therefore only in effect if an instance was created earlier in the process. Only device
        /// index 0 is tried, and the steps mirror FindAndInitialize without any logging.
        /// </summary>
        public static void Test()
        {
            uint i = 0;
            byte pfDongle = 0;
            uint pulSerNum = 0, pulData1 = 0, pulData2 = 0;
            IntPtr hUSB = IntPtr.Zero;
            USBVERS USBVers = new USBVERS();
            if (WUSB_Present(i, ref pfDongle, ref pulSerNum, ref pulData1, ref pulData2))
            {

                if (hUSB == IntPtr.Zero)
                {
                    if (WUSB_SelectFirmware(i, USB_PROG_NEUTRAL) == false)
                    {
                        return;
                    }
                    if (WUSB_Open(ref hUSB, i) == false)
                    {
                        return;
                    }

                    if (WUSB_GetVersion(hUSB, ref USBVers) == false)
                    {
                        WUSB_Close(ref hUSB);
                        return;
                    }

                    if (USBVers.dwDllVers < 0x00010001 || USBVers.dwDrvVers < 0x00010000 || USBVers.dwFWVers < 0x00010001)
                    {
                        WUSB_Close(ref hUSB);
                        return;
                    }


                    if (WUSB_Reset(hUSB) == false)
                    {
                        WUSB_Close(ref hUSB);
                        return;
                    }

                    if (WUSB_Start(hUSB) == false)
                    {
                        WUSB_Close(ref hUSB);
                        return;
                    }

                    bool fDongle = false;
                    ulong pulSerialNum = 0, pulData_1 = 0, pulData_2 = 0;

                    if (WUSB_GetDeviceInfo(hUSB, ref fDongle, ref pulSerialNum, ref pulData_1, ref pulData_2) == false)
                    {
                        WUSB_Close(ref hUSB);
                        return;
                    }

                    // After a half-second pause, the device is set to 38400 baud with no parity.
                    // The loop then sends the five bytes 0 to 4 a thousand times, 250 ms apart, so
                    // the call blocks for about 250 seconds.
                    Thread.Sleep(500);
                    byte[] data = new byte[] {0,1,2,3,4 };
                    if (WUSB_Neutral_SetBaud(hUSB, 38400, NEUTRAL_MODE_NO_PARITY) == true)
                    {
                        for (int c = 0; c < 1000; c++)
                        {
                            WUSB_Neutral_Tx(hUSB, data, (byte)data.Length);
                            Thread.Sleep(250);
                           
                        }
                    }
                    
                }

            }
        }
    }
}
