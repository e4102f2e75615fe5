/*
 * Static helpers that move raw bytes between files and memory: ReadBinary loads a whole file into
 * one array, WriteBinary writes an array after creating its folder, and the other two build arrays
 * from a string or by joining two arrays.
 */
using System;
using System.IO;

namespace VirtualSafePackageManager.Utilities
{
	internal class BinaryHandler
	{
		public static byte[] ReadBinary(string sPath)
		{
			try
			{
				FileStream fileStream = new FileStream(sPath, FileMode.Open, FileAccess.Read);
				BinaryReader binaryReader = new BinaryReader(fileStream);

				int iFileSize = (int)fileStream.Length;
				byte[] data = new byte[iFileSize];
				binaryReader.Read(data, 0, iFileSize);
				binaryReader.Close();

				return data;
			}
			catch (IOException ex)
			{
				string sError = ex.Message;
				// Only IOException is caught, and it becomes a null result, so callers must check
				// for null.
				return null;
			}
		}
		public static byte[] GetByteArrayFromString(string sContent)
		{
			byte[] data = new byte[sContent.Length];
			Int32 iLoop = 0;

			foreach (char ch in sContent)
			{
				// The cast keeps only the low 8 bits of each char, so a char above 0xFF loses its
				// high byte.
				data[iLoop] = (byte)ch;
				iLoop++;
			}

			return data;
		}
		public static bool WriteBinary(string sPath, byte[] data)
		{
			string sDirectory = Path.GetDirectoryName(sPath);
			if (!Directory.Exists(sDirectory))
			{
				Directory.CreateDirectory(sDirectory);
			}

			BinaryWriter binaryWriter = new BinaryWriter(new FileStream(sPath, FileMode.Create, FileAccess.Write));
			binaryWriter.Write(data);
			binaryWriter.Close();

			return true;
		}
		public static byte[] CombineBinaries(byte[] First, byte[] Second)
		{
			// Output holds First then Second, so {1,2} and {3} give {1,2,3}.
			byte[] ret = new byte[First.Length + Second.Length];
			long iIndex = 0;

			for (int i = 0; i < First.Length; i++)
			{
				ret[iIndex] = First[i];
				iIndex++;
			}
			for (int i = 0; i < Second.Length; i++)
			{
				ret[iIndex] = Second[i];
				iIndex++;
			}
			return ret;
		}
	}
}
