using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;

namespace VirtualSafePackageManager.Utilities
{
	/// <summary>
	/// Provides common methods for input, output and stream operations with VirtualSafe packages.
	/// </summary>
	internal class IOUtil
	{
		/// <summary>
		/// Sets a given printer as default printer on the system.
		/// </summary>
		/// <returns>True on success otherwise false.</returns>
		[DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool SetDefaultPrinter(string Name);

		/// <summary>
		/// Deletes a given file located on the filesystem by specifying its path.
		/// </summary>
		/// <param name="fileName">The absolute path to the file.</param>
		public static void DeleteFile(string fileName)
		{
			if (File.Exists(fileName))
				File.Delete(fileName);
		}

		/// <summary>
		/// Returns a list of all file names contained in a given directory.
		/// </summary>
		/// <param name="directory">The absolute path to the directory.</param>
		/// <returns>A list of strings, each representing a filename that is located in the given directory.</returns>
		public static List<string> GetFilesInDirectory(string directory)
		{
			var vsafeFiles = new List<string>();
			var directoryInfo = new DirectoryInfo(directory);
			// Only file names are returned, without the directory part; callers prepend the
			// directory themselves.
			foreach (FileInfo fileInfo in directoryInfo.GetFiles("*.*"))
			{
				vsafeFiles.Add(fileInfo.Name);
			}
			return vsafeFiles;
		}

		/// <summary>
		/// Returns all recursive Files that are contained in a root directory (default: recursive Search enabled).
		/// </summary>
		/// <param name="rootFolder">The absolute path to the root folder.</param>
		/// <returns>An IEnumerable list of objects containing all (deep) file paths.</returns>
		public static List<string> GetFilesRecursive(string rootFolder)
		{
			var files = new List<string>();
			var stack = new Stack<string>();
			// Traversal is depth-first from a stack, so the file order depends on directory
			// enumeration; the packing and its offsets use that same order.
			stack.Push(rootFolder);

			while (stack.Count > 0)
			{
				var dir = stack.Pop();

				try
				{
					foreach (var file in Directory.GetFiles(dir, "*.*"))
					{
						files.Add(file);
					}

					foreach (var subdir in Directory.GetDirectories(dir))
					{
						stack.Push(subdir);
					}
				}
				catch
				{

				}
			}
			return files;
		}

		/// <summary>
		/// Returns the content of a file that is located on filesystem by specifying its path.
		/// </summary>
		/// <param name="filePath">The absolute path to a file.</param>
		/// <returns>The content of the given file.</returns>
		public static string ReadFromFile(string filePath)
		{
			string content = string.Empty;
			var file = new StreamReader(new FileStream(filePath, FileMode.Open, FileAccess.Read), Encoding.Default);
			content = file.ReadToEnd();
			file.Close();
			return content;
		}

		/// <summary>
		/// Writes a given string to a file on filesystem.
		/// </summary>
		/// <param name="filePath">The absolute path to a file.</param>
		/// <param name="content">The content the file should contain.</param>
		/// <returns>True on success otherwise false.</returns>
		public static bool WriteToFile(string filePath, string content)
		{
			string folder = Path.GetDirectoryName(filePath);
			if (!Directory.Exists(folder))
				Directory.CreateDirectory(folder);
			var newFile = new StreamWriter(new FileStream(filePath, FileMode.Create, FileAccess.Write), Encoding.Default);
			newFile.Write(content);
			newFile.Close();
			return true;
		}

		/// <summary>
		/// Writes a list of byte-arrays (file-data) to a single file.
		/// </summary>
		/// <param name="filePath">The absolute path to the binary file.</param>
		/// <param name="filedata">The data that should be written into the file.</param>
		public static void WriteBinary(string filePath, ref byte[][] filedata)
		{
			var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
			var writer = new BinaryWriter(fileStream);
			foreach (var item in filedata)
			{
				// BinaryWriter.Write(byte[]) writes raw bytes with no length prefix.
				writer.Write(item);
			}
			writer.Close();
			fileStream.Close();
		}

		/// <summary>
		/// Reads a file and returns the content of the given header keys value.
		/// </summary>
		/// <param name="attribute">The attribute/key of the property.</param>
		/// <param name="filePath">The absolute path to the file.</param>
		/// <returns>The value of the given property.</returns>
		public static string GetAttribute(string attribute, string filePath)
		{
			string content = string.Empty;

			if (!File.Exists(filePath))
				return string.Empty;

			var file = new StreamReader(new FileStream(filePath, FileMode.Open, FileAccess.Read), Encoding.Default);
			content = file.ReadToEnd();
			file.Close();
			return GetValueFromKey(attribute, content);
		}

		/// <summary>
		/// Reads a file and returns the content of the given header keys value within a specified section.
		/// </summary>
		/// <param name="section">The section where the property should be obtained from.</param>
		/// <param name="attribute">The attribute/key of the property.</param>
		/// <param name="filePath">The absolute path to the file.</param>
		/// <returns>The value of the given property.</returns>
		public static string GetAttribute(string attribute, string section, string filePath)
		{
			string content = string.Empty;
			int sectionBegin = 0;
			int sectionEnd = 0;
			int sectionLength = 0;

			if (!File.Exists(filePath))
				return string.Empty;

			var file = new StreamReader(new FileStream(filePath, FileMode.Open, FileAccess.Read), Encoding.Default);
			content = file.ReadToEnd();
			file.Close();
			if (content == string.Empty)
			{
				return string.Empty;
			}

			sectionBegin = content.IndexOf(section);
			if (sectionBegin < 0)
			{
				return string.Empty;
			}

			// A section ends at the next line that begins with "[", or at the end of the content.
			sectionEnd = content.IndexOf("\r\n[", sectionBegin + 1);
			if (sectionEnd > sectionBegin)
			{
				sectionLength = sectionEnd - sectionBegin;
				content = content.Substring(sectionBegin, sectionLength);
			}
			else
			{
				content = content.Substring(sectionBegin);
			}

			return GetValueFromKey(attribute, content);
		}

		/// <summary>
		/// Writes/merges a new property or modifies an existing property of a INI-File.
		/// </summary>
		/// <param name="section">The target section where the attribute should be inserted at.</param>
		/// <param name="attribute">The attribute/key of the property.</param>
		/// <param name="value">The value of the property.</param>
		public static void SetAttribute(string attribute, string value, string section, string filePath)
		{
			string content = string.Empty;
			string changeset = string.Empty;
			int sectionBegin = 0;
			int sectionEnd = 0;

			content = ReadFromFile(filePath);
			sectionBegin = content.IndexOf(section);
			if (sectionBegin < 0)
			{
				return;
			}

			sectionEnd = content.IndexOf("\r\n[", sectionBegin + 1);
			if (sectionEnd > sectionBegin)
			{
				int sectionLength = sectionEnd - sectionBegin;
				changeset = content.Substring(sectionBegin, sectionLength);
			}
			else
			{
				changeset = content.Substring(sectionBegin);
				sectionEnd = content.Length;
			}

			// A key counts as present only where it begins a line and is followed by '='.
			if (!changeset.Contains("\r\n" + attribute + '='))
			{
				// new key
				int insert = section.Length;
				string newKey = "\r\n" + attribute + '=' + value;
				changeset = changeset.Insert(insert, newKey);
			}
			else
			{
				// existing key
				int indexOfKey = changeset.IndexOf("\r\n" + attribute + '=') + 2;
				// With no CRLF after the key's line, its value runs to the end of the section.
				int charCount = changeset.IndexOf("\r\n", indexOfKey) - indexOfKey;
				if (charCount < 0)
					charCount = changeset.Length - indexOfKey;
				changeset = changeset.Remove(indexOfKey, charCount);
				changeset = changeset.Insert(indexOfKey, attribute + '=' + value);
			}
			content = content.Remove(sectionBegin, (sectionEnd - sectionBegin));
			content = content.Insert(sectionBegin, changeset);
			WriteToFile(filePath, content);
		}

		internal static IEnumerable<string> GetDirectoriesRecursive(string path) {
			var directories = new List<string>();

			foreach (var directory in Directory.GetDirectories(path)) {
				directories.Add(directory);
				directories.AddRange(GetDirectoriesRecursive(directory));
			}

			return directories;
		}

		/// <summary>
		/// Reads a section in a given file and returns each (section specific) element separately in a list.
		/// </summary>
		/// <param name="section">The section of the element.</param>
		/// <param name="counterName">The attributes counter name.</param>
		/// <param name="fileName">The absolute path to the file.</param>
		/// <returns>A list of section specific string items.</returns>
		public static List<string> GetSectionElements(string section, string counterName, string fileName)
		{
			List<string> elements = new List<string>();
			string result = string.Empty;
			int counter = 0;
			while (true)
			{
				result = GetAttribute(counterName + counter.ToString(), section, fileName);
				if (result == string.Empty)
				{
					// Counting stops at the first missing or empty index, so a gap in the
					// numbering ends the list.
					return elements;
				}
				elements.Add(result);
				++counter;
			}
		}

		/// <summary>
		/// Returns the value of a property from a string content.
		/// </summary>
		/// <param name="key">The key/property name.</param>
		/// <param name="content">The content to obtain the key from.</param>
		/// <returns>Returns the value of the requested key.</returns>
		public static string GetValueFromKey(string key, string content)
		{
			string result = string.Empty;
			// The key must begin a line and be followed by '=', so "filename_1" does not match
			// inside "filename_10" or inside a value.
			int keyBeginIndex = ("\r\n" + content).IndexOf("\r\n" + key + '=');
			if (keyBeginIndex < 0)
				return string.Empty;
			keyBeginIndex += key.Length + 1; // after '='
			int valueLength = content.IndexOf("\r\n", keyBeginIndex) - keyBeginIndex;
			if (valueLength < 0)
				result = content.Substring(keyBeginIndex);
			else
				result = content.Substring(keyBeginIndex, valueLength);
			return result;
		}
	}
}
