using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using VirtualSafePackageManager.Models;
using VirtualSafePackageManager.Utilities;

using Newtonsoft.Json;

namespace VirtualSafePackageManager
{
	/// <summary>
	/// Proivdes properties and methods that are necessary to manage VirtualSafe packages.
	/// </summary>
	public class VirtualSafePackageManager
	{
		#region Constants and Singleton

		/// <summary>
		/// This exact byte size of the encryption key if it is an Aes 128 encryption.
		/// </summary>
		public const int KeyLengthAes128 = 16;

		/// <summary>
		/// This exact byte size of the encryption key if it is an Aes 256 encryption.
		/// </summary>
		public const int KeyLengthAes256 = 32;

		/// <summary>
		/// The maximum count of files within the configuration directory 
		/// after any operation was performede. Using this limitation 
		/// the Vsafe Package Manager automatically starts cleaning up 
		/// old vsafeman-files on the system before continuing.
		/// </summary>
		private const int MaxLogfileCount = 16;

		/// <summary>
		/// The singleton instance of the PackageManager.
		/// </summary>
		private static VirtualSafePackageManager Instance;

		private const string LogstatusWarning = "WARN";
		private const string LogstatusFailure = "FAILURE";
		private const string LogstatusInfo = "INFO";

		private const string MessageDecryptionFailure = "The decryption mechanism or key is invalid.";
		private const string MessageInformationBlockInvalid = "The information block could not be read.";

		/// <summary>
		/// Package layout: a 96-byte zero header, a 32-byte size field padded with spaces, the file
		/// contents back to back, then the JSON information block.
		/// </summary>
		private const int InitialBlockSize = 96;
		private const int MetaBlockSize = 32;
		/// <summary>
		/// Legacy packages have no size field; they are read as if their information block were the
		/// last 512 KB of data.
		/// </summary>
		private const int InfoBlockSizeOldVersion = 524288; // 512 KB
		#endregion

		#region Fields

		/// <summary>
		/// The default path of the system environment temporary directory.
		/// </summary>
		private string SystemTempDir = Environment.GetEnvironmentVariable("TEMP");

		/// <summary>
		/// The path to the unpacked information block file.
		/// </summary>
		private string infoBlockPath = @"$VSAFEMANDIR\vsafeman_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".info";

		/// <summary>
		/// TryDeserializeInfoBlock accepts a candidate only if it starts exactly with this text, so
		/// a package with no files never matches.
		/// </summary>
		private const string infoBlockStartPattern = "{\"FileObjects\":[{";

		/// <summary>
		/// The current logfile for this instance of the package manager.
		/// </summary>
		private string LogfilePath = @"$VSAFEMANDIR\vsafeman_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log";
		#endregion
		#region Constructors

		/// <summary>
		/// Creates a new instance of the VirtualSafe Package Manager class.
		/// </summary>
		/// <param name="virtualSafeManagerDirectory">The path to the configuration files</param>
		private VirtualSafePackageManager(string virtualSafeManagerDirectory)
		{
			// This Folder has to be persistent!
			// Do not store this folder in a temp folder as temp-folders can get deleted at sytem runtime.
			if (!Directory.Exists(virtualSafeManagerDirectory))
				Directory.CreateDirectory(virtualSafeManagerDirectory);

			// $VSAFEMANDIR is a dynamic variable that holds the temporary
			// Vsafe-file related temporary path
			infoBlockPath = infoBlockPath.Replace("$VSAFEMANDIR", virtualSafeManagerDirectory);
			// Both paths carry a second-resolution timestamp, so two instances created within the
			// same second share the same log and info files.
			LogfilePath = LogfilePath.Replace("$VSAFEMANDIR", virtualSafeManagerDirectory);

			// create all necessary sytem files
			if (!File.Exists(infoBlockPath))
				IOUtil.WriteToFile(infoBlockPath, string.Empty);
			if (!File.Exists(LogfilePath))
				IOUtil.WriteToFile(LogfilePath, string.Empty);

			// cleanup old configuration files from the manager
			AutoCleanup(virtualSafeManagerDirectory);

			// log instantiation of this singleton
			WriteToLog("VirtualSafePackageManager instance successfully initialized.", LogstatusInfo);
		}

		#endregion

		#region Error Logger Methods

		/// <summary>
		/// Writes some debugging information into the error log.
		/// </summary>
		private void WriteToLog(string message, string status, Exception e = null)
		{
			try
			{
				if (!File.Exists(LogfilePath))
					IOUtil.WriteToFile(LogfilePath, string.Empty);

				// The log file is opened in append mode and every failure is swallowed, so logging
				// never throws into the caller.
				var streamWriter = new StreamWriter(new FileStream(LogfilePath, FileMode.Append, FileAccess.Write), Encoding.Default);
				var timeStamp = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
				streamWriter.WriteLine(status + "\t" + timeStamp + "\t" + message + "\t");
				if (e != null)
				{
					streamWriter.WriteLine(string.Format("Exception => {0}", e));
					var counter = 0;
					var exception = e.InnerException;
					while (exception != null)
					{
						streamWriter.WriteLine(string.Format("InnerException[{0}] => {1}",
						                                  counter, exception));
						exception = exception.InnerException;
						counter++;
					}
				}
				streamWriter.Close();
			}
			catch (Exception)
			{

			}
		}

		#endregion

		/// <summary>
		/// Initializes or returns a singleton instance of the PackageManager.
		/// </summary>
		public static void InitializePackageManager(string virtualSafeManagerDirectory)
		{
			// Each call replaces the singleton with a new instance, which has its own log and info
			// file names.
			Instance = new VirtualSafePackageManager(virtualSafeManagerDirectory);
		}

		/// <summary>
		/// Returns an existing singleton instance of the PackageManager.
		/// Throws an exception if not initialized yet.
		/// </summary>
		public static VirtualSafePackageManager GetPackageManager()
		{
			if (Instance == null)
			{
				throw new Exception("The VirtualSafePackageManager was not initialized yet.");
			}
			return Instance;
		}

		/// <summary>
		/// Removes all files of the VirtualSafePackageManager that are located in the system configuration directory (%TEMP%).
		/// This function should be called when a package is instantiated.
		/// </summary>
		/// <param name="virtualSafeManagerDirectory">The directory of the configuration files (e.g. log or info block files).</param>
		private void AutoCleanup(string virtualSafeManagerDirectory)
		{
			// delete all old files
			List<string> vsafeFiles = IOUtil.GetFilesInDirectory(virtualSafeManagerDirectory);
			// File names begin with a timestamp, so an ordinal sort is chronological; walking from
			// the end keeps the 16 newest files, including the pair just created.
			vsafeFiles.Sort();
			int count = 1;
			for (int i = vsafeFiles.Count - 1; i >= 0; i--)
			{
				string nextFile = virtualSafeManagerDirectory + "\\" + vsafeFiles[i];
				if (count > MaxLogfileCount)
				{
					try
					{
						File.Delete(nextFile);
					}
					catch (Exception e)
					{
						WriteToLog("@AutoCleanup: Automatic cleanup failed.", LogstatusFailure, e);
					}
				}
				count++;
			}
		}

		private int GetInfoBlockSize(ref byte[][] datalist, ref bool oldVersion)
		{

			// COMPATIBILITY CORE - Supports both MetaBlock and Legacy Vsafe File Standard.

			// obtain size of the information block
			byte[] size = new byte[MetaBlockSize];
			// This assumes the first chunk holds at least 128 bytes; otherwise the exception is
			// caught by LoadPackage, which then falls back to scanning.
			Array.Copy(datalist.First(), InitialBlockSize, size, 0, MetaBlockSize);

			// try parse string in size block
			string sizeString = Encoding.Default.GetString(size);
			if (!string.IsNullOrEmpty(sizeString))
			{
				int parsedSize = 0;
				// A padded value such as "1234" followed by spaces parses, because int.TryParse
				// allows trailing whitespace by default.
				if (int.TryParse(sizeString, out parsedSize))
					return parsedSize;
			}

			// metablock not found, throw it out to handle the old VirtualSafe system
			// standard (<2018 versions)
			oldVersion = true;
			return InfoBlockSizeOldVersion;
		}

		/// <summary>
		/// Returns the information block content of VirtualSafe packages.
		/// </summary>
		private string GetInfoBlockContentFromData(ref byte[][] datalist, int infoBlockSize)
		{
			long totalLength = 0;
			foreach (byte[] data in datalist)
			{
				totalLength += data.Length;
			}

			long globalCounter = 0;
			// Example: with 1,000,000 bytes in total and an info block of 1,234 bytes, the copy
			// starts at offset 998,766.
			long infoBlockStartIndex = totalLength - infoBlockSize;
			var infoBlockArrays = new List<byte[]>();

			// extract <information block size> amount bytes from the data-list counted
			// by the <global counter> variable.
			foreach (byte[] data in datalist)
			{
				if (globalCounter + data.Length > infoBlockStartIndex)
				{
					if (infoBlockArrays.Count == 0)
					{
						long localStartIndex = infoBlockStartIndex - globalCounter;
						// The slice is trimmed to the bytes actually left in this chunk, so a
						// final chunk shorter than BlockSize is not overrun.
						long arraySize = localStartIndex == VirtualSafeCrypter.BlockSize ? VirtualSafeCrypter.BlockSize : VirtualSafeCrypter.BlockSize - localStartIndex;

						long maxArraySize = data.Length - localStartIndex;
						if (arraySize > maxArraySize)
							arraySize = maxArraySize;

						var infoBlockArray = new byte[arraySize];
						Array.Copy(data, localStartIndex, infoBlockArray, 0, arraySize);
						infoBlockArrays.Add(infoBlockArray);
					}
					else
					{
						infoBlockArrays.Add(data);
					}
				}
				globalCounter += data.Length;
			}

			// Calculate information block from data.
			byte[] infoBlock = null;
			using (var crypter = new VirtualSafeCrypter())
			{
				var infoBlocks = infoBlockArrays.ToArray();
				infoBlock = crypter.GetByteArrayFromByteArrayList(ref infoBlocks);
			}
			return Encoding.Default.GetString(infoBlock);
		}

		/// <summary>
		/// Reads a file with a known length from data. Returns its binary data as a list of byte[0.262.144]- content.
		/// </summary>
		private byte[][] GetFileFromData(ref byte[][] datalist, long startIndex, long fileLength)
		{
			long globalCounter = 0;
			var fileArrays = new List<byte[]>();
			long containedLength = 0;
			foreach (byte[] data in datalist)
			{
				if (globalCounter + data.Length > startIndex)
				{
					// first section list was from actual file
					if (fileArrays.Count == 0)
					{
						long localStartIndex = startIndex - globalCounter;
						// This assumes every chunk before the last is exactly BlockSize long; it
						// relies on that invariant from GetByteArrayForCryptoStream.
						long arraySize = VirtualSafeCrypter.BlockSize - localStartIndex;

						if (fileLength < arraySize)
							arraySize = fileLength;

						var fileArray = new byte[arraySize];
						Array.Copy(data, localStartIndex, fileArray, 0, arraySize);
						fileArrays.Add(fileArray);
						containedLength += fileArray.Length;
					}
					else // next section lists contain file data
					{
						// as long as the filesize is not reached write continuous data into the new array
						long remaining = fileLength - containedLength;
						if (remaining > 0)
						{
							// Later chunks are always copied from offset 0, because file data
							// continues without gaps across chunk boundaries.
							long sizeArray = remaining > VirtualSafeCrypter.BlockSize ? VirtualSafeCrypter.BlockSize : remaining;

							var fileArray = new byte[sizeArray];
							Array.Copy(data, 0, fileArray, 0, sizeArray);
							fileArrays.Add(fileArray);
							containedLength += fileArray.Length;
						}
					}
				}
				globalCounter += data.Length;
			}
			return fileArrays.ToArray();
		}

		/// <summary>
		/// Creates one file by a given known length and starting index.
		/// </summary>
		private void DecryptFile(ref byte[][] datalist, string packageExportDirectory, string sectionElementFileName, long position, long fileSize)
		{
			try
			{
				string writePath = packageExportDirectory + "\\" + sectionElementFileName;
				// Names taken from the information block are checked to resolve under the export
				// folder, so entries containing ".." or rooted paths are rejected.
				if (!IsInsideDirectory(packageExportDirectory, writePath))
					throw new InvalidOperationException(MessageInformationBlockInvalid);
				byte[][] fileByteArray = GetFileFromData(ref datalist, position, fileSize);
				string file = Path.GetFileName(writePath);
				string dir = writePath.Substring(0, writePath.Length - file.Length - 1);
				if (!Directory.Exists(dir))
					Directory.CreateDirectory(dir);
				IOUtil.WriteBinary(writePath, ref fileByteArray);
				var message = string.Format("Successfully decrypted file \"{0}\" [FileSize={1}].", sectionElementFileName, fileSize);
				WriteToLog("@LoadPackage//DecryptFile: " + message, LogstatusInfo);
			}
			catch (Exception e)
			{
				var message = string.Format("Unable to decrypt file \"{0}\" [FileSize={1}].", sectionElementFileName, fileSize);
				WriteToLog("@LoadPackage//DecryptFile: " + message, LogstatusFailure, e);
				throw new Exception(message, e);
			}
		}

		private static bool IsInsideDirectory(string baseDirectory, string path)
		{
			// The trailing separator prevents a sibling such as "C:\outX" from matching the base
			// "C:\out".
			string fullBase = Path.GetFullPath(baseDirectory).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(path);
			return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
		}

		private void FlushInfoBlock(string infoBlockPath, string infoBlockContent)
		{
			IOUtil.WriteToFile(infoBlockPath, infoBlockContent);
		}

		private bool IsInfoBlockValid(string infoBlockContent, bool oldVersion, ref List<FileObject> fileObjects, ref List<DirectoryObject> directoryObjects)
		{
			if (oldVersion)
			{
				// test legacy patterns
				Regex fileNamePattern = new Regex(@"\[filename]");
				Regex fileSizePattern = new Regex(@"\[filesize]");

				if (fileNamePattern.IsMatch(infoBlockContent) && fileSizePattern.IsMatch(infoBlockContent))
				{
					FlushInfoBlock(infoBlockPath, infoBlockContent);
					// Legacy sizes and names are read back from the info file just written, so the
					// write must happen first.
					fileObjects = GetFileObjectsOldVersion();
					return true;
				}
				else
				{
					return false;
				}
			}

			try
			{
				// A bare JSON array is accepted first; the object form below overrides it whenever
				// that form parses.
				fileObjects = JsonConvert.DeserializeObject<List<FileObject>>(infoBlockContent);
			}
			catch (Exception)
			{
				// do nothing
			}

			try
			{
				var infoBlock = JsonConvert.DeserializeObject<InformationBlock>(infoBlockContent);
				fileObjects = infoBlock.FileObjects;
				directoryObjects = infoBlock.DirectoryObjects;
			}
			catch (Exception)
			{
				// do nothing
			}

			if (fileObjects != null)
			{
				FlushInfoBlock(infoBlockPath, infoBlockContent);
				return true;
			}

			return false;
		}

		private List<FileObject> GetFileObjectsOldVersion()
		{

			// [filesize]
			List<string> fileSizes = IOUtil.GetSectionElements("[filesize]", "filesize_", infoBlockPath);
			// [filename]
			List<string> fileNames = IOUtil.GetSectionElements("[filename]", "filename_", infoBlockPath);

			int fileSizeLength = fileSizes.Count;

			var fileObjects = new List<FileObject>();
			// The sizes list drives the loop, so if there are more sizes than names, fileNames[i]
			// throws.
			for (int i = 0; i < fileSizeLength; i++)
			{
				string filename = fileNames[i];
				long filesize = Int64.Parse(fileSizes[i]);
				fileObjects.Add(new FileObject { FileName = filename, FileSize = filesize });
			}

			return fileObjects;
		}


		/// <summary>
		/// Reads a VirtualSafe package file and decrypts it to the default temporary path.
		/// </summary>
		/// <param name="packageFilePath">The absolute path to the .vsafe-file that should.</param>
		/// <param name="exportDirectory">The absolute path to the folder the package should be exported to.</param>
		/// <param name="nativeKey">The encryption key (must be a plain text UTF-8 string).</param>
		/// <param name="iv">The iv to use for decryption.</param>
		/// <param name="keyLength">The length of the encryption key (in bytes).</param>
		public void LoadPackage(string packageFilePath, string exportDirectory, string nativeKey, byte[] iv, int keyLength)
		{
			if (string.IsNullOrEmpty(packageFilePath))
			{
				throw new ArgumentNullException("packageFilePath");
			}

			if (string.IsNullOrEmpty(exportDirectory))
			{
				throw new ArgumentNullException("exportDirectory");
			}

			if (string.IsNullOrEmpty(nativeKey))
			{
				throw new ArgumentNullException("nativeKey");
			}

			var vsafeFileName = Path.GetFileName(packageFilePath);
			if (string.IsNullOrEmpty(vsafeFileName))
			{
				throw new InvalidOperationException("Unable to resolve package name from path \"" + packageFilePath + "\".");
			}
			try
			{
				if (!File.Exists(packageFilePath))
					throw new Exception("The path to the encrypted package file is invalid.");

				string key = GetManagedKey(nativeKey, keyLength);

				byte[][] dataList = null;

				try
				{
					using (VirtualSafeCrypter crypter = new VirtualSafeCrypter())
					{
						dataList = crypter.DecryptBinary(packageFilePath, key, iv);
					}
				}
				catch (Exception e)
				{
					throw new Exception(MessageDecryptionFailure, e);
				}

				string infoBlockContent = string.Empty;

				bool legacyInformationBlockSize = false;

				try
				{
					int infoBlockSize = GetInfoBlockSize(ref dataList, ref legacyInformationBlockSize);
					infoBlockContent = GetInfoBlockContentFromData(ref dataList, infoBlockSize);
				}
				catch (Exception e)
				{
					// If reading by header size fails, the block is found instead by scanning
					// backwards from the end of the data.
					if (!TryFindInfoBlock(dataList, ref infoBlockContent))
						throw new Exception(MessageInformationBlockInvalid, e);
				}

				List<FileObject> fileObjects = null;
				List<DirectoryObject> directoryObjects = null;

				if (!IsInfoBlockValid(infoBlockContent, legacyInformationBlockSize, ref fileObjects, ref directoryObjects))
					throw new Exception(MessageInformationBlockInvalid);

				var fileNamePlain = Path.GetFileNameWithoutExtension(packageFilePath);
				var extractionPath = exportDirectory + "\\" + fileNamePlain;
				if (!Directory.Exists(extractionPath))
					Directory.CreateDirectory(extractionPath);

				// File data begins right after the 96-byte header and the 32-byte size field, at
				// offset 128, even for legacy packages.
				long startIndex = InitialBlockSize + MetaBlockSize;
				// extract files from data...
				foreach (var fileObject in fileObjects)
				{
					DecryptFile(ref dataList, extractionPath, fileObject.FileName, startIndex, fileObject.FileSize);
					// Files are stored in information-block order, so the offsets come from a
					// running sum of the sizes.
					startIndex += fileObject.FileSize;
				}

				// create directories
				if (directoryObjects != null)
				{
					foreach (var dirObj in directoryObjects)
					{
						string dirObjCorrectPath = extractionPath + "\\" + dirObj.DirectoryName;
						if (!IsInsideDirectory(extractionPath, dirObjCorrectPath))
							throw new Exception(MessageInformationBlockInvalid);
						if (!Directory.Exists(dirObjCorrectPath))
							Directory.CreateDirectory(dirObjCorrectPath);
					}
				}

				WriteToLog("@LoadPackage: Successfully loaded package \"" + vsafeFileName + "\".", LogstatusInfo);
				CleanupOnSuccess(infoBlockPath);
			}
			catch (Exception e)
			{
				WriteToLog("@LoadPackage: Unable to load package \"" + vsafeFileName + "\".", LogstatusFailure, e);
				// Rethrowing with "throw e" resets the stack trace of the original exception.
				throw e;
			}
		}

		/// <summary>
		/// Deserializes the information block into an object. Checks for null-values or exceptions and in this case returns 
		/// false, indicating that this has failed and we should maybe try to use a different fetching algorithm to recieve raw 
		/// information from the given byte arrays.
		/// </summary>
		private bool TryDeserializeInfoBlock(ref string infoBlockContent) {
			try {
				var patternIndex = infoBlockContent.IndexOf(infoBlockStartPattern);
				if (patternIndex == 0 && JsonConvert.DeserializeObject<InformationBlock>(infoBlockContent) != null)
					return true;
			}
			catch (Exception) {
				// do nothing.
			}

			return false;
		}

		/// <summary>
		/// Tries to find the information block by scanning the given byte arrays.
		/// </summary>
		private bool TryFindInfoBlock(byte[][] datalist, ref string infoBlockContent)
		{
			// build array
			var infoBlockBuilder = new List<byte>();
			for (var i = datalist.Length - 1; i >= 0; i--) {
				var data = datalist[i];
				for (var k = data.Length - 1; k >= 0; k--) {
					// Inserting at the front of the list on every byte, and decoding again
					// each time, makes this scan quadratic in the size of the data.
					infoBlockBuilder.Insert(0, data[k]);

					// attempt...
					// (a) the character of the info-block start-pattern even has been reached
					// (b) we build something like a byte array with the presence of our info block content

					infoBlockContent = Encoding.Default.GetString(infoBlockBuilder.ToArray());

					// start deserialization (a -> b)
					if (TryDeserializeInfoBlock(ref infoBlockContent))
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Called when package operations were successful. Deletes garbage from the system.
		/// </summary>
		private void CleanupOnSuccess(string infoBlockPath)
		{
			// Special case - Only delete the info block. The other files are deleted by the cleanup methods
			// when the package manager is instantiated.
			try
			{
				if (File.Exists(infoBlockPath))
				{
					File.Delete(infoBlockPath);
				}
			}
			catch (Exception e)
			{
				WriteToLog("@LoadPackage: Unable to delete information block file \"" + infoBlockPath + "\".", LogstatusWarning, e);
			}
		}


		/// <summary>
		/// Creates a VirtualSafe package file that is encrypted with using AES128-CBC, using the default name configurations.
		/// </summary>
		/// <param name="packageSourceDir">The source directory of the objects that should be packaged.</param>
		/// <param name="packageDestDir">The destination path of the .vsafe-file.</param>
		/// <param name="nativeKey">The encryption key (must be a plain text UTF-8 string).</param>
		/// <param name="iv">The iv to use for decryption.</param>
		/// <param name="keyLength">The length of the encryption key (in bytes).</param>
		public void CreatePackage(string packageSourceDir, string packageDestDir, string nativeKey, byte[] iv, int keyLength)
		{
			CreatePackage(packageSourceDir, packageDestDir, string.Empty, nativeKey, iv, keyLength);
		}

		/// <summary>
		/// Creates a VirtualSafe package file that is encrypted with using AES128-CBC.
		/// </summary>
		/// <param name="packageDirectory">The source directory of the objects that should be packaged.</param>
		/// <param name="exportDirectory">The destination path of the .vsafe-file.</param>
		/// <param name="encryptedPackageFileName">The plain file name of the VirtualSafe package (without any file extension).</param>
		/// <param name="nativeKey">The encryption key (must be a plain text UTF-8 string).</param>
		/// <param name="iv">The iv to use for decryption.</param>
		/// <param name="keyLength">The length of the encryption key (in bytes).</param>
		public void CreatePackage(string packageDirectory, string exportDirectory, string encryptedPackageFileName, string nativeKey, byte[] iv, int keyLength)
		{
			if (string.IsNullOrEmpty(packageDirectory))
			{
				throw new ArgumentNullException("packageDirectory");
			}

			if (string.IsNullOrEmpty(exportDirectory))
			{
				throw new ArgumentNullException("exportDirectory");
			}

			if (string.IsNullOrEmpty(nativeKey))
			{
				throw new ArgumentNullException("nativeKey");
			}
			// A trailing separator would cut the first character off every relative name.
			packageDirectory = packageDirectory.TrimEnd('\\', '/');
			string exportFileName = string.Empty;
			if (encryptedPackageFileName.Equals(string.Empty))
			{
				exportFileName = Path.GetFileName(packageDirectory) + ".vsafe";
			}
			else
			{
				exportFileName = encryptedPackageFileName + ".vsafe";
			}

			try
			{
				string key = GetManagedKey(nativeKey, keyLength);

				var dataList = new List<byte[]>();
				// This is a placeholder for the zero-filled 96-byte header; the size field is
				// inserted right after it, at index 1.
				dataList.Add(new byte[InitialBlockSize]);

				var fileObjects = new List<FileObject>();
				int id = 0;
				foreach (string file in IOUtil.GetFilesRecursive(packageDirectory))
				{
					// Relative paths drop the source root and its separator, for example
					// "C:\src\a\b.txt" becomes "a\b.txt".
					string relative = file.Substring(packageDirectory.Length + 1);
					byte[] fileByteArray = BinaryFileUtil.ReadBinary(file);
					dataList.Add(fileByteArray);
					fileObjects.Add(
						new FileObject
						{
							FileName = relative,
							FileSize = fileByteArray.Length,
							Id = id++
						}
					);
				}

				var directoryObjects = new List<DirectoryObject>();
				foreach (string subdirectory in IOUtil.GetDirectoriesRecursive(packageDirectory))
				{
					string relative = subdirectory.Substring(packageDirectory.Length + 1);
					directoryObjects.Add(
						new DirectoryObject
						{
							DirectoryName = relative
						}
					);
				}

				var infoBlockJson = JsonConvert.SerializeObject(new InformationBlock
				{
					FileObjects = fileObjects,
					DirectoryObjects = directoryObjects
				});

				// create metablock
				var metaBlockLength = Encoding.Default.GetByteCount(infoBlockJson);
				var metaBlockString = metaBlockLength.ToString();
				// A length with more than 32 digits would make the padding count negative, but an
				// int never reaches that.
				metaBlockString = metaBlockString + new string(' ', MetaBlockSize - metaBlockString.Length);

				dataList.Insert(1, Encoding.Default.GetBytes(metaBlockString));

				// byte information block
				byte[] infoBlockBytes = Encoding.Default.GetBytes(infoBlockJson);
				dataList.Add(infoBlockBytes);

				byte[][] dataByteArray = dataList.ToArray();

				using (VirtualSafeCrypter crypter = new VirtualSafeCrypter())
				{
					crypter.EncryptBinary(exportDirectory + "\\" + exportFileName, ref dataByteArray, key, iv);
				}

				WriteToLog("@LoadPackage: Successfully created package \"" + exportFileName + "\".", LogstatusInfo);
			}
			catch (Exception e)
			{
				WriteToLog("@CreatePackage: Unable to create package \"" + exportFileName + "\".", LogstatusFailure, e);
				throw e;
			}
		}

		/// <summary>
		/// Returns a managed and correctly fit key that is required to create or unpack VirtualSafe packages.
		/// </summary>
		/// <param name="nativeKey">The key that is stored in the native plugin (HSM).</param>
		/// <param name="keyLength">The exact character length of the key.</param>
		/// <returns></returns>
		private string GetManagedKey(string nativeKey, int keyLength)
		{
			char[] managedKey = new char[keyLength];
			for (int i = 0; i < keyLength; ++i)
			{
				if (!string.IsNullOrEmpty(nativeKey) && i < nativeKey.Length)
				{
					managedKey[i] = nativeKey[i];
				} else
				{
					// Keys shorter than keyLength are padded with NUL characters; longer keys are
					// truncated.
					managedKey[i] = '\0';
				}
			}
			var sb = new StringBuilder();
			foreach (char character in managedKey)
			{
				sb.Append(character);
			}
			return sb.ToString();
		}
	}
}
