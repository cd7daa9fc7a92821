/*
 * Runs a serial bootloader session on a background thread that uploads an encrypted firmware image
 * to a device and reports progress through a callback. The constructor hooks the port's receive
 * event, which appends incoming characters to a shared text buffer, and starts a thread that polls
 * a state machine every 10 ms. Start moves the machine out of Idle; it then reboots the device,
 * pings until it answers, reads its version, wipes it, sends the IV, streams the image in chunks,
 * checks the checksum and finally launches or quits. Most steps send a short command once on
 * entry, then wait for a reply ending in a known suffix. Stop sets a flag the thread honours on
 * its next pass, and Dispose ends the loop.
 */
using System;
using System.Linq;
using System.Threading;
using System.IO.Ports;
using Com.DalneTor.Extension;
using Com.DalneTor.SecureUpdater.EncryptedFirmwareFile;

namespace Com.DalneTor.SecureProgrammer
{
    /// <summary>
    /// Outcome passed to the callback: Programming while a run is under way, Done on success,
    /// DoneErrors after a timeout, checksum or launch error, and Cancelled after Stop.
    /// </summary>
    public enum ProgrammingStatus
    {
        Cancelled,
        Programming,
        Done,
        DoneErrors
    }

    /// <summary>
    /// Invoked on the worker thread, not on the caller's thread; statusText is empty for plain
    /// progress updates during the upload and on entry to Idle.
    /// </summary>
    public delegate void ProgrammingStatusDelegate(ProgrammingStatus programmingStatus, int percentageDone, string statusText);

    public interface IProgrammer : IDisposable
    {
        bool IsProgramming { get; }
        void Start();
        void Stop();
    }

    public class Programmer : IProgrammer
    {
        /// <summary>
        /// One value per protocol step; the worker thread moves between them, and Start only ever
        /// moves Idle to RebootDevice.
        /// </summary>
        private enum ProgrammingState
        {
            Idle,
            RebootDevice,
            WaitForDevice,
            DeviceVerisonCheck,
            DeviceWipe,
            DeviceEncryptionInitialize,
            DeviceProgram,
            DeviceCheck,
            DeviceLaunch,
            DeviceQuit
        }

        /// <summary>
        /// Every character received since the last clear; appended to by the DataReceived handler
        /// and read and cleared by the worker thread, which detects replies by suffix match.
        /// </summary>
        private string serialRxString = "";

        private SerialPort serialPort;

        private EncryptedFirmwareFile encryptedFirmwareFile;

        private ProgrammingStatusDelegate programmingStatusDelegate;

        private bool launchProgramWhenDone;

        private Thread upgradeThread;

        /// <summary>
        /// Set by Stop and consumed, then reset, by the worker thread on its next pass.
        /// </summary>
        private bool requestStop = false;

        /// <summary>
        /// Once set, the worker loop exits at its next check and the thread ends.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Written by the worker at the end of each pass and by Start, read by IsProgramming.
        /// </summary>
        private ProgrammingState currentState = ProgrammingState.Idle;

        /// <summary>
        /// The worker thread starts here but does nothing until Start leaves Idle; it is a
        /// background thread, so it does not keep the process alive on its own.
        /// </summary>
        public Programmer(SerialPort serialPort, EncryptedFirmwareFile encryptedFirmwareFile, ProgrammingStatusDelegate programmingStatusDelegate, bool launchProgramWhenDone)
        {
            this.serialPort = serialPort;
            this.encryptedFirmwareFile = encryptedFirmwareFile;
            this.programmingStatusDelegate = programmingStatusDelegate;
            this.launchProgramWhenDone = launchProgramWhenDone;

            serialPort.DataReceived += SerialPortDataReceived;

            upgradeThread = new Thread(ProgrammerThread);
            upgradeThread.IsBackground = true;
            upgradeThread.Start();
        }

        /// <summary>
        /// Blocks until the worker thread leaves its loop, which happens only after Dispose has set
        /// the disposed flag.
        /// </summary>
        ~Programmer()
        {
            upgradeThread.Join();
        }

        /// <summary>
        /// Drains every byte currently buffered, one character at a time, so a reply split across
        /// several events is rebuilt in order in the shared buffer.
        /// </summary>
        private void SerialPortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            while (serialPort.BytesToRead > 0)
            {
                this.serialRxString += (char)serialPort.ReadChar();
            }
        }

        /// <summary>
        /// Sends a fixed byte sequence at 2400 baud with even parity, then restores 38400 baud
        /// without parity for the text command protocol. The port must be closed to change these
        /// settings, and the 250 ms pauses space out reopening, writing and the device's restart;
        /// the whole call blocks the worker for about one second.
        /// </summary>
        private void SerialPortRebootDevice()
        {
            byte[] rebootSequence = new byte[]
            {
                0xF8, 
                0x08, 
                0x99, 
                0x99, 
                0x99, 
                0x99, 
                0x99, 
                0x99, 
                0x99, 
                0x69
            };
            Thread.Sleep(250);
            serialPort.Close();
            serialPort.BaudRate = 2400;
            serialPort.Parity = Parity.Even;
            serialPort.Open();
            Thread.Sleep(250);
            serialPort.Write(rebootSequence, 0, rebootSequence.Length);
            Thread.Sleep(250);
            serialPort.Close();
            serialPort.BaudRate = 38400;
            serialPort.Parity = Parity.None;
            serialPort.Open();
            Thread.Sleep(250);
        }

        /// <summary>
        /// Drops the command when the port is closed; the waiting state then sees no reply and
        /// times out.
        /// </summary>
        private void SerialPortSendData(string s)
        {
            if (serialPort.IsOpen)
            {
                serialPort.Write(s);
            }
        }

        /// <summary>
        /// Stays true after Stop until the worker thread processes the stop flag and sets Idle.
        /// </summary>
        public bool IsProgramming
        {
            get
            {
                return this.currentState != ProgrammingState.Idle;
            }
        }

        /// <summary>
        /// Ignored while a run is in progress; the worker notices the new state on its next 10 ms
        /// poll.
        /// </summary>
        public void Start()
        {
            if (this.currentState == ProgrammingState.Idle)
            {
                this.currentState = ProgrammingState.RebootDevice;
            }
        }

        /// <summary>
        /// Has no effect in Idle, so a stray flag cannot cancel a later run.
        /// </summary>
        public void Stop()
        {
            if (this.currentState != ProgrammingState.Idle)
            {
                this.requestStop = true;
            }
        }

        /// <summary>
        /// Unhooks the receive handler and ends the worker loop; the port itself is left as it is.
        /// </summary>
        public void Dispose()
        {
            serialPort.DataReceived -= SerialPortDataReceived;
            this.disposed = true;
        }

        /// <summary>
        /// Each pass detects entry into a state, handles the current state into nextState and
        /// commits it. Entry actions such as clearing the buffer, restarting the timer and sending
        /// the command run only on the first pass in a state.
        /// </summary>
        private void ProgrammerThread()
        {
            // Starts equal to the current state, so no Idle entry report is sent when the thread
            // starts.
            ProgrammingState previousState = this.currentState;
            ProgrammingStatus programmingStatus = ProgrammingStatus.Cancelled;
            // Per-state timer: each state resets it on entry, so timeElapsed measures time since
            // its command, ping or last chunk.
            DateTime startTime = DateTime.Now;
            // Offset into the firmware data of the next chunk to send.
            int serialBytesWrittenTotal = 0;
            // Size of the last chunk sent, zero before the first one.
            int serialBytesToWrite = 0;

            while (!this.disposed)
            {
                // previousState holds the state handled on the previous pass, so this is true
                // exactly on the first pass after a transition.
                bool newState = this.currentState != previousState;
                DateTime currentTime = DateTime.Now;
                double timeElapsed = (currentTime - startTime).TotalMilliseconds;

                // Forcing newState false keeps the Idle branch from replacing "Cancelled..." with
                // an empty status; previousState then becomes Idle, so that entry report is
                // skipped for this cancel.
                if (this.requestStop)
                {
                    this.requestStop = false;
                    newState = false;
                    this.currentState = ProgrammingState.Idle;
                    programmingStatus = ProgrammingStatus.Cancelled;
                    programmingStatusDelegate(programmingStatus, 0, "Cancelled...");
                }

                ProgrammingState nextState = this.currentState;

                switch (this.currentState)
                {
                    case ProgrammingState.Idle:
                        {
                            // Reports the last outcome with 0% and empty text, e.g. after a failed
                            // checksum the callback gets DoneErrors, 0, "".
                            if (newState)
                            {
                                programmingStatusDelegate(programmingStatus, 0, "");
                            }

                            break;
                        }

                    case ProgrammingState.RebootDevice:
                        {
                            // Finishes in a single pass, because the reboot call blocks until the
                            // port is back at 38400 baud.
                            programmingStatus = ProgrammingStatus.Programming;
                            programmingStatusDelegate(programmingStatus, 0, "Rebooting device...");

                            // Reboot device
                            SerialPortRebootDevice();

                            nextState = ProgrammingState.WaitForDevice;

                            break;
                        }

                    case ProgrammingState.WaitForDevice:
                        {
                            if (newState)
                            {
                                // Clears leftovers from the reboot so that only the device's
                                // answer to the ping can match.
                                serialRxString = "";
                                programmingStatus = ProgrammingStatus.Programming;
                                programmingStatusDelegate(programmingStatus, 0, "Waiting for device...");
                            }

                            // Resends the "U" ping every 500 ms; this state has no timeout and
                            // waits until the device answers or Stop is called.
                            if (newState || timeElapsed > 500)
                            {
                                startTime = currentTime;

                                SerialPortSendData("U");
                            }

                            if (this.serialRxString.EndsWith("OK\r\n"))
                            {
                                programmingStatus = ProgrammingStatus.Programming;
                                programmingStatusDelegate(programmingStatus, 5, "Found device!");
                                nextState = ProgrammingState.DeviceVerisonCheck;
                            }
                            break;
                        }

                    case ProgrammingState.DeviceVerisonCheck:
                        {
                            if (newState)
                            {
                                serialRxString = "";
                                startTime = currentTime;

                                SerialPortSendData("V\r\n");

                                programmingStatus = ProgrammingStatus.Programming;
                                programmingStatusDelegate(programmingStatus, 5, "Checking device type...");
                            }

                            // Expects lines such as "Bootloader: 1.2\r\n" and "Product: 3.4\r\n"
                            // before the final OK; each value is the text between its label and
                            // the next CRLF, here "1.2" and "3.4".
                            if (serialRxString.EndsWith("OK\r\n"))
                            {
                                // Parse device info
                                int bootloaderStart = serialRxString.IndexOf("Bootloader: ");
                                int bootloaderVersionStart = bootloaderStart + "Bootloader: ".Length;
                                int bootloaderVersionEnd = serialRxString.IndexOf("\r\n", bootloaderStart);
                                int productStart = serialRxString.IndexOf("Product: ");
                                int productVersionStart = productStart + "Product: ".Length;
                                int productVersionEnd = serialRxString.IndexOf("\r\n", productStart);
                                string bootloaderVersion = serialRxString.Substring(bootloaderVersionStart, bootloaderVersionEnd - bootloaderVersionStart);
                                string productVersion = serialRxString.Substring(productVersionStart, productVersionEnd - productVersionStart);
                                string deviceInfo = string.Format("Bootloader: {0}, Product: {1}", bootloaderVersion, productVersion);

                                programmingStatus = ProgrammingStatus.Programming;
                                programmingStatusDelegate(programmingStatus, 10, "Device type: [" + deviceInfo + "]");

                                // done
                                nextState = ProgrammingState.DeviceWipe;
                            }

                            // Checked after the reply, so a timeout on the same pass overrides a
                            // success and leaves the machine in Idle.
                            if (timeElapsed > 10000)
                            {
                                programmingStatus = ProgrammingStatus.DoneErrors;
                                programmingStatusDelegate(programmingStatus, 100, "Timeout error!");
                                nextState = ProgrammingState.Idle;
                            }

                            break;
                        }

                    case ProgrammingState.DeviceWipe:
                        {
                            if (newState)
                            {
                                serialRxString = "";
                                startTime = currentTime;

                                SerialPortSendData("W\r\n");
                            }

                            // OK only acknowledges the command; the buffer is cleared so that the
                            // later DONE is found. The timer is not reset here, so the whole wipe
                            // must finish within 10 s of the W command.
                            if (serialRxString.EndsWith("OK\r\n"))
                            {
                                serialRxString = "";
                                programmingStatus = ProgrammingStatus.Programming;
                                programmingStatusDelegate(programmingStatus, 15, "Device wipe initiated...");
                            }
                            else if (serialRxString.EndsWith("DONE\r\n"))
                            {
                                programmingStatus = ProgrammingStatus.Programming;
                                programmingStatusDelegate(programmingStatus, 20, "Device wiped!");
                                nextState = ProgrammingState.DeviceEncryptionInitialize;
                            }

                            if (timeElapsed > 10000)
                            {
                                programmingStatus = ProgrammingStatus.DoneErrors;
                                programmingStatusDelegate(programmingStatus, 100, "Timeout error!");
                                nextState = ProgrammingState.Idle;
                            }

                            break;
                        }

                    case ProgrammingState.DeviceEncryptionInitialize:
                        {
                            if (newState)
                            {
                                serialRxString = "";
                                startTime = currentTime;

                                // Sends the firmware file's IV as hex text after "I ".
                                string ivString = string.Format("I {0}\r\n", this.encryptedFirmwareFile.IV.ConvertToHexString(""));
                                SerialPortSendData(ivString);

                                programmingStatus = ProgrammingStatus.Programming;
                                programmingStatusDelegate(programmingStatus, 5, "Initialize encryption...");
                            }

                            if (serialRxString.EndsWith("OK\r\n"))
                            {
                                serialRxString = "";
                                programmingStatus = ProgrammingStatus.Programming;
                                programmingStatusDelegate(programmingStatus, 15, "Encryption initiated!");
                                nextState = ProgrammingState.DeviceProgram;
                            }

                            if (timeElapsed > 10000)
                            {
                                programmingStatus = ProgrammingStatus.DoneErrors;
                                programmingStatusDelegate(programmingStatus, 100, "Timeout error!");
                                nextState = ProgrammingState.Idle;
                            }

                            break;
                        }

                    case ProgrammingState.DeviceProgram:
                        {
                            if (newState)
                            {
                                serialRxString = "";
                                serialBytesToWrite = 0;
                                startTime = currentTime;

                                // Sends the fixed value and the image length, both in hex; e.g. a
                                // 40000-byte image gives "S 8007200 9C40\r\n".
                                string programString = string.Format("S {0:X} {1:X}\r\n", 0x8007200, this.encryptedFirmwareFile.Data.Length);
                                SerialPortSendData(programString);

                                serialBytesWrittenTotal = 0;

                                programmingStatus = ProgrammingStatus.Programming;
                                programmingStatusDelegate(programmingStatus, 20, "Device programming initiated...");
                            }

                            // OK acknowledges the S command; after that the device asks for each
                            // chunk with NEXT.
                            if (serialRxString.EndsWith("OK\r\n"))
                            {
                                serialRxString = "";
                            }
                            else if (serialRxString.Length > serialBytesToWrite && serialRxString.EndsWith("NEXT\r\n"))
                            {
                                serialRxString = "";
                                // Restarting the timer per chunk makes the 10 s limit apply to
                                // each chunk rather than the whole upload.
                                startTime = currentTime;

                                int totalNumBytes = this.encryptedFirmwareFile.Data.Length;
                                int numBytesLeft = totalNumBytes - serialBytesWrittenTotal;
                                // Chunks are at most 1024 bytes; a 2500-byte image goes out as
                                // 1024, 1024 and 452 bytes.
                                serialBytesToWrite = numBytesLeft > 1024 ? 1024 : numBytesLeft;
                                serialPort.Write(this.encryptedFirmwareFile.Data, serialBytesWrittenTotal, serialBytesToWrite);

                                int startPercentage = 20;
                                int endPercentage = 90;
                                // Maps the bytes sent before this chunk onto 20–90% using integer
                                // arithmetic; e.g. 2048 of 2500 bytes gives 20 + 143360 / 2500 =
                                // 20 + 57 = 77.
                                double percentageDone = startPercentage + (serialBytesWrittenTotal * (endPercentage - startPercentage) / totalNumBytes);

                                programmingStatus = ProgrammingStatus.Programming;
                                programmingStatusDelegate(programmingStatus, (int)percentageDone, "");

                                // Advanced only after the write, so the percentage above reflects
                                // the previous chunks.
                                serialBytesWrittenTotal += serialBytesToWrite;
                            }
                            else if (this.serialRxString.EndsWith("DONE\r\n"))
                            {
                                // The device sends DONE once it has received the full length
                                // announced in the S command.
                                nextState = ProgrammingState.DeviceCheck;
                            }

                            if (timeElapsed > 10000)
                            {
                                programmingStatus = ProgrammingStatus.DoneErrors;
                                programmingStatusDelegate(programmingStatus, 100, "Timeout error!");
                                nextState = ProgrammingState.Idle;
                            }

                            break;
                        }

                    case ProgrammingState.DeviceCheck:
                        {
                            if (newState)
                            {
                                serialRxString = "";
                                startTime = currentTime;

                                SerialPortSendData("C\r\n");

                                programmingStatus = ProgrammingStatus.Programming;
                                programmingStatusDelegate(programmingStatus, 95, "Checking program...");
                            }

                            // Reaching Launch or Quit depends on the flag given to the
                            // constructor.
                            if (serialRxString.EndsWith("Checksum: OK\r\n"))
                            {
                                programmingStatus = ProgrammingStatus.Programming;
                                programmingStatusDelegate(programmingStatus, 95, "Checksum OK!");

                                if (this.launchProgramWhenDone)
                                {
                                    nextState = ProgrammingState.DeviceLaunch;
                                }
                                else
                                {
                                    nextState = ProgrammingState.DeviceQuit;
                                }
                            }
                            else if (serialRxString.EndsWith("Checksum: ERROR\r\n"))
                            {
                                programmingStatus = ProgrammingStatus.DoneErrors;
                                programmingStatusDelegate(programmingStatus, 100, "Checksum error in program!");
                                nextState = ProgrammingState.Idle;
                            }

                            if (timeElapsed > 10000)
                            {
                                programmingStatus = ProgrammingStatus.DoneErrors;
                                programmingStatusDelegate(programmingStatus, 100, "Timeout error!");
                                nextState = ProgrammingState.Idle;
                            }

                            break;
                        }

                    case ProgrammingState.DeviceLaunch:
                        {
                            if (newState)
                            {
                                serialRxString = "";
                                startTime = currentTime;

                                SerialPortSendData("L\r\n");
                            }

                            // The two launch replies are checked separately, and the last match on
                            // a pass decides nextState.
                            if (serialRxString.EndsWith("Launching...\r\n"))
                            {
                                programmingStatus = ProgrammingStatus.Done;
                                programmingStatusDelegate(programmingStatus, 100, "Program launched!");
                                nextState = ProgrammingState.Idle;
                            }

                            if (serialRxString.EndsWith("Launch error...\r\n"))
                            {
                                programmingStatus = ProgrammingStatus.DoneErrors;
                                programmingStatusDelegate(programmingStatus, 100, "Cannot launch program!");
                                nextState = ProgrammingState.Idle;
                            }

                            // Here a timeout counts as Done rather than DoneErrors, reported as
                            // "Launching program!".
                            if (timeElapsed > 10000)
                            {
                                programmingStatus = ProgrammingStatus.Done;
                                programmingStatusDelegate(programmingStatus, 100, "Launching program!");
                                nextState = ProgrammingState.Idle;
                            }

                            break;
                        }

                    case ProgrammingState.DeviceQuit:
                        {
                            if (newState)
                            {
                                serialRxString = "";
                                startTime = currentTime;

                                SerialPortSendData("Q\r\n");
                            }

                            // On Goodbye the run ends as Done without starting the program.
                            if (serialRxString.EndsWith("Goodbye!\r\n"))
                            {
                                programmingStatus = ProgrammingStatus.Done;
                                programmingStatusDelegate(programmingStatus, 100, "Device ready to reboot!");
                                nextState = ProgrammingState.Idle;
                            }

                            if (timeElapsed > 10000)
                            {
                                programmingStatus = ProgrammingStatus.DoneErrors;
                                programmingStatusDelegate(programmingStatus, 100, "Timeout error!");
                                nextState = ProgrammingState.Idle;
                            }

                            break;
                        }
                }

                // Commit the transition; because previousState takes the state just handled, the
                // next pass sees newState whenever nextState differed.
                previousState = this.currentState;
                this.currentState = nextState;

                // Poll interval for replies, pings and timeouts; it also sets how quickly Start
                // and Stop are noticed.
                Thread.Sleep(10);
            }
        }
    }
}
