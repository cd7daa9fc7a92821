/*
 * Runs the module-based programmer against a Device whose port path comes from the WUSB_PORT
 * variable. Discovery must succeed only while the Device is running. Programming must survive one
 * cancellation and then deliver the IV and the image.
 */
using System;
using System.IO;
using Com.DalneTor.SecureUpdater.EncryptedFirmwareFile;
using Xunit;

namespace Com.DalneTor.SecureProgrammer.Tests
{
	public class MelsatiaProgrammerTests
	{
		private readonly string	port	= Environment.GetEnvironmentVariable("WUSB_PORT");

		[Fact]
		public void FindsTheModuleOnlyWhenItsLineIsThere()
		{
			using (Device device = new Device(port))
			{
				Assert.True(new MeltaLin.MeltaLin().FindAndInitialize(out nint hUSB, out ulong serial));
				Assert.NotEqual(0, hUSB);
				Assert.Equal(20260801UL, serial);
			}

			// The using block has disposed the Device and removed its port file, so discovery
			// fails and the log must end with the not-present message.
			Assert.False(new MeltaLin.MeltaLin().FindAndInitialize(out _, out _));
			Assert.EndsWith("Melsatia Diagnostics Module not present...", File.ReadAllText("MelsatiaDiagnosticsLog.txt").TrimEnd());
		}

		[Fact]
		public void ProgramsThroughTheModule()
		{
			byte[] iv		= Device.Bytes(16);
			byte[] image	= Device.Bytes(3000);
			EncryptedFirmwareFile file = new EncryptedFirmwareFile(Device.WriteFirmware(iv, image));
			using Device device = new Device(port);
			Assert.True(new MeltaLin.MeltaLin().FindAndInitialize(out nint hUSB, out _));
			Status cancelled = new Status();
			using (MelsatiaProgrammer programmer = new MelsatiaProgrammer(hUSB, file, cancelled.Update, true))
			{
				programmer.Start();
				cancelled.WaitFor("Device wipe initiated...");
				// Cancels during the wipe stage; the first programmer is disposed before a fresh
				// one reuses the same handle for a full run.
				Assert.Equal("Cancelled...", cancelled.Stop(programmer));
			}
			Status status = new Status();

			Assert.Equal("Program launched!", status.Run(new MelsatiaProgrammer(hUSB, file, status.Update, true)));
			// Expects the device to have printed "I " followed by the IV as uppercase hex with no
			// separators.
			Assert.True(device.Received("I " + Convert.ToHexString(iv)));
			Assert.Equal(image, File.ReadAllBytes(device.ImagePath));
		}
	}
}
