/*
 * Lists packaged files and subdirectories; stored as JSON after the file data.
 */
using System.Collections.Generic;
namespace VirtualSafePackageManager.Models
{
	internal class InformationBlock
	{
		public List<FileObject> FileObjects { get; set; }
		public List<DirectoryObject> DirectoryObjects { get; set; }
	}
}
