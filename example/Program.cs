using System;
using System.IO;
using SystemUI_Editor;

namespace Example
{
	// Example.exe ARCHIVE lists the entries; Example.exe ARCHIVE ENTRY OUTDIR also extracts ENTRY.
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 1 && args.Length != 3)
			{
				Console.WriteLine("usage: Example.exe ARCHIVE [ENTRY OUTDIR]");
				return 1;
			}
			Archive archive = new Archive(args[0]);
			foreach (Archive.ArchiveItem item in archive.Items)
			{
				Console.WriteLine(item.IsFolder ? item.Filename + " (folder)" : item.Filename);
			}
			if (args.Length == 3)
			{
				// Archive takes the output folder with its trailing separator.
				string output = args[2].TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
				// ExtractOnly gives the folder itself when no entry has that name.
				string path = archive.ExtractOnly(args[1], output);
				Console.WriteLine(path == output ? "no entry " + args[1] : "extracted: " + path);
			}
			archive.Close();
			return 0;
		}
	}
}
