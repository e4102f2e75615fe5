/*
 * Holds one subdirectory path, relative to the packaged root folder.
 */
namespace VirtualSafePackageManager.Models
{
	internal class DirectoryObject
	{
		public string DirectoryName { get; set; }
	}
}
