using System.IO;

namespace VirtualSafePackageManager.Utilities
{
	/// <summary>
	/// Provides common methods for streaming operations with binary data in- and outside memory.
	/// </summary>
	internal class BinaryFileUtil
	{
		/// <summary>
		/// Reads the given file as binary into a byte variable.
		/// </summary>
		/// <param name="path">The absolute path to the binary file.</param>
		/// <returns>The given file as binary.</returns>
		public static byte[] ReadBinary(string path)
		{
			var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);

			var reader = new BinaryReader(fileStream);
			// The cast to int limits this to files under 2 GB, and a single Read call is assumed
			// to fill the whole buffer.
			var length = (int)fileStream.Length;
			var data = new byte[length];
			reader.Read(data, 0, length);
			reader.Close();

			return data;
		}
	}
}
