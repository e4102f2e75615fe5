/*
 * Describes one packaged file by relative path, byte length and sequence number.
 */
namespace VirtualSafePackageManager.Models
{
	internal class FileObject
	{
		public int Id { get; set; }
		public string FileName { get; set; }
		public long FileSize { get; set; }
	}
}
