/*
 * Encrypts and decrypts byte buffers with AES in ECB mode, with PKCS7 padding by default or none
 * on request. Each call creates a fresh Aes object and transform and processes the whole span in
 * one TransformFinalBlock call, so no state carries between calls. encryptor instead returns an
 * unpadded ECB transform for the caller to reuse and dispose.
 */
namespace SOLNOTEC.Support
{
	using System;
	using System.Security.Cryptography;

	/// <summary>
	/// Really just a wrapper around the AES class using the ECB mode.
	///
	/// The ECB mode doesn't accept an IV.
	/// The methods that accept an offset and count parameter
	/// will only transform the number of bytes indicated by count.
	/// </summary>
	public static class SOLNOTECAesEcb
	{
		/// <summary>
		/// Shared by every caller; when set, each method logs its arguments here.
		/// </summary>
		public static Action<string> onConsole;

		/// <summary>
		/// Uses the provided key and encrypts the data with the Aes encrypt algorithm defaulting to padding
		/// </summary>
		/// <param name="key">the encrypt key</param>
		/// <param name="data">the data to encrypt</param>
		/// <param name="padding">true if padded, false otherwise</param>
		/// <returns>encrypted buffer</returns>
		public static byte[] encrypt(byte[] key, byte[] data, bool padding = true)
		{
			onConsole?.Invoke(string.Format("SOLNOTECAes:encrypt - dataLen: {0} - padding: {1}", data is null ? 0 : data.Length, padding));

			// data must not be null, and the whole buffer is encrypted. With padding, output is
			// rounded up to the next 16-byte block, and a full extra block is added when the input
			// is already aligned: 20 bytes give 32, and 16 give 32.
			return aes(key, data, 0, data.Length, true, padding);
		}

		/// <summary>
		/// Uses the provided key and encrypts the data with the Aes encrypt algorithm with a partial buffer
		/// </summary>
		/// <param name="key">the encrypt key</param>
		/// <param name="data">the data to be encrypted</param>
		/// /// <param name="offset">number of bytes to skip at the start of data</param>
		/// /// <param name="count">amount of data to be encrypted</param>
		/// <param name="padding">true if padded, false otherwise</param>
		/// <returns>encrypted buffer</returns>
		public static byte[] encrypt(byte[] key, byte[] data, int offset, int count, bool padding = true)
		{
			onConsole?.Invoke(string.Format("SOLNOTECAes:encrypt - offset: {1} - count: {0} - padding: {2}", count, offset, padding));

			return aes(key, data, offset, count, true, padding);
		}

		/// <summary>
		/// Uses the provided key and decrypts the data with the Aes encrypt algorithm with defaulting padding.
		/// </summary>
		/// <param name="key">the encryption key</param>
		/// <param name="data">the data to be decrypted</param>
		/// <param name="padding">true if padding is used, false otherwise</param>
		/// <returns>decrypted data buffer</returns>
		public static byte[] decrypt(byte[] key, byte[] data, bool padding = true)
		{
			onConsole?.Invoke(string.Format("SOLNOTECAes:decrypt - dataLen: {0} - padding: {1}", data is null ? 0 : data.Length, padding));

			// With padding, the PKCS7 pad bytes are checked and removed; invalid padding or a
			// length that is not a multiple of 16 throws CryptographicException.
			return aes(key, data, 0, data.Length, false, padding);
		}

		/// <summary>
		/// Uses the provided key and decrypts the data with the Aes encrypt algorithm with provided padding.
		/// </summary>
		/// <param name="key">the encryption key</param>
		/// <param name="data">the data to be decrypted</param>
		/// /// <param name="offset">number of bytes to skip at the start of data</param>
		/// /// <param name="count">amount of data to be decrypted</param>
		/// <param name="padding">true if padding is used, false otherwise</param>
		/// <returns>decrypted data buffer</returns>
		/// <exception cref="ArgumentException">thrown when offset + count exceed data.Length</exception>
		public static byte[] decrypt(byte[] key, byte[] data, int offset, int count, bool padding = true)
		{
			onConsole?.Invoke(string.Format("SOLNOTECAes:decrypt - offset: {1} - count: {0} - padding: {2}", count, offset, padding));

			return aes(key, data, offset, count, false, padding);
		}

		/// <summary> Creates an unpadded ECB encryptor from the provided key.</summary>
		public static ICryptoTransform encryptor(byte[] key)
		{
			onConsole?.Invoke(string.Format("SOLNOTECAes:encryptor - keyLen; {0}", key is null ? 0 : key.Length));

			using var cipher = Aes.Create();
			cipher.Mode = CipherMode.ECB;
			cipher.Padding = PaddingMode.None;
			cipher.Key = key;
			// The key must be 16, 24 or 32 bytes. Because padding is off, every input passed to
			// the transform must be a whole number of 16-byte blocks.
			return cipher.CreateEncryptor();
		}

		private static byte[] aes(byte[] key, byte[] data, int offset, int count, bool encrypt, bool padding)
		{
			onConsole?.Invoke(string.Format("SOLNOTECAes:aes - count: {0} - offset: {1} - encrypt: {2} - padding: {3}", count, offset, encrypt, padding));

			using (var cipher = Aes.Create())
			{
				cipher.Mode = CipherMode.ECB;
				// Without padding, count must be a multiple of 16 or the transform throws.
				cipher.Padding = padding ? PaddingMode.PKCS7 : PaddingMode.None;
				cipher.Key = key;
				using (var transform = encrypt ? cipher.CreateEncryptor() : cipher.CreateDecryptor())
					return transform.TransformFinalBlock(data, offset, count);
			}
		}
	}
}
