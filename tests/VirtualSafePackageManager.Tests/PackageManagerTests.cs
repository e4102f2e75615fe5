/*
 * Runs the library's whole cycle in each test's temporary Root: initializing the manager, packing
 * a folder with CreatePackage and unpacking it with LoadPackage under the same key, IV and key
 * length, then comparing bytes. It also checks how the config folder's files are trimmed, and that
 * a refused key length leaves an earlier package unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

using Xunit;

namespace VirtualSafePackageManager.Tests
{
	/// <summary>
	/// The jobs of the library: setting up, packing and unpacking.
	/// </summary>
	public class PackageManagerTests : TempFolderTests
	{
		[Fact]
		public void InitializePackageManager_MakesConfigFolderWithLogAndKeepsSixteenNewestFiles()
		{
			InitializedManager();

			// Single fails unless the first initialization wrote exactly one log.
			string log = Directory.GetFiles(ConfigDir, "*.log").Single();
			Assert.Contains("VirtualSafePackageManager instance successfully initialized.", File.ReadAllLines(log)[0]);

			for (int i = 0; i < 20; i++)
				File.WriteAllText(Path.Combine(ConfigDir, "vsafeman_2000010100" + i.ToString("D4") + ".log"), "old");
			InitializedManager();

			var kept = Directory.GetFiles(ConfigDir).Select(Path.GetFileName).ToList();
			// Sixteen files leave room for the fourteen old logs 000006 to 000019 besides the
			// manager's own files, so the oldest names are the ones removed.
			Assert.Equal(16, kept.Count);
			Assert.Contains(Path.GetFileName(log), kept);
			Assert.DoesNotContain("vsafeman_20000101000005.log", kept);
			Assert.Contains("vsafeman_20000101000006.log", kept);
		}

		[Fact]
		public void CreatePackage_WithoutName_PacksFolderThatLoadPackageGivesBackByteForByte()
		{
			var big = new byte[600000];
			// Seed 1 makes the random bytes the same on every run.
			new Random(1).NextBytes(big);
			byte[] top = Encoding.ASCII.GetBytes("plain text that must not be readable in the package");
			WriteFile(@"data/top.txt", top);
			WriteFile(@"data/sub/nested.txt", Encoding.ASCII.GetBytes("nested"));
			WriteFile(@"data/big.bin", big);
			// The empty folder has no files, so it must come back from the package's directory
			// entries alone.
			Directory.CreateDirectory(Path.Combine(Root, "data", "empty"));

			var manager = InitializedManager();
			manager.CreatePackage(Path.Combine(Root, "data"), Root, "key", Iv, VirtualSafePackageManager.KeyLengthAes256);

			// Without a name, the package takes the source folder's name plus .vsafe, and it
			// unpacks into export/data.
			string package = Path.Combine(Root, "data.vsafe");
			// The ciphertext must not contain this phrase from top.txt.
			Assert.DoesNotContain("must not be readable", Encoding.ASCII.GetString(File.ReadAllBytes(package)));

			manager.LoadPackage(package, Path.Combine(Root, "export"), "key", Iv, VirtualSafePackageManager.KeyLengthAes256);

			string unpacked = Path.Combine(Root, "export", "data");
			Assert.Equal(top, File.ReadAllBytes(Path.Combine(unpacked, "top.txt")));
			Assert.Equal(Encoding.ASCII.GetBytes("nested"), File.ReadAllBytes(Path.Combine(unpacked, "sub", "nested.txt")));
			Assert.Equal(big, File.ReadAllBytes(Path.Combine(unpacked, "big.bin")));
			Assert.True(Directory.Exists(Path.Combine(unpacked, "empty")));
		}

		[Fact]
		public void CreatePackage_WithNameAndAes128_UnpacksIntoFolderOfThatName()
		{
			WriteFile(@"data/a.txt", Encoding.ASCII.GetBytes("named"));

			var manager = InitializedManager();
			// The name comes before the key in this overload; loading must give the same 128-bit
			// key length.
			manager.CreatePackage(Path.Combine(Root, "data"), Root, "archive", "key", Iv, VirtualSafePackageManager.KeyLengthAes128);
			manager.LoadPackage(Path.Combine(Root, "archive.vsafe"), Path.Combine(Root, "export"), "key", Iv, VirtualSafePackageManager.KeyLengthAes128);

			Assert.Equal("named", File.ReadAllText(Path.Combine(Root, "export", "archive", "a.txt")));
		}

		[Fact]
		public void CreatePackage_NameOfMultiByteCharacters_PacksAndUnpacks()
		{
			WriteFile("data/\u00DCbersicht.txt", Encoding.ASCII.GetBytes("summary"));

			var manager = InitializedManager();
			manager.CreatePackage(Path.Combine(Root, "data"), Root, "key", Iv, VirtualSafePackageManager.KeyLengthAes256);
			manager.LoadPackage(Path.Combine(Root, "data.vsafe"), Path.Combine(Root, "export"), "key", Iv, VirtualSafePackageManager.KeyLengthAes256);

			Assert.Equal("summary", File.ReadAllText(Path.Combine(Root, "export", "data", "\u00DCbersicht.txt")));
		}

		[Fact]
		public void CreatePackage_KeyLengthRefused_LeavesEarlierPackageAsItWas()
		{
			WriteFile(@"data/a.txt", Encoding.ASCII.GetBytes("kept"));
			var manager = InitializedManager();
			manager.CreatePackage(Path.Combine(Root, "data"), Root, "key", Iv, VirtualSafePackageManager.KeyLengthAes256);
			byte[] earlier = File.ReadAllBytes(Path.Combine(Root, "data.vsafe"));

			// 20 is neither key length constant; ThrowsAny accepts any exception type.
			Assert.ThrowsAny<Exception>(() => manager.CreatePackage(Path.Combine(Root, "data"), Root, "key", Iv, 20));

			// The refused call must not overwrite or truncate the existing data.vsafe.
			Assert.Equal(earlier, File.ReadAllBytes(Path.Combine(Root, "data.vsafe")));
		}
	}
}
