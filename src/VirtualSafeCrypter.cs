using System;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace VirtualSafePackageManager
{
	/// <summary>
	/// Proivdes properties and methods to encrypt and decrypt VirtualSafe packages.
	/// </summary>
	internal class VirtualSafeCrypter : IDisposable
	{
		#region Constants

		/// <summary>
		/// The blocksize of the encrypted and decryped bytes.
		/// </summary>
		public const int BlockSize = 262144; // 256 KB

		#endregion

		/// <summary>
		/// Encrypts a list of bytes and write them to given file.
		/// </summary>
		public void EncryptBinary(string fileName, ref byte[][] byteArrayList, string key, byte[] iv)
		{
			ICryptoTransform cryptoTransform = new AesCryptoServiceProvider
			{
				Key = System.Text.Encoding.ASCII.GetBytes(key),
				IV = iv
			}.CreateEncryptor();
			FileStream fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write);
			// Closing the CryptoStream flushes the final padded AES block; closing only the file
			// stream would leave the package short.
			CryptoStream cryptoStream = new CryptoStream(fileStream, cryptoTransform, CryptoStreamMode.Write);

			// The chunks are written back to back, so the package layout is simply the
			// concatenation of the arrays in list order.
			foreach (byte[] element in byteArrayList)
			{
				cryptoStream.Write(element, 0, element.Length);
			}
			cryptoStream.Close();
			fileStream.Close();
		}

		/// <summary>
		/// Creates and returns a byte-array from a given list of byte-arrays.
		/// </summary>
		public byte[] GetByteArrayFromByteArrayList(ref byte[][] byteArrayList)
		{
			// The result is one contiguous array, so its total size must fit in a single managed
			// array.
			return GetByteArrayFromByteArrayListByMemory(ref byteArrayList);
		}

		/// <summary>
		/// Creates a byte-array from a given list of byte-arrays.
		/// </summary>
		private byte[] GetByteArrayFromByteArrayListByMemory(ref byte[][] byteArrayList)
		{
			int arrayLength = 0;
			foreach (byte[] element in byteArrayList)
			{
				arrayLength += element.Length;
			}
			// The stream wraps an exact-size buffer that is publicly visible, so GetBuffer returns
			// all arrayLength bytes with no extra capacity; an empty list yields an empty array.
			MemoryStream dataMemory = new MemoryStream(new byte[arrayLength], 0, arrayLength, true, true);
			foreach (byte[] element in byteArrayList)
			{
				dataMemory.Write(element, 0, element.Length);
			}
			byte[] dataArray = dataMemory.GetBuffer();
			dataMemory.Close();
			return dataArray;
		}

		/// <summary>
		/// Splits a cryptostream read operation into several byte arrays.
		/// </summary>
		private byte[][] GetByteArrayForCryptoStream(CryptoStream cryptoStream, long contentLength)
		{
			var byteDataList = new List<byte[]>();
			byte[] cryptoBuffer = new byte[BlockSize];
			int totalBytesRead;
			// the read-size of the crypto-stream read function
			while ((totalBytesRead = cryptoStream.Read(cryptoBuffer, 0, BlockSize)) > 0)
			{
				// A read may return fewer bytes before the end of the data, so the buffer is filled
				// until it is full or the stream ends.
				int bytesRead;
				while (totalBytesRead < BlockSize && (bytesRead = cryptoStream.Read(cryptoBuffer, totalBytesRead, BlockSize - totalBytesRead)) > 0)
					totalBytesRead += bytesRead;
				// Full reads keep their buffer and a new one is allocated, so every chunk except
				// possibly the last is exactly BlockSize long; GetInfoBlockContentFromData and
				// GetFileFromData rely on this.
				if (totalBytesRead == BlockSize)
				{
					// attach buffer with 256 KB data to data list
					byteDataList.Add(cryptoBuffer);
					cryptoBuffer = new byte[BlockSize];
				}
				else if (totalBytesRead > 0)
				{
					// The short last read is copied into a right-sized array so that the sum of
					// chunk lengths equals the plaintext length.
					byte[] byteData = new byte[totalBytesRead];
					Array.Copy(cryptoBuffer, byteData, totalBytesRead);
					// attach remaining buffer with the minor amount of data we obtained after the whole crypto-stream.read function
					byteDataList.Add(byteData);
				}
			}
			return byteDataList.ToArray();
		}

		/// <summary>
		/// Decrypts a binary file and returns its content as byte-array.
		/// </summary>
		/// <param name="inputFileName">The name of the encrypted input file.</param>
		/// <returns>The decrypted byte[][] data of the given binary file.</returns>
		public byte[][] DecryptBinary(string inputFileName, string key, byte[] iv)
		{
			FileInfo fileInfo = new FileInfo(inputFileName);
			long fileLength = fileInfo.Length;
			// KeySize is overwritten by the Key that follows, so the actual key size is the byte
			// length of the ASCII key (16 for AES-128, 32 for AES-256).
			ICryptoTransform cryptoTransform = new AesCryptoServiceProvider
			{
				KeySize = 256,
				Key = System.Text.Encoding.ASCII.GetBytes(key),
				IV = iv
			}.CreateDecryptor();
			// The file is closed even when a wrong key makes the padding check throw; closing the
			// CryptoStream then would throw again and hide that first error.
			using (FileStream inputFileStream = new FileStream(inputFileName, FileMode.Open, FileAccess.Read))
			{
				CryptoStream cryptoStream = new CryptoStream(inputFileStream, cryptoTransform, CryptoStreamMode.Read);

				// The whole decrypted package is held in memory as a list of chunks.
				byte[][] dataList = GetByteArrayForCryptoStream(cryptoStream, fileLength);

				cryptoStream.Close();

				return dataList;
			}
		}

		/// <summary>
		/// Releases all resource used by this object.
		/// </summary>
		public void Dispose()
		{
			// Dispose releases no resources of its own; it only triggers a garbage collection.
			GC.Collect();
		}
	}
}
