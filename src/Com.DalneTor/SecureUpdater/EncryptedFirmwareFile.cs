/*
 * Reads a whole firmware file and splits it into a 16-byte IV followed by the encrypted data; a
 * file shorter than 16 bytes throws on the range.
 */
using System.IO;

namespace Com.DalneTor.SecureUpdater.EncryptedFirmwareFile
{
	public class EncryptedFirmwareFile
	{
		public byte[]	IV		{ get; }
		public byte[]	Data	{ get; }

		public EncryptedFirmwareFile(string fileName)
		{
			byte[] file	= File.ReadAllBytes(fileName);
			IV			= file[..16];
			Data		= file[16..];
		}
	}
}
