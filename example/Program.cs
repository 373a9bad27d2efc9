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
				Console.WriteLine("extracted: " + archive.ExtractOnly(args[1], output));
			}
			archive.Close();
			return 0;
		}
	}
}
