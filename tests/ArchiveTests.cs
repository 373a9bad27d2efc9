using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SystemUI_Editor.Tests
{
	// One class, so that no two tests open the same data file at once.
	public class ArchiveTests
	{
		private static readonly char Sep = Path.DirectorySeparatorChar;

		private static string Data(string name)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
		}

		// A new empty folder, with its trailing separator as Archive expects.
		private static string NewFolder()
		{
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(path);
			return path + Sep;
		}

		private static string Text(byte[] data)
		{
			return Encoding.ASCII.GetString(data).TrimEnd('\0');
		}

		[Theory]
		[InlineData("sample.zip", "top.txt,docs/,docs/a.txt,docs/b.txt")]
		[InlineData("sample.apk", "top.txt,docs/,docs/a.txt,docs/b.txt")]
		[InlineData("sample.rar", "top.txt,docs/,docs/a.txt,docs/b.txt")]
		[InlineData("sample.7z", "docs/,docs/a.txt,docs/b.txt,top.txt")]
		public void ListsEntriesWithTheReaderOfTheExtension(string name, string expected)
		{
			if (name.EndsWith(".apk"))
				File.Copy(Data("sample.zip"), Data(name), true);
			Archive archive = new Archive(Data(name));
			string listing = String.Join(",", archive.Items.Select(i => i.Filename.Replace(Sep, '/') + (i.IsFolder ? "/" : "")));
			archive.Close();
			Assert.Equal(expected, listing);
		}

		[Fact]
		public void CompressStoresFilesRelativeToRoot()
		{
			string root = NewFolder();
			Directory.CreateDirectory(root + "sub");
			File.WriteAllText(root + "a.txt", "one");
			File.WriteAllText(root + "sub" + Sep + "b.txt", "two");
			string output = NewFolder() + "made.zip";

			Archive.Compress(new[] { root + "a.txt", root + "sub" + Sep + "b.txt" }, output, root);

			Archive archive = new Archive(output);
			Assert.Equal(new[] { "a.txt", "sub" + Sep + "b.txt" }, archive.Items.Select(i => i.Filename));
			Assert.Equal(new[] { "one", "two" }, archive.ExtractStreams().Select(s => Text(s.ToArray())));
			archive.Close();
		}

		[Fact]
		public void ExtractFirstBlockReadsFirstEntryWithExtension()
		{
			// The engine's progress report after the block is read must not end the extraction
			// before its result, which the callback writes out.
			TextWriter stdout = Console.Out;
			StringWriter log = new StringWriter();
			Console.SetOut(log);
			byte[] block;
			try
			{
				block = new Archive(Data("sample.7z")).ExtractFirstBlock("TXT");
			}
			finally
			{
				Console.SetOut(stdout);
			}
			Assert.Equal(4096, block.Length);
			Assert.Equal("alpha", Text(block));
			Assert.Equal("kOK", log.ToString().Trim());
		}

		[Fact]
		public void ExtractFirstBlockWithoutMatchReadsFirstEntry()
		{
			Assert.Equal("top", Text(new Archive(Data("sample.zip")).ExtractFirstBlock("png")));
		}

		[Fact]
		public void ExtractStreamsGivesEachEntryByIndex()
		{
			Archive archive = new Archive(Data("sample.rar"));
			MemoryStream[] streams = archive.ExtractStreams();
			archive.Close();
			Assert.Equal(new[] { "top", "", "alpha", "beta" }, streams.Select(s => Text(s.ToArray())));
		}

		[Fact]
		public void ExtractOnlyWritesTheNamedEntry()
		{
			string output = NewFolder();
			Archive archive = new Archive(Data("sample.zip"));
			string path = archive.ExtractOnly("DOCS" + Sep + "B.TXT", output);
			// A name that no entry has writes nothing and gives OutputPath.
			string missing = NewFolder();
			Assert.Equal(missing, archive.ExtractOnly("missing.txt", missing));
			archive.Close();
			Assert.Equal(output + "docs" + Sep + "b.txt", path);
			Assert.Equal("beta", File.ReadAllText(path));
			Assert.Empty(Directory.GetFiles(missing));
		}

		[Fact]
		public void NoArchiveListsNothingAndExtractOnlyReturnsOutputPath()
		{
			string file = NewFolder() + "text.zip";
			File.WriteAllText(file, "no archive here");
			Archive archive = new Archive(file);
			Assert.Empty(archive.Items);
			Assert.Equal("out" + Sep, archive.ExtractOnly("top.txt", "out" + Sep));
			archive.Close();
		}

		[Fact]
		public void ExtractByExtensionWritesAtStoredPath()
		{
			string output = NewFolder();
			string path = new Archive(Data("sample.7z")).ExtractByExtension("txt", output);
			Assert.Equal(output + "docs" + Sep + "a.txt", path);
			Assert.Equal("alpha", File.ReadAllText(path));
		}

		[Fact]
		public void ExtractByExtensionSkipsEntryOutsideOutputPath()
		{
			string output = NewFolder() + "out" + Sep;
			string path = new Archive(Data("outside.zip")).ExtractByExtension("txt", output);
			Assert.Equal(output + ".." + Sep + "outside.txt", path);
			Assert.False(File.Exists(path));
		}

		[Fact]
		public void ExtractWritesTheFolderFiles()
		{
			string output = NewFolder();
			Archive archive = new Archive(Data("sample.7z"));
			archive.Extract("docs", output);
			archive.Close();
			string[] files = Directory.GetFiles(output, "*", SearchOption.AllDirectories).OrderBy(f => f).ToArray();
			Assert.Equal(new[] { "a.txt", "b.txt" }, files.Select(f => Path.GetFileName(f)));
			Assert.Equal(new[] { "alpha", "beta" }, files.Select(f => File.ReadAllText(f)));
		}

		[Fact]
		public void GetExtensionAndGetFilename()
		{
			Archive archive = new Archive(Data("sample.zip"));
			archive.Close();
			Assert.Equal("gz", archive.GetExtension("a.tar.gz"));
			Assert.Equal("", archive.GetExtension("noext"));
			Assert.Equal("c.txt", archive.GetFilename(@"a\b\c.txt"));
			Assert.Equal(@"\a.txt", archive.GetFilename(@"\a.txt"));
		}
	}
}
