/*
 * Static file helpers for whole-file text and binary I/O, file listing, and key=value lookup in
 * INI-like text with CRLF line ends. A section is found by the first substring match of its header
 * and ends at the next line starting with '[', or at the end of the file. GetValueFromKey does the
 * key lookup for both GetAttribute overloads, and GetSectionElements calls GetAttribute with
 * numbered keys. SetAttribute reads the whole file, edits one section in memory and rewrites the
 * file through WriteToFile.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace VirtualSafePackageManager.Utilities
{
	internal class IOHandler
	{
		/// <summary>
		/// Win32 call that sets the default printer by name; because SetLastError is true, the
		/// error code can be read through Marshal.GetLastWin32Error when it returns false.
		/// </summary>
		[DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool SetDefaultPrinter(string Name);
		public static void DeleteFile(string sFileName)
		{
			if (File.Exists(sFileName))
			{
				File.Delete(sFileName);
			}
		}
		public static List<string> GetFilesInDirectory(string sDirectory)
		{
			List<string> sRet = new List<string>();
			DirectoryInfo dir = new DirectoryInfo(sDirectory);
			// Only file names are returned, without paths and without subfolders, unlike
			// GetFilesRecursive.
			foreach (FileInfo foundFile in dir.GetFiles("*.*"))
			{
				sRet.Add(foundFile.Name);
			}
			return sRet;
		}
		public static List<string> GetFilesRecursive(string sRootFolder)
		{
			List<string> result = new List<string>();
			Stack<string> stack = new Stack<string>();

			stack.Push(sRootFolder);

			// Uses an explicit stack, so the walk is depth-first and returns full paths; any
			// folder whose listing throws is skipped along with everything below it.
			while (stack.Count > 0)
			{
				string dir = stack.Pop();

				try
				{
					foreach (string f in Directory.GetFiles(dir, "*.*"))
					{
						result.Add(f);
					}

					foreach (string d in Directory.GetDirectories(dir))
					{
						stack.Push(d);
					}
				}
				catch { }
			}

			return result;
		}
		public static string ReadFromFile(string sFilePath)
		{
			string sData = string.Empty;

			// Encoding.Default is used both here and in WriteToFile, so text written by
			// WriteToFile reads back the same way.
			StreamReader sr = new StreamReader(new FileStream(sFilePath, FileMode.Open, FileAccess.Read), Encoding.Default);
			sData = sr.ReadToEnd();
			sr.Close();

			return sData;
		}
		public static bool WriteToFile(string sFilePath, string sContent)
		{
			string sDirectory = Path.GetDirectoryName(sFilePath);
			if (!Directory.Exists(sDirectory))
			{
				Directory.CreateDirectory(sDirectory);
			}

			StreamWriter sw = new StreamWriter(new FileStream(sFilePath, FileMode.Create, FileAccess.Write), Encoding.Default);
			sw.Write(sContent);
			sw.Close();

			return true;
		}
		public static void WriteBinary(string sFilePath, ref byte[][] filedata)
		{
			FileStream FS = new FileStream(sFilePath, FileMode.Create, FileAccess.Write);
			BinaryWriter sw = new BinaryWriter(FS);

			foreach (byte[] Value in filedata)
				sw.Write(Value);

			sw.Close();
			FS.Close();
		}
		public static string GetAttribute(string sAttribute, string sFilePath)
		{
			string sContent = string.Empty;
			string sData = string.Empty;

			if (!File.Exists(sFilePath))
			{
				return string.Empty;
			}

			StreamReader sr = new StreamReader(new FileStream(sFilePath, FileMode.Open, FileAccess.Read), Encoding.Default);
			sData = sr.ReadToEnd();
			sr.Close();
			// This overload searches the whole file, with no section limit.
			return GetValueFromKey(sAttribute, sData);
		}
		public static string GetAttribute(string sAttribute, string sSection, string sFilePath)
		{
			string sData = string.Empty;
			Int32 iLoopStart = 0;
			Int32 iLoopEnd = 0;
			Int32 iLength = 0;

			if (!File.Exists(sFilePath))
			{
				return string.Empty;
			}

			StreamReader sr = new StreamReader(new FileStream(sFilePath, FileMode.Open, FileAccess.Read), Encoding.Default);
			sData = sr.ReadToEnd();
			sr.Close();

			if (sData == string.Empty)
			{
				return string.Empty;
			}

			iLoopStart = sData.IndexOf(sSection);
			if (iLoopStart < 0)
			{
				return string.Empty;
			}

			// Searching from iLoopStart + 1 skips the header itself; if no later "\r\n[" exists,
			// the section runs to the end of the file.
			iLoopEnd = sData.IndexOf("\r\n[", iLoopStart + 1);

			if (iLoopEnd > iLoopStart)
			{
				iLength = iLoopEnd - iLoopStart;
				sData = sData.Substring(iLoopStart, iLength);
			}
			else
			{
				sData = sData.Substring(iLoopStart);
			}

			return GetValueFromKey(sAttribute, sData);
		}
		public static void SetAttribute(string sAttribute, string sValue, string sSection, string sFilePath)
		{
			string sFile = string.Empty;
			string sSectionText = string.Empty;
			Int32 iLoopStart = 0;
			Int32 iLoopEnd = 0;
			Int32 iLength = 0;

			sFile = ReadFromFile(sFilePath);

			iLoopStart = sFile.IndexOf(sSection);
			if (iLoopStart < 0)
			{
				return;
			}

			iLoopEnd = sFile.IndexOf("\r\n[", iLoopStart + 1);

			if (iLoopEnd > iLoopStart)
			{
				iLength = iLoopEnd - iLoopStart;
				sSectionText = sFile.Substring(iLoopStart, iLength);
			}
			else
			{
				sSectionText = sFile.Substring(iLoopStart);
				iLoopEnd = sFile.Length;
			}

			if (!sSectionText.Contains(sAttribute))
			{
				// The new entry goes right after the header text, so in "[Main]\r\nA=1", adding
				// B=2 gives "[Main]\r\nB=2\r\nA=1".
				Int32 iInsertLocation = sSection.Length;
				string sNewEntry = string.Empty;
				sNewEntry = "\r\n" + sAttribute + "=" + sValue;
				sSectionText = sSectionText.Insert(iInsertLocation, sNewEntry);
			}
			else
			{
				Int32 startIndex = sSectionText.IndexOf(sAttribute);
				// The old value is removed up to the next CRLF, or to the end of the section if
				// there is none, and then "key=value" is written in its place.
				Int32 removeLength = sSectionText.IndexOf("\r\n", startIndex) - startIndex;
				if (removeLength < 0)
				{
					removeLength = sSectionText.Length - startIndex;
				}
				sSectionText = sSectionText.Remove(startIndex, removeLength);
				sSectionText = sSectionText.Insert(startIndex, sAttribute + "=" + sValue);
			}

			// iLoopEnd was set to the file length when the section is last, so this removes the
			// old section text and splices in the edited one.
			sFile = sFile.Remove(iLoopStart, iLoopEnd - iLoopStart);
			sFile = sFile.Insert(iLoopStart, sSectionText);

			WriteToFile(sFilePath, sFile);
		}
		public static List<string> GetSectionElements(string sSection, string sCounterName, string sFileName)
		{
			List<string> sElements = new List<string>();
			Int32 cnt = 0;
			string Val = string.Empty;

			while (true)
			{
				// Reads keys such as Item0, Item1 and so on, and stops at the first key that is
				// missing or has an empty value.
				Val = IOHandler.GetAttribute(sCounterName + cnt.ToString(), sSection, sFileName);
				if (Val == string.Empty)
				{
					break;
				}
				sElements.Add(Val);
				cnt = cnt + 1;
			}
			return sElements;
		}
		public static string GetValueFromKey(string sKey, string sContent)
		{
			string sRet = string.Empty;
			Int32 iStartIndex = sContent.IndexOf(sKey);
			Int32 iLength = 0;
			if (iStartIndex < 0)
			{
				return string.Empty;
			}

			// The + 1 skips the character after the key, which is expected to be '='; for
			// "Name=abc\r\nX=1" and key "Name", the start is 5, the CRLF is at 8 and the result is
			// "abc".
			iStartIndex = iStartIndex + sKey.Length + 1;
			iLength = sContent.IndexOf("\r\n", iStartIndex) - iStartIndex;
			if (iLength < 0)
			{
				sRet = sContent.Substring(iStartIndex);
			}
			else
			{
				sRet = sContent.Substring(iStartIndex, iLength);
			}
			return sRet;
		}
	}
}
