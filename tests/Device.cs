/*
 * Test helpers that pair with a programmer under test. Device starts a "device" executable with a
 * port path and an image path, records each line it prints, and blocks until it has created the
 * port file. Status collects progress texts from a programmer's callback and treats the first
 * non-Programming text as the run's result. Tests create a Device, pass a Status's Update to a
 * programmer, then call Run or Stop to block for that result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Com.DalneTor.SecureProgrammer.Tests
{
	public sealed class Device : IDisposable
	{
		private readonly Process		process;
		/// <summary>
		/// Filled on the output event thread and read by test polling, so every access locks the
		/// list.
		/// </summary>
		private readonly List<string>	commands	= new List<string>();

		public string	Port		{ get; }
		public string	ImagePath	{ get; }	= Path.GetTempFileName();

		public Device(string port)
		{
			Port	= Path.GetFullPath(port);
			process	= Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "device"), new[] { Port, ImagePath }) { RedirectStandardOutput = true });
			process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (commands) commands.Add(e.Data); };
			process.BeginOutputReadLine();
			Assert.True(SpinWait.SpinUntil(() => File.Exists(Port), TimeSpan.FromSeconds(10)));
		}

		public bool Received(string command)
		{
			return SpinWait.SpinUntil(() => { lock (commands) return commands.Contains(command); }, TimeSpan.FromSeconds(10));
		}

		public static string WriteFirmware(byte[] iv, byte[] image)
		{
			string path = Path.GetTempFileName();
			File.WriteAllBytes(path, [.. iv, .. image]);
			return path;
		}

		public static byte[] Bytes(int length)
		{
			byte[] bytes = new byte[length];
			// Seeding with the length makes the bytes repeatable: two calls with the same length
			// return equal arrays.
			new Random(length).NextBytes(bytes);
			return bytes;
		}

		public void Dispose()
		{
			process.Kill();
			process.WaitForExit();
			// The port file is deleted only after the process has exited, so later discovery no
			// longer finds a device.
			File.Delete(Port);
			File.Delete(ImagePath);
		}
	}

	public class Status
	{
		private readonly List<string>	texts	= new List<string>();
		private string					result;

		public void Update(ProgrammingStatus programmingStatus, int percentageDone, string statusText)
		{
			lock (texts) texts.Add(statusText);
			// ??= keeps the first final status only; any later non-Programming text is recorded in
			// texts but not returned.
			if (programmingStatus != ProgrammingStatus.Programming) result ??= statusText;
		}

		public bool Saw(string statusText)
		{
			lock (texts) return texts.Contains(statusText);
		}

		public void WaitFor(string statusText)
		{
			Assert.True(SpinWait.SpinUntil(() => Saw(statusText), TimeSpan.FromSeconds(30)), statusText);
		}

		public string Run(IProgrammer programmer)
		{
			programmer.Start();
			return Result();
		}

		public string Stop(IProgrammer programmer)
		{
			programmer.Stop();
			return Result();
		}

		private string Result()
		{
			Assert.True(SpinWait.SpinUntil(() => result != null, TimeSpan.FromSeconds(60)));
			return result;
		}
	}
}
