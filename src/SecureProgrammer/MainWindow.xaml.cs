/*
 * Serves as the WPF front end that finds an interface, loads an encrypted firmware file and runs a
 * programmer against it. A background thread polls every 5 s for the USB adapter until the adapter
 * is found or a serial port is opened from the drop-down. Loading a file creates the programmer,
 * using the USB adapter when it was found and the serial port otherwise. Status callbacks from
 * programmer threads are marshalled onto the dispatcher. UpdateStatus recomputes button visibility
 * after each change, so Start becomes usable only once an interface and a file are both present.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Com.DalneTor.SecureUpdater.EncryptedFirmwareFile;
using MeltaLin;

namespace Com.DalneTor.SecureProgrammer
{
    public partial class MainWindow : Window
	{
		public delegate void AddStatusTextDelegate(string s);
		public delegate void ProgrammingInterfaceChangedDelegate();

		private EncryptedFirmwareFile	encryptedFirmwareFile;
		private SerialPort				serialPort		= new System.IO.Ports.SerialPort();
		private IProgrammer				programmer;
		private Thread					melsatiaTesterScanner;
		private bool					melsatiaTesterFound;
		private bool					serialDeviceFound;
		private ulong					melsatiaTesterSerialNumber = 0;
		private nint					hUSB;


		public MainWindow()
		{
			InitializeComponent();

		}

		/// <summary>
		/// Called from any thread: off the UI thread, it re-invokes itself through the dispatcher
		/// and returns.
		/// </summary>
		public void AddStatusText(string s)
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.Invoke(new AddStatusTextDelegate(AddStatusText), s);
				return;
			}

			Status.Text += s;
			Status.ScrollToEnd();
		}

		/// <summary>
		/// Only reacts once the USB adapter is found, locking out serial port selection.
		/// </summary>
		private void ProgrammingInterfaceChanged()
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.Invoke(new ProgrammingInterfaceChangedDelegate(ProgrammingInterfaceChanged), new object[] { } );
				return;
			}

			if (melsatiaTesterFound)
			{
				SerialPortSelect.IsEnabled = false;
                UpdateStatus();
			}
		}

		/// <summary>
		/// Writes hUSB through FindAndInitialize, and that handle is later given to
		/// MelsatiaProgrammer. Exceptions are swallowed and the scan retries after 5 s. Finding the
		/// adapter, or opening a serial port, ends the thread.
		/// </summary>
		private void melsatiaTesterScannerThread()
		{
			MeltaLin.MeltaLin reader = new MeltaLin.MeltaLin();
			ulong serial = 0;

			while (true)
			{
				try
				{
					if (melsatiaTesterFound) break;
					if (serialDeviceFound) break;

					bool deviceFound = reader.FindAndInitialize(out hUSB, out serial);
					if (deviceFound)
					{
						melsatiaTesterFound			= true;
						melsatiaTesterSerialNumber	= serial;
						ProgrammingInterfaceChanged();
						return;
					}
				}
				catch
				{
				}
				Thread.Sleep(5000);
			}
		}

		/// <summary>
		/// Starts at the enum's default value and is compared with each new status to pick a
		/// background animation.
		/// </summary>
		private ProgrammingStatus lastProgrammingStatus;

		/// <summary>
		/// An empty statusText only moves the progress bar. A change from Programming to Done plays
		/// grey-to-green, and a later return to Programming plays green-to-grey to reset the
		/// colour.
		/// </summary>
		private void ProgrammingStatusUpdate(ProgrammingStatus programmingStatus, int percentageDone, string statusText)
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.Invoke(new ProgrammingStatusDelegate(ProgrammingStatusUpdate), programmingStatus, percentageDone, statusText);
				return;
			}

			// Percentage done
			Progress.Value = percentageDone;

            UpdateStatus();

			// Update status text
			switch (programmingStatus)
			{
				case ProgrammingStatus.Cancelled:
				case ProgrammingStatus.Programming:
					if (statusText != "") Status.Text += string.Format("{0}\r\n", statusText); 
					break;

				case ProgrammingStatus.Done:
					if (statusText != "") Status.Text += string.Format("Programming DONE ({0})\r\n", statusText);
					break;

				case ProgrammingStatus.DoneErrors:
					if (statusText != "") Status.Text += string.Format("Programming error ({0})\r\n", statusText);
					break;
			}

			switch (lastProgrammingStatus)
			{
				case ProgrammingStatus.Programming:
					switch (programmingStatus)
					{
						case ProgrammingStatus.Done:
							((Storyboard) FindResource("BackgroundGreyToGreen")).Begin();
							break;

						case ProgrammingStatus.DoneErrors:
							((Storyboard) FindResource("BackgroundGreyToRed")).Begin();
							break;
					}
					break;

				case ProgrammingStatus.Done:
					switch (programmingStatus)
					{
						case ProgrammingStatus.Programming:
							((Storyboard) FindResource("BackgroundGreenToGrey")).Begin();
							break;
					}
					break;

				case ProgrammingStatus.DoneErrors:
					switch (programmingStatus)
					{
						case ProgrammingStatus.Programming:
							((Storyboard) FindResource("BackgroundRedToGrey")).Begin();
							break;
					}
					break;
			}



			lastProgrammingStatus = programmingStatus;
		}

		private void SerialPortSelect_DropDownOpened(object sender, EventArgs e)
		{
			// Update serial ports
			SerialPortSelect.Items.Clear();
			string[] ports = SerialPort.GetPortNames();
			foreach (string port in ports)
			{
				SerialPortSelect.Items.Add(port);
			}
		}

		/// <summary>
		/// Makes the "Found ..." line appear only once, even though UpdateStatus runs many times.
		/// </summary>
		private bool	melsatiaTesterWasFound = false;

		/// <summary>
		/// Start is changed only when an interface and a file both exist. Otherwise it keeps its
		/// current enabled state.
		/// </summary>
		private void UpdateStatus()
		{
			if ((!melsatiaTesterWasFound) && (melsatiaTesterFound))
			{
				melsatiaTesterWasFound = true;
				Status.Text += string.Format("Found Melsatia USB Diagnostics (SN: {0})\r\n", melsatiaTesterSerialNumber);
			}

            bool isProgramming = programmer != null && programmer.IsProgramming;
            bool interfaceFound = serialPort.IsOpen || melsatiaTesterFound;
            // If program is still running, or interface or device is missing, hide [Import firmware]
            LoadFirmwareFile.Visibility = (!isProgramming && interfaceFound) ? Visibility.Visible : Visibility.Hidden;

            // If program is running, enable [Stop]
            Stop.IsEnabled = isProgramming;

            // If program is not running and interface and (Melsatia Tester or Serial port) and firmware found, enable [Start]
            bool fileFound = encryptedFirmwareFile != null;
            if (interfaceFound && fileFound)
            {
                Start.IsEnabled = !isProgramming;
            }
        }

		/// <summary>
		/// Reopens the chosen port at 57600 baud. serialDeviceFound is set only when Open succeeds,
		/// and that stops the adapter scan.
		/// </summary>
		private void SerialPortSelect_DropDownClosed(object sender, EventArgs e)
		{
			if (SerialPortSelect.SelectedIndex < 0)
			{
				return;
			}

			// Open serial port
			if (serialPort.IsOpen)
			{
				serialPort.Close();
			}
			try
			{
				serialPort.PortName			= (string) SerialPortSelect.Items[SerialPortSelect.SelectedIndex];
				serialPort.BaudRate			= 57600;
				serialPort.Open();
				serialDeviceFound			= true;
			}
			catch
			{
				MessageBox.Show("Cannot open serial port");
			}
			finally
			{
                UpdateStatus();
			}
		}

		/// <summary>
		/// Each load disposes the previous programmer so its threads exit, then builds a new one.
		/// The launch checkbox value is captured at this point, not at Start.
		/// </summary>
		private void LoadFirmwareFile_MouseDown(object sender, MouseButtonEventArgs e)
		{
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.Filter = "Encrypted Firmware|*.efw";

			bool? result = dialog.ShowDialog();
			if (result != null)
			{
				if (result.Value == true)
				{
					// Load firmware file
					FirmwareFileName.Text = dialog.FileName;
					encryptedFirmwareFile = new EncryptedFirmwareFile(FirmwareFileName.Text);

					bool launchProgram = LaunchAfterProgram.IsChecked.HasValue && LaunchAfterProgram.IsChecked.Value;

					programmer?.Dispose();
					if (melsatiaTesterFound)
					{
						programmer = new MelsatiaProgrammer(hUSB, encryptedFirmwareFile, new ProgrammingStatusDelegate(ProgrammingStatusUpdate), launchProgram);
					}
					else
					{
						programmer = new Programmer(serialPort, encryptedFirmwareFile, new ProgrammingStatusDelegate(ProgrammingStatusUpdate), launchProgram);
					}
					UpdateStatus();
				}
			}
		}

		/// <summary>
		/// Relies on a file having been loaded, since programmer is null until then. The log is
		/// cleared before the new run reports.
		/// </summary>
		private void Start_Click(object sender, RoutedEventArgs e)
		{
			Status.Clear();
			UpdateStatus();
			programmer.Start();
			UpdateStatus();			
		}

		private void Stop_Click(object sender, RoutedEventArgs e)
		{
			programmer.Stop();
			UpdateStatus();	
		}

		/// <summary>
		/// Starts the adapter scan only after the window has first rendered.
		/// </summary>
		private void window_ContentRendered(object sender, EventArgs e)
		{
			melsatiaTesterScanner	= new Thread(melsatiaTesterScannerThread);
			melsatiaTesterScanner.IsBackground = true;
			melsatiaTesterScanner.Start();
		}
	}
}
