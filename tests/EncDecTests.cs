/*
 * Round-trip tests for the string, byte array and file overloads of EncDec, plus a check that
 * decrypting with another key throws CryptographicException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;


namespace watcher.Tests
{
	// EncDec, the cipher of the passwords in adwatcher.xml
	public class EncDecTests
	{
		[Fact]
		public void StringBytesAndFileComeBackWhole()
		{
			Assert.Equal("Welcome1", EncDec.Decrypt(EncDec.Encrypt("Welcome1", "KEY"), "KEY"));

			byte[] data = Encoding.UTF8.GetBytes("a longer block of data, more than one cipher block");
			Assert.Equal(data, EncDec.Decrypt(EncDec.Encrypt(data, "KEY"), "KEY"));

			string clear = Path.GetTempFileName();
			string cipher = Path.GetTempFileName();
			string back = Path.GetTempFileName();
			File.WriteAllBytes(clear, data);
			EncDec.Encrypt(clear, cipher, "KEY");
			EncDec.Decrypt(cipher, back, "KEY");
			// The ciphertext must differ from the clear bytes, so the file overload cannot pass by
			// copying its input.
			Assert.NotEqual(data, File.ReadAllBytes(cipher));
			Assert.Equal(data, File.ReadAllBytes(back));
			// The temporary files are removed only when every assert above passes.
			File.Delete(clear);
			File.Delete(cipher);
			File.Delete(back);
		}

		[Fact]
		public void AnotherPasswordFails()
		{
			Assert.Throws<CryptographicException>(() => EncDec.Decrypt(EncDec.Encrypt("Welcome1", "KEY"), "OTHER"));
		}
	}
}
