using System;
using System.IO;

using Xunit;

// The manager is a process-wide singleton whose log and info file names carry a one-second timestamp.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VirtualSafePackageManager.Tests
{
	/// <summary>
	/// Gives each test its own temporary folder, removed afterwards.
	/// </summary>
	public abstract class TempFolderTests : IDisposable
	{
		protected static readonly byte[] Iv = new byte[16];

		protected readonly string Root = Path.Combine(Path.GetTempPath(), "vsafe-tests-" + Guid.NewGuid().ToString("N"));

		protected string ConfigDir
		{
			get { return Path.Combine(Root, "config"); }
		}

		protected VirtualSafePackageManager InitializedManager()
		{
			VirtualSafePackageManager.InitializePackageManager(ConfigDir);
			return VirtualSafePackageManager.GetPackageManager();
		}

		protected string WriteFile(string relativePath, byte[] content)
		{
			string path = Path.Combine(Root, relativePath);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(path, content);
			return path;
		}

		public void Dispose()
		{
			if (Directory.Exists(Root))
				Directory.Delete(Root, true);
		}
	}
}
