/*
 * Runs a firmware upload through a USB serial adapter by driving a bootloader text protocol as a
 * polled state machine. The constructor starts two background threads right away. RXThread appends
 * incoming ASCII into serialRxString. ProgrammerThread checks the end of that string every 25 ms
 * and moves through reboot, handshake, version, wipe, IV setup, block upload, checksum and launch
 * or quit. The UI thread only flips currentState through Start and requestStop through Stop. Both
 * threads keep looping until Dispose sets disposed, and every step reports progress through
 * programmingStatusDelegate.
 */
using System;
using System.Threading;
using Com.DalneTor.Extension;
using Com.DalneTor.SecureUpdater.EncryptedFirmwareFile;
using System.Linq;
using MeltaLin;

namespace Com.DalneTor.SecureProgrammer
{
	public class MelsatiaProgrammer : IProgrammer
	{
		/// <summary>
		/// States run in declaration order from RebootDevice onward. Each one ends in either
		/// DeviceLaunch or DeviceQuit, and every error or timeout jumps back to Idle.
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
		/// Device handle that MainWindow obtains from FindAndInitialize; it is passed to every
		/// MeltaLin call.
		/// </summary>
		private nint			hUSB;
		private EncryptedFirmwareFile			encryptedFirmwareFile;
		private ProgrammingStatusDelegate		programmingStatusDelegate;
		/// <summary>
		/// Chooses the state after a good checksum: DeviceLaunch when true, DeviceQuit when false.
		/// </summary>
		private bool							launchProgramWhenDone;
		/// <summary>
		/// Written by RXThread and read and cleared by ProgrammerThread without a lock. Replies are
		/// recognised only by what the string ends with.
		/// </summary>
		private string							serialRxString = "";
		private Thread							upgradeThread;
		private Thread							rxThread;
		/// <summary>
		/// Set by Stop and consumed once by ProgrammerThread at the top of its next pass.
		/// </summary>
		private bool							requestStop = false;
		/// <summary>
		/// Both thread loops test this flag; once it is set they finish their current pass and
		/// return.
		/// </summary>
		private bool							disposed = false;


		/// <summary>
		/// Both threads start here, before Start is ever called. The programmer thread spins in
		/// Idle until Start sets RebootDevice.
		/// </summary>
		public MelsatiaProgrammer(nint hUSB, EncryptedFirmwareFile encryptedFirmwareFile, ProgrammingStatusDelegate programmingStatusDelegate, bool launchProgramWhenDone)
		{
			this.hUSB							= hUSB;
			this.encryptedFirmwareFile			= encryptedFirmwareFile;
			this.programmingStatusDelegate		= programmingStatusDelegate;
			this.launchProgramWhenDone			= launchProgramWhenDone;

			// Start upgrade thread
			upgradeThread = new Thread(ProgrammerThread);
			upgradeThread.IsBackground = true;
			upgradeThread.Start();

			// Start RX thread
			rxThread = new Thread(RXThread);
			rxThread.IsBackground = true;
			rxThread.Priority = ThreadPriority.Highest;
			rxThread.Start();
		}

        /// <summary>
        /// Join returns only after Dispose has set disposed, because neither loop has any other
        /// exit.
        /// </summary>
        ~MelsatiaProgrammer()
		{
			// Let threads exit
			upgradeThread.Join();
			rxThread.Join();
		}

		private void SerialPortDataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
		{
		}

		/// <summary>
		/// Temporarily switches the adapter to 2400 baud with even parity to send the fixed byte
		/// sequence. It then restores 38400 baud with no parity, which all later commands use. The
		/// 250 ms pauses surround each baud change.
		/// </summary>
		private void SerialPortRebootDevice()
		{
            byte[] rebootSequence = { 0xF8, 0x08, 0x99, 0x99, 0x99, 0x99, 0x99, 0x99, 0x99, 0x69 };
            
            Thread.Sleep(250);
            MeltaLin.MeltaLin.WUSB_Neutral_SetBaud(hUSB, 2400, MeltaLin.MeltaLin.NEUTRAL_MODE_EVEN_PARITY);
            Thread.Sleep(250);

            // Send break
            MeltaLin.MeltaLin.WUSB_Neutral_Tx(hUSB, rebootSequence, (byte) rebootSequence.Length);

            Thread.Sleep(250);
            MeltaLin.MeltaLin.WUSB_Neutral_SetBaud(hUSB, 38400, MeltaLin.MeltaLin.NEUTRAL_MODE_NO_PARITY);
            Thread.Sleep(250);
        }

		/// <summary>
		/// Encodes the command as ASCII and sends it in one transmit call. The length is cast to
		/// byte, so a single command is limited to 255 bytes.
		/// </summary>
		private void SerialPortSendData(string s)
		{
			byte[] tx	= System.Text.Encoding.ASCII.GetBytes(s);
			MeltaLin.MeltaLin.WUSB_Neutral_Tx(hUSB, tx, (byte) tx.Length);
		}

		#region Programming state machine

		/// <summary>
		/// Reads currentState with no synchronisation, so it reflects the programmer thread's last
		/// assignment.
		/// </summary>
		public bool IsProgramming
		{
			get
			{
				return currentState != ProgrammingState.Idle;
			}
		}

		/// <summary>
		/// A Start while a run is in progress is ignored. Setting RebootDevice from Idle makes
		/// newState true on the thread's next pass.
		/// </summary>
		public void Start()
		{
			// Single threaded operation
			if (currentState == ProgrammingState.Idle)
			{
				currentState = ProgrammingState.RebootDevice;
			}
		}

		/// <summary>
		/// Does nothing when Idle. Otherwise cancellation takes effect within one 25 ms pass of the
		/// programmer thread.
		/// </summary>
		public void Stop()
		{
			if (currentState != ProgrammingState.Idle)
			{
				requestStop = true;
			}
		}

		/// <summary>
		/// Only stops the two loops; the USB handle is left open.
		/// </summary>
		public void Dispose()
		{
			disposed = true;
		}

		private ProgrammingState	currentState = ProgrammingState.Idle;

		/// <summary>
		/// newState is true only on the first pass after currentState changes, so one-time sends
		/// and buffer clears go there. startTime is reset on each send, so every 10 s timeout
		/// counts from the last command or block rather than from the start of the run.
		/// </summary>
		private void ProgrammerThread()
		{
			ProgrammingState lastState		= currentState;
			ProgrammingStatus	status		= ProgrammingStatus.Cancelled;
			DateTime	startTime			= DateTime.Now;

			int programDone					= 0;
			int txCount						= 0;

			while (!disposed)
			{
				bool newState				= currentState != lastState;

                DateTime now = DateTime.Now;
				double timeElapsed			= (now - startTime).TotalMilliseconds;

				if (requestStop)
				{
					requestStop				= false;
					// Cleared so the Idle case does not also report an empty status right after
					// the "Cancelled..." message.
					newState				= false;
					currentState			= ProgrammingState.Idle;
					status					= ProgrammingStatus.Cancelled;
					programmingStatusDelegate(status, 0, "Cancelled...");
				}

				ProgrammingState next = currentState;
				switch (currentState)
				{
					case ProgrammingState.Idle:
						if (newState)
						{
							programmingStatusDelegate(status, 0, "");
						}
						break;

					case ProgrammingState.RebootDevice:
						status = ProgrammingStatus.Programming;
						programmingStatusDelegate(status, 0, "Rebooting device...");

						// Runs on a single pass with no wait for a reply. The following state
						// polls for the device.
						SerialPortRebootDevice();
						next = ProgrammingState.WaitForDevice;
						break;

					case ProgrammingState.WaitForDevice:
						if (newState)
						{
							serialRxString			= "";
							status					= ProgrammingStatus.Programming;
							programmingStatusDelegate(status, 0, "Waiting for device...");
						}

						// No timeout in this state. "U" is resent every 500 ms until a reply
						// ending in "OK\r\n" arrives.
						if (newState || timeElapsed > 500)
						{
							startTime				= now;
							SerialPortSendData("U");
						}

						if (serialRxString.EndsWith("OK\r\n"))
						{
							status					= ProgrammingStatus.Programming;
							programmingStatusDelegate(status, 5, "Found device!");
							next					= ProgrammingState.DeviceVerisonCheck;
						}
						break;

					case ProgrammingState.DeviceVerisonCheck:
						if (newState)
						{
							serialRxString			= "";
							startTime				= now;
							SerialPortSendData("V\r\n");

							status					= ProgrammingStatus.Programming;
							programmingStatusDelegate(status, 5, "Checking device type...");
						}

						// Expects both labels in the reply. For example, "Bootloader:
						// 1.2\r\nProduct: 3\r\nOK\r\n" yields "Bootloader: 1.2, Product: 3", each
						// value running up to the CRLF after its own label.
						if (serialRxString.EndsWith("OK\r\n"))
						{
							int bootloaderStart	= serialRxString.IndexOf("Bootloader: ");
							int bootloaderIndex	= bootloaderStart + "Bootloader: ".Length;
							int bootloaderEnd	= serialRxString.IndexOf("\r\n", bootloaderStart);

							int productStart	= serialRxString.IndexOf("Product: ");
							int productIndex	= productStart + "Product: ".Length;
							int productEnd		= serialRxString.IndexOf("\r\n", productStart);

							string bootloaderVersion	= serialRxString.Substring(bootloaderIndex, bootloaderEnd - bootloaderIndex);
							string productVersion		= serialRxString.Substring(productIndex, productEnd - productIndex);
							string version = string.Format("Bootloader: {0}, Product: {1}", bootloaderVersion, productVersion);

							status					= ProgrammingStatus.Programming;
							programmingStatusDelegate(status, 10, "Device type: [" + version + "]");
							next					= ProgrammingState.DeviceWipe;
						}

						if (timeElapsed > 10000)
						{
							// Stop and claim device is not found.
							status					= ProgrammingStatus.DoneErrors;
							programmingStatusDelegate(status, 100, "Timeout error!");
							next					= ProgrammingState.Idle;
						}
						break;

					case ProgrammingState.DeviceWipe:
						if (newState)
						{
							serialRxString			= "";
							startTime				= now;
							SerialPortSendData("W\r\n");
						}

						// The wipe gives two replies. Clearing the buffer on "OK" lets the later
						// "DONE" be the last thing in the string.
						if (serialRxString.EndsWith("OK\r\n"))
						{
							serialRxString			= "";
							status					= ProgrammingStatus.Programming;
							programmingStatusDelegate(status, 15, "Device wipe initiated...");
						}
						else if (serialRxString.EndsWith("DONE\r\n"))
						{
							status					= ProgrammingStatus.Programming;
							programmingStatusDelegate(status, 20, "Device wiped!");
							next					= ProgrammingState.DeviceEncryptionInitialize;
						}

						if (timeElapsed > 10000)
						{
							// Stop and claim device is not found.
							status					= ProgrammingStatus.DoneErrors;
							programmingStatusDelegate(status, 100, "Timeout error!");
							next					= ProgrammingState.Idle;
						}
						break;

					case ProgrammingState.DeviceEncryptionInitialize:
						if (newState)
						{
							serialRxString			= "";
							startTime				= now;
							// Sends "I " followed by the firmware IV rendered as hex.
							string s = string.Format("I {0}\r\n", encryptedFirmwareFile.IV.ConvertToHexString(""));
							SerialPortSendData(s);

							status					= ProgrammingStatus.Programming;
							programmingStatusDelegate(status, 5, "Initialize encryption...");
						}

						if (serialRxString.EndsWith("OK\r\n"))
						{
							serialRxString			= "";
							status					= ProgrammingStatus.Programming;
							programmingStatusDelegate(status, 15, "Encryption initiated!");
							next					= ProgrammingState.DeviceProgram;
						}

						if (timeElapsed > 10000)
						{
							// Stop and claim device is not found.
							status					= ProgrammingStatus.DoneErrors;
							programmingStatusDelegate(status, 100, "Timeout error!");
							next					= ProgrammingState.Idle;
						}
						break;

					case ProgrammingState.DeviceProgram:
						if (newState)
						{
							serialRxString			= "";
							txCount					= 0;
							startTime				= now;
							// Both numbers are formatted as uppercase hex, so a 10240-byte image
							// is announced as length 2800.
							string s = string.Format("S {0:X} {1:X}\r\n", 0x08002100, encryptedFirmwareFile.Data.Length);
							SerialPortSendData(s);

							programDone				= 0;
							status					= ProgrammingStatus.Programming;
							programmingStatusDelegate(status, 20, "Device programming initiated...");
						}

						if (serialRxString.EndsWith("OK\r\n"))
						{
							serialRxString			= "";
						}
						else if (serialRxString.EndsWith("NEXT\r\n"))
						{
							serialRxString			= "";
							startTime				= now;

							//Send up to 1024 bytes blocks of data (Note that the recipient has a small RX buffer)
							int programSize			= encryptedFirmwareFile.Data.Length;
							int remainingBytes		= programSize - programDone;
							txCount					= (remainingBytes > 1024) ? 1024 : remainingBytes;

							// Never send more that txBufferFree-1 to avoid data loss
							for (int n = 0; n < 16; n++)
							{
								//Slice
								int start			= programDone + n * 64;
								int stop			= programDone + (n + 1) * 64;
								if (start < programSize)
								{
									if (stop > programSize) stop = programSize;
									byte[] bulkTx	= encryptedFirmwareFile.Data.Slice(start, stop);
									if (MeltaLin.MeltaLin.WUSB_Neutral_Tx(hUSB, bulkTx, (byte) bulkTx.Length))
									{
										// Wait for free TX buffer (~ 4 x 10 bits at 38400 baud)
										for (int timeout = 0; timeout < 100; timeout++)
										{
											if (MeltaLin.MeltaLin.WUSB_Neutral_Status(hUSB, ref rxStatus, ref txBufferFree, ref rxBufferIncomming))
											{
												if (txBufferFree == 255) break;
												Thread.Sleep(1);
											}
										}
									}
								}
							}

							// This progress indicator does not include the 15% extra CPU programming time
							int percentageStart	= 20;
							int percentageEnd	= 90;
							// Integer arithmetic runs before the result is widened to double, and
							// programDone still excludes the block just sent. With 5120 of 10240
							// bytes done, this gives 20 + 5120 * 70 / 10240 = 55.
							double percentage = percentageStart + programDone * (percentageEnd - percentageStart) / programSize;

							status				= ProgrammingStatus.Programming;
							programmingStatusDelegate(status, (int) percentage, "");
							programDone			+= txCount;
						}
						else if (serialRxString.EndsWith("DONE\r\n"))
						{
							next				= ProgrammingState.DeviceCheck;
						}

						if (timeElapsed > 10000)
						{
							// Stop and claim device is not found.
							status					= ProgrammingStatus.DoneErrors;
							programmingStatusDelegate(status, 100, "Timeout error!");
							next					= ProgrammingState.Idle;
						}
						break;

					case ProgrammingState.DeviceCheck:
						if (newState)
						{
							serialRxString			= "";
							startTime				= now;
							SerialPortSendData("C\r\n");

							status					= ProgrammingStatus.Programming;
							programmingStatusDelegate(status, 95, "Checking program...");
						}

						// A run ends either in launch or quit, or in Idle with DoneErrors on a
						// checksum error or timeout.
						if (serialRxString.EndsWith("Checksum: OK\r\n"))
						{
							status					= ProgrammingStatus.Programming;
							programmingStatusDelegate(status, 95, "Checksum OK!");

							if (launchProgramWhenDone)
							{
								next				= ProgrammingState.DeviceLaunch;
							}
							else
							{
								next				= ProgrammingState.DeviceQuit;
							}
						}
						else if (serialRxString.EndsWith("Checksum: ERROR\r\n"))
						{
							status					= ProgrammingStatus.DoneErrors;
							programmingStatusDelegate(status, 100, "Checksum error in program!");
							next					= ProgrammingState.Idle;
						}

						if (timeElapsed > 10000)
						{
							// Stop and claim device is not found.
							status					= ProgrammingStatus.DoneErrors;
							programmingStatusDelegate(status, 100, "Timeout error!");
							next					= ProgrammingState.Idle;

						}
						break;

					case ProgrammingState.DeviceLaunch:
						if (newState)
						{
							serialRxString			= "";
							startTime				= now;
							SerialPortSendData("L\r\n");
						}

						if (serialRxString.EndsWith("Launching...\r\n"))
						{
							status					= ProgrammingStatus.Done;
							programmingStatusDelegate(status, 100, "Program launched!");
							next					= ProgrammingState.Idle;
						}

						if (serialRxString.EndsWith("Launch error...\r\n"))
						{
							status					= ProgrammingStatus.DoneErrors;
							programmingStatusDelegate(status, 100, "Cannot launch program!");
							next					= ProgrammingState.Idle;
						}

						// Assume OK
						if (timeElapsed > 10000)
						{
							status					= ProgrammingStatus.Done;
							programmingStatusDelegate(status, 100, "Launching program!");
							next					= ProgrammingState.Idle;
						}
						break;

					case ProgrammingState.DeviceQuit:
						if (newState)
						{
							serialRxString			= "";
							startTime				= now;
							SerialPortSendData("Q\r\n");
						}

						if (serialRxString.EndsWith("Goodbye!\r\n"))
						{
							status					= ProgrammingStatus.Done;
							programmingStatusDelegate(status, 100, "Device ready to reboot!");
							next					= ProgrammingState.Idle;
						}

						if (timeElapsed > 10000)
						{
							status					= ProgrammingStatus.DoneErrors;
							programmingStatusDelegate(status, 100, "Timeout error!");
							next					= ProgrammingState.Idle;
						}
						break;
				}

				// lastState records the state this pass handled, so newState is true on the next
				// pass only if next differs from it.
				lastState = currentState;
				currentState = next;

				Thread.Sleep(25);
			}
		}

		#endregion

		/// <summary>
		/// Whenever the status call reports pending input, reads at most 64 bytes per pass and
		/// appends them as ASCII. It shares rxStatus, txBufferFree and rxBufferIncomming with the
		/// upload loop's status calls.
		/// </summary>
		private void RXThread()
		{
			while (!disposed)
			{
				//Check serial port
				if (MeltaLin.MeltaLin.WUSB_Neutral_Status(hUSB, ref rxStatus, ref txBufferFree, ref rxBufferIncomming))
				{
					if (rxBufferIncomming > 0)
					{
						byte[] rx				= new byte[64];
						byte rxSize				= (byte) rx.Length;
						if (MeltaLin.MeltaLin.WUSB_Neutral_Rx(hUSB, rx, ref rxSize))
						{
							serialRxString		+= System.Text.Encoding.ASCII.GetString(rx, 0, rxSize);
						}
					}
				}
				Thread.Sleep(5);
			}
		}

		/// <summary>
		/// Written by ref from WUSB_Neutral_Status on both threads. Only txBufferFree and
		/// rxBufferIncomming are read.
		/// </summary>
		private byte rxStatus;
		private byte txBufferFree;
		private byte rxBufferIncomming;
	}
}
