/*
 * Checks three behaviours. EncryptedFirmwareFile must read back what Device.WriteFirmware wrote.
 * The serial Programmer must finish with the launch or reboot message, depending on its flag. Stop
 * during the wipe stage must end with "Cancelled..." and clear IsProgramming.
 */
using System;
using System.IO;
using System.IO.Ports;
using Com.DalneTor.SecureUpdater.EncryptedFirmwareFile;
using Xunit;

namespace Com.DalneTor.SecureProgrammer.Tests
{
	public class ProgrammerTests
	{
		/// <summary>
		/// Device.Bytes is seeded by length, so every test instance gets the same IV and image.
		/// </summary>
		private readonly byte[]	iv		= Device.Bytes(16);
		private readonly byte[]	image	= Device.Bytes(3000);

		[Fact]
		public void ImportReadsTheIVAndTheImage()
		{
			EncryptedFirmwareFile file = new EncryptedFirmwareFile(Device.WriteFirmware(iv, image));

			Assert.Equal(iv, file.IV);
			Assert.Equal(image, file.Data);
		}

		[Fact]
		public void ProgramsOverASerialPortThenLaunchesOrQuits()
		{
			EncryptedFirmwareFile file = new EncryptedFirmwareFile(Device.WriteFirmware(iv, image));
			using Device device = new Device("serial-device");
			using SerialPort serialPort = new SerialPort(device.Port) { BaudRate = 57600 };
			serialPort.Open();

			// Both runs share one Device and one open port, so the second run starts on a device
			// that has already been programmed once.
			foreach ((bool launch, string result) in new[] { (true, "Program launched!"), (false, "Device ready to reboot!") })
			{
				Status status = new Status();
				using Programmer programmer = new Programmer(serialPort, file, status.Update, launch);

				Assert.Equal(result, status.Run(programmer));
				Assert.True(status.Saw("Device type: [Bootloader: 1.0, Product: Stand-in device]"));
				Assert.True(device.Received("I " + Convert.ToHexString(iv)));
				Assert.Equal(image, File.ReadAllBytes(device.ImagePath));
			}
		}

		[Fact]
		public void StopCancelsProgramming()
		{
			using Device device = new Device("stop-device");
			using SerialPort serialPort = new SerialPort(device.Port) { BaudRate = 57600 };
			serialPort.Open();
			Status status = new Status();
			Programmer programmer = new Programmer(serialPort, new EncryptedFirmwareFile(Device.WriteFirmware(iv, image)), status.Update, true);

			programmer.Start();
			status.WaitFor("Device wipe initiated...");
			Assert.Equal("Cancelled...", status.Stop(programmer));

			// Getting the cancelled result from Stop is not enough on its own; the programmer must
			// also report that it is no longer programming.
			Assert.False(programmer.IsProgramming);
		}
	}
}
