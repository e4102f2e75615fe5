using System;

namespace VirtualSafePackageManager.Example
{
	/// <summary>
	/// Packs a folder into a .vsafe package, or unpacks one, as a calling program does.
	/// </summary>
	internal static class Program
	{
		/// <summary>
		/// The IV of this example; a calling program supplies its own, as it supplies its key.
		/// </summary>
		private static readonly byte[] ExampleIv = new byte[16];

		private static int Main(string[] args)
		{
			bool create = args.Length >= 5 && args.Length <= 6 && args[0] == "create";
			if (!create && !(args.Length == 5 && args[0] == "load"))
			{
				Console.Error.WriteLine("usage: create <configDir> <sourceDir> <destinationDir> <key> [packageFileName]");
				Console.Error.WriteLine("       load <configDir> <packageFile> <exportDir> <key>");
				return 1;
			}

			try
			{
				VirtualSafePackageManager.InitializePackageManager(args[1]);
				var packageManager = VirtualSafePackageManager.GetPackageManager();
				if (!create)
					packageManager.LoadPackage(args[2], args[3], args[4], ExampleIv, VirtualSafePackageManager.KeyLengthAes256);
				else if (args.Length == 5)
					packageManager.CreatePackage(args[2], args[3], args[4], ExampleIv, VirtualSafePackageManager.KeyLengthAes256);
				else
					packageManager.CreatePackage(args[2], args[3], args[5], args[4], ExampleIv, VirtualSafePackageManager.KeyLengthAes256);
				return 0;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message);
				if (e.InnerException != null)
					Console.Error.WriteLine(e.InnerException.Message);
				return 1;
			}
		}
	}
}
