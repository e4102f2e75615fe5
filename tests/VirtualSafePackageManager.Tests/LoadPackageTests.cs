/*
 * Builds encrypted packages by hand and checks how LoadPackage unpacks them and when it refuses.
 * BuildPackage lays out a 96-byte leading block, a 32-character size field, the file contents back
 * to back and then an information block, and encrypts the whole. BuildJsonPackage fills the size
 * field with the JSON length unless a test passes its own. Load runs the initialized manager and
 * returns the folder, named after the package file, where the tests look for unpacked files.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using Xunit;

namespace VirtualSafePackageManager.Tests
{
	/// <summary>
	/// Unpacking packages that CreatePackage does not make, and the refusals of LoadPackage.
	/// </summary>
	public class LoadPackageTests : TempFolderTests
	{
		private const string Key = "key";

		/// <summary>
		/// Writes the plain package layout and encrypts it with AES-CBC under the NUL-padded key, as the library does.
		/// </summary>
		private string BuildPackage(string sizeField, byte[] infoBlock, params string[] contents)
		{
			// The 96 leading bytes stay zero; nothing in these tests reads them.
			var plain = new MemoryStream();
			plain.Write(new byte[96], 0, 96);
			// PadRight fills the field with spaces, so "37" becomes "37" followed by 30 spaces.
			plain.Write(Encoding.ASCII.GetBytes(sizeField.PadRight(32)), 0, 32);
			foreach (string content in contents)
				plain.Write(Encoding.ASCII.GetBytes(content), 0, content.Length);
			plain.Write(infoBlock, 0, infoBlock.Length);

			// The default mode is CBC with PKCS7 padding, so the output is always longer than the
			// input, up to the next multiple of 16: 170 plain bytes become 176.
			using (var aes = new AesCryptoServiceProvider { Key = Encoding.ASCII.GetBytes(Key.PadRight(VirtualSafePackageManager.KeyLengthAes256, '\0')), IV = Iv })
			using (var encryptor = aes.CreateEncryptor())
				return WriteFile("built.vsafe", encryptor.TransformFinalBlock(plain.ToArray(), 0, (int)plain.Length));
		}

		/// <summary>
		/// A null size field means the JSON's character count, e.g. "37" for the bare list below,
		/// giving 96 + 32 + 5 + 37 = 170 plain bytes.
		/// </summary>
		private string BuildJsonPackage(string sizeField, string json, params string[] contents)
		{
			return BuildPackage(sizeField ?? json.Length.ToString(), Encoding.ASCII.GetBytes(json), contents);
		}

		/// <summary>
		/// For built.vsafe this returns Root/export/built.
		/// </summary>
		private string Load(string packagePath, string key = Key)
		{
			InitializedManager().LoadPackage(packagePath, Path.Combine(Root, "export"), key, Iv, VirtualSafePackageManager.KeyLengthAes256);
			return Path.Combine(Root, "export", Path.GetFileNameWithoutExtension(packagePath));
		}

		[Fact]
		public void LoadPackage_LegacyIniInformationBlock_UnpacksEveryFile()
		{
			// Everything after the INI text stays zero to the end of the fixed-size block.
			var infoBlock = new byte[524288];
			// The first name holds the second key, which must not be read from inside it.
			Encoding.ASCII.GetBytes("[filename]\r\nfilename_0=filename_1.txt\r\nfilename_1=two.txt\r\n[filesize]\r\nfilesize_0=5\r\nfilesize_1=6\r\n").CopyTo(infoBlock, 0);

			// The size field holds no number, and the contents "first" (5 bytes) and "second" (6)
			// match filesize_0 and filesize_1.
			string unpacked = Load(BuildPackage("no number", infoBlock, "first", "second"));

			Assert.Equal("first", File.ReadAllText(Path.Combine(unpacked, "filename_1.txt")));
			Assert.Equal("second", File.ReadAllText(Path.Combine(unpacked, "two.txt")));
		}

		[Fact]
		public void LoadPackage_InformationBlockIsBareList_Unpacks()
		{
			// The block is a JSON list with no FileObjects wrapper.
			string unpacked = Load(BuildJsonPackage(null, "[{\"FileName\":\"one.txt\",\"FileSize\":5}]", "first"));

			Assert.Equal("first", File.ReadAllText(Path.Combine(unpacked, "one.txt")));
		}

		[Fact]
		public void LoadPackage_SizeFieldLargerThanData_FindsInformationBlockFromTheEnd()
		{
			// The directory has no size and adds no content bytes, so only "first" precedes the
			// block.
			string json = "{\"FileObjects\":[{\"FileName\":\"one.txt\",\"FileSize\":5}],\"DirectoryObjects\":[{\"DirectoryName\":\"empty\"}]}";

			// 99999 is more than the whole plain text, so the block's start cannot be taken from
			// this field.
			string unpacked = Load(BuildJsonPackage("99999", json, "first"));

			Assert.Equal("first", File.ReadAllText(Path.Combine(unpacked, "one.txt")));
			Assert.True(Directory.Exists(Path.Combine(unpacked, "empty")));
		}

		[Fact]
		public void LoadPackage_EmptyArgument_ThrowsArgumentNullNamingIt()
		{
			var manager = InitializedManager();

			// An empty string counts as missing, and the check comes before "a.vsafe" would be
			// looked for.
			Assert.Equal("packageFilePath", Assert.Throws<ArgumentNullException>(() => manager.LoadPackage("", Root, Key, Iv, VirtualSafePackageManager.KeyLengthAes256)).ParamName);
			Assert.Equal("exportDirectory", Assert.Throws<ArgumentNullException>(() => manager.LoadPackage("a.vsafe", "", Key, Iv, VirtualSafePackageManager.KeyLengthAes256)).ParamName);
			Assert.Equal("nativeKey", Assert.Throws<ArgumentNullException>(() => manager.LoadPackage("a.vsafe", Root, "", Iv, VirtualSafePackageManager.KeyLengthAes256)).ParamName);
		}

		[Fact]
		public void LoadPackage_MissingFile_IsRefused()
		{
			// Assert.Throws matches the exact type, so a subclass of Exception would fail this
			// test.
			var e = Assert.Throws<Exception>(() => Load(Path.Combine(Root, "missing.vsafe")));

			Assert.Equal("The path to the encrypted package file is invalid.", e.Message);
		}

		[Fact]
		public void LoadPackage_WrongKey_IsRefused()
		{
			WriteFile(@"data/a.txt", Encoding.ASCII.GetBytes("fixed contents"));
			// A real package is made first, so only the key differs when it is opened.
			InitializedManager().CreatePackage(Path.Combine(Root, "data"), Root, Key, Iv, VirtualSafePackageManager.KeyLengthAes256);

			var e = Assert.Throws<Exception>(() => Load(Path.Combine(Root, "data.vsafe"), "wrong"));

			Assert.Equal("The decryption mechanism or key is invalid.", e.Message);
		}

		[Fact]
		public void LoadPackage_NameOutsideExportFolder_IsRefusedAndLogged()
		{
			// From Root/export/built, "../../x.txt" resolves to Root/x.txt, which the next
			// assertions check.
			string package = BuildJsonPackage(null, "{\"FileObjects\":[{\"FileName\":\"../../x.txt\",\"FileSize\":1}]}", "x");

			Assert.Throws<Exception>(() => Load(package));

			Assert.False(File.Exists(Path.Combine(Root, "x.txt")));
			// The first log file exists because initialization writes one.
			Assert.Contains("FAILURE\t", File.ReadAllText(Directory.GetFiles(ConfigDir, "*.log")[0]));
		}
	}
}
