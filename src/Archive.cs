/*
 * Wraps a 7-Zip library, loaded as 7z.dll from the application's startup folder, to list, extract
 * and create archives. The constructor opens the file, picks a reader by extension and fills Items
 * so that Items[i] describes archive entry i. The extract methods use those indices and pass a
 * private callback that the library calls for each entry to get an output stream or report
 * progress. ExtractFirstBlock and ExtractByExtension release the file stream, wrapper and library
 * when done, so no other call on that instance should follow them. Compress is static and builds a
 * new zip from disk files through its own callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using Nomad.Archive;
using Nomad.Archive.SevenZip;
using Microsoft.COM;

namespace SystemUI_Editor
{
	public class Archive
	{
		/// <summary>
		/// Filled by the constructor; position i always matches the library's entry index i.
		/// </summary>
		public ArchiveItem[] Items;
		private IInArchive arc;
		private InStreamWrapper wrapper;
		private FileStream fileStream;
		private SevenZipFormat Format;
		public struct ArchiveItem
		{
			public string Filename;
			public bool IsFolder;
		}
		public delegate void ProgessEvent (double Progress);
		public event ProgessEvent OnProgress;
		/// <summary>
		/// Opens Filename for reading and keeps the stream, wrapper, reader and library instance in
		/// fields until Close or a releasing extract call.
		/// </summary>
		public Archive(string Filename)
		{
			//locations
			fileStream = new FileStream(Filename, FileMode.Open, FileAccess.Read);

			//probe
			Format = new SevenZipFormat(
				Application.StartupPath + @"\7z.dll"
			);

			wrapper = new InStreamWrapper(fileStream);

			FileInfo inf = new FileInfo(Filename);

			arc = null;
			// The extension is compared in upper case, so ".Rar" and ".rar" both match; ".apk" is
			// read as a zip.
			if(inf.Extension.ToUpper () == ".RAR")
			{
				//prepare the archive
				arc = Format.CreateInArchive(SevenZipFormat.GetClassIdFromKnownFormat(KnownSevenZipFormat.Rar));
			}
			else if(inf.Extension.ToUpper () == ".ZIP" || inf.Extension.ToUpper () == ".APK")
			{
				//prepare the archive
				arc = Format.CreateInArchive(SevenZipFormat.GetClassIdFromKnownFormat(KnownSevenZipFormat.Zip));
			}
			else if(inf.Extension.ToUpper () == ".7Z")
			{
				//prepare the archive
				arc = Format.CreateInArchive(SevenZipFormat.GetClassIdFromKnownFormat(KnownSevenZipFormat.SevenZip));
			}
			//unpack max size
			ulong checkPos = 128 * 1024;


			// On any failure other than a stack overflow, the file stream is closed and the
			// exception rethrown, so the caller gets the error and no open handle is left behind.
			try
			{
			//check archive
			arc.Open(wrapper, ref checkPos, null);

			//items
			uint itemCount = arc.GetNumberOfItems();
			Items = new ArchiveItem[itemCount];

			for (uint i = 0; i < itemCount; i++)
			{
				//Get the source filename
				PropVariant source = new PropVariant();
				// kpidPath gives the entry's path inside the archive, as used by the name matching
				// in the extract methods.
				arc.GetProperty(i, ItemPropId.kpidPath, ref source);
				string sourcefilename = (string)source.GetObject();

				//Get if folder
				PropVariant isFolder = new PropVariant();
				arc.GetProperty(i, ItemPropId.kpidIsFolder, ref isFolder);

				//set
				Items[i].Filename = sourcefilename;
				Items[i].IsFolder = (bool)isFolder.GetObject();
			}
			}
			catch(StackOverflowException)
			{
			}
			catch
			{
				fileStream.Close();
				throw;
			}
		}
		/// <summary>
		/// Always writes the zip format, whatever Output's extension, and FileMode.Create replaces
		/// an existing Output. Each file's full path must begin with RootPath, because that many
		/// leading characters are cut off to form the entry name: RootPath "C:\src\" and file
		/// "C:\src\a\b.txt" give "a\b.txt".
		/// </summary>
		public static void Compress(string[] Files,string Output,string RootPath)
		{
			IOutArchive arc;
			FileStream outStream = new FileStream(Output, FileMode.Create);

			//probe
			SevenZipFormat Format = new SevenZipFormat(
				Application.StartupPath + @"\7z.dll"
			);

			OutStreamWrapper wrapper = new OutStreamWrapper(outStream);

			arc = Format.CreateOutArchive(SevenZipFormat.GetClassIdFromKnownFormat(KnownSevenZipFormat.Zip));

			ArchiveUpdateCallback callback = new ArchiveUpdateCallback(Files, RootPath);
			// The finally block releases the wrapper, library and output file whether or not
			// UpdateItems throws.
			try
			{
				arc.UpdateItems(wrapper, Files.Length, callback);
			}
			finally
			{
				wrapper.Dispose();
				Format.Dispose();
				outStream.Close();
				outStream.Dispose();
			}
		}
		public void Close()
		{
			// The reader is closed before the stream it reads from is released.
			arc.Close();
			wrapper.Dispose();
			fileStream.Close();
			fileStream.Dispose();
			Format.Dispose();
		}
		/// <summary>
		/// Scans back to the last dot, so "a.tar.gz" gives "gz"; a name with no dot gives "".
		/// </summary>
		public string GetExtension(string Filename)
		{
			for(long i = Filename.Length-1;i>=0;i--)
			{
				if(Filename[(int)i]=='.')
				{
					return Filename.Substring((int)i+1,(int)(Filename.Length-i-1));
				}
			}
			return "";
		}
		/// <summary>
		/// Takes the first entry whose extension matches case-insensitively; when none matches,
		/// FoundIndex stays 0 and entry 0 is read. Returns the 4096-byte buffer the callback fills,
		/// padded with zeros for shorter entries, or null if no stream was opened.
		/// </summary>
		public byte[] ExtractFirstBlock(string Extension)
		{
			uint FoundIndex = 0;
			for(uint i =0;i<Items.Length;i++)
			{
				// Names no longer than the extension are skipped, so an entry named just "png"
				// does not match "png".
				if(Items[i].Filename.Length > Extension.Length)
				{
					string FE = GetExtension(Items[i].Filename);
					if(FE.ToUpper() == Extension.ToUpper())
					{
						FoundIndex = i;
						break;
					}
				}
			}
			ArchiveExtractFirstCallback callback = new ArchiveExtractFirstCallback(Items[FoundIndex]);

			arc.Extract(new uint[1] { FoundIndex }, 1, 0, callback);

			wrapper.Dispose();
			fileStream.Close();
			fileStream.Dispose();
			Format.Dispose();

			return callback.Data;

		}
		/// <summary>
		/// Extracts every entry into memory; the result is indexed by archive index, and a slot
		/// stays null if the library never asks for that entry's stream.
		/// </summary>
		public MemoryStream[] ExtractStreams()
		{


			uint[] indicies = new uint[Items.Length];
			for(uint i =0;i<Items.Length;i++)
			{
				indicies[i] = i;
			}

			ArchiveExtractStreamCallback callback = new ArchiveExtractStreamCallback(Items.Length);

			arc.Extract(indicies, (uint)indicies.Length, 0, callback);

			return callback.Output;
		}
		/// <summary>
		/// Returns the text after the last backslash, so "docs\readme.txt" gives "readme.txt". The
		/// scan stops before index 0, so a name like "\x" is returned whole.
		/// </summary>
		public string GetFilename(string Filename)
		{
			for(long i = Filename.Length-1;i>0;i--)
			{
				if(Filename[(int)i]=='\\')
				{
					return Filename.Substring((int)i+1,(int)(Filename.Length-i-1));
				}
			}
			return Filename;
		}
		/// <summary>
		/// Matches the whole entry path case-insensitively; the length test is a cheap filter
		/// before the upper-case compare. The file is written under OutputPath with its folders
		/// dropped, and that path is returned.
		/// </summary>
		public string ExtractOnly(string Filename,string OutputPath)
		{
			// Items.Length stands for no match, so nothing is extracted and OutputPath is returned.
			uint FoundIndex = (uint)Items.Length;
			for(uint i =0;i<Items.Length;i++)
			{
				if(Items[i].Filename.Length == Filename.Length )
				{
					if(Items[i].Filename.ToUpper() == Filename.ToUpper())
					{
						FoundIndex = i;
						break;
					}
				}
			}
			ArchiveExtractCallback callback = new ArchiveExtractCallback("" ,(int)FoundIndex,OutputPath,Items);
			callback.OnProgress += new ArchiveExtractCallback.ProgressEvent(cb_OnProgress);
			if(FoundIndex < Items.Length)
			{
				arc.Extract(new uint[1] { FoundIndex }, 1, 0, callback);
				return OutputPath+GetFilename(Items[FoundIndex].Filename);
			}
			return OutputPath;
		}
		/// <summary>
		/// Unlike ExtractOnly, the entry keeps its inner folders: OutputPath + "res\a.xml" is
		/// written, with folders created as needed. The returned path is the same even when
		/// IsWithin rejects it and nothing is written.
		/// </summary>
		public string ExtractByExtension(string Extension,string OutputPath)
		{
			uint FoundIndex = 0;
			for(uint i =0;i<Items.Length;i++)
			{
				if(Items[i].Filename.Length > Extension.Length )
				{
					string FE = GetExtension(Items[i].Filename);
					if(FE.ToUpper() == Extension.ToUpper())
					{
						FoundIndex = i;
						break;
					}
				}
			}

			ArchiveExtractNormalCallback callback = new ArchiveExtractNormalCallback(FoundIndex,OutputPath+Items[FoundIndex].Filename);
			callback.OnProgress += new ArchiveExtractNormalCallback.ProgressEvent(cb_OnProgress);
			if (IsWithin(OutputPath, OutputPath + Items[FoundIndex].Filename))
				arc.Extract(new uint[1] { FoundIndex }, 1, 0, callback);

			wrapper.Dispose();
			fileStream.Close();
			fileStream.Dispose();
			Format.Dispose();

			return (OutputPath+Items[FoundIndex].Filename);
		}
		/// <summary>
		/// Extracts each non-folder entry whose path starts with InternalPath, case-insensitively;
		/// an entry equal to InternalPath itself is skipped by the strict length test. fileNum -1
		/// makes the callback write every asked entry, flattened to its leaf name, so two entries
		/// with the same leaf name overwrite each other, last one kept.
		/// </summary>
		public void Extract(string InternalPath,string OutputPath)
		{
			ArchiveExtractCallback callback = new ArchiveExtractCallback(InternalPath,-1,OutputPath,Items);
			callback.OnProgress += new ArchiveExtractCallback.ProgressEvent(cb_OnProgress);
			
			List<UInt32> Extractions = new List<UInt32>();
			for(UInt32 i =0;i<Items.Length;i++)
			{
				if(Items[i].Filename.Length > InternalPath.Length)
				{
					if(Items[i].Filename.Substring(0,InternalPath.Length).ToUpper() == InternalPath.ToUpper())
					{
						if(!Items[i].IsFolder)
						{
							Extractions.Add(i);
						}
					}
				}
			}

			uint[] Files = new uint[Extractions.Count];
			for(int i =0;i<Files.Length;i++)
			{
				Files[i] = Extractions[i];
			}
			arc.Extract(Files, (uint)Files.Length, 0, callback);
		}
		/// <summary>
		/// Subscribed so the callbacks' OnProgress event has a handler when they raise it without a
		/// null check.
		/// </summary>
		private void cb_OnProgress(float Progress)
		{
		}
		/// <summary>
		/// If basePath lacks a trailing separator, its parent is used as root: "C:\out" gives root
		/// "C:\", while "C:\out\" stays "C:\out\". An empty basePath means the current directory.
		/// The full target path must start with root, compared ordinally ignoring case.
		/// </summary>
		private static bool IsWithin(string basePath, string fileName)
		{
			string root = Path.GetFullPath(String.IsNullOrEmpty(basePath) ? "." + Path.DirectorySeparatorChar : basePath);
			if (root[root.Length - 1] != Path.DirectorySeparatorChar)
			{
				string dir = Path.GetDirectoryName(root);
				if (dir != null)
					root = dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			}
			return Path.GetFullPath(fileName).StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}
		/// <summary>
		/// Feeds the file list to UpdateItems: the library asks for each item's properties and then
		/// its stream, and after each item calls SetOperationResult.
		/// </summary>
		private class ArchiveUpdateCallback : IProgress, IArchiveUpdateCallback
		{
			private string[] FileList;
			private Stream CurrentSourceStream;
			private string RootPath;
			public ArchiveUpdateCallback(string[] list,string RootPath)
			{
				FileList = list;
				this.RootPath = RootPath;
			}


			public void SetTotal(ulong total)
			{
			}

			public void SetCompleted(ref ulong completeValue)
			{
			}

			/// <summary>
			/// Every item is new, with fresh data and properties; uint.MaxValue marks that no entry
			/// of an existing archive is reused.
			/// </summary>
			public void GetUpdateItemInfo(int index, out int newData, out int newProperties, out uint indexInArchive)
			{
				newData = 1;
				newProperties = 1;
				indexInArchive = uint.MaxValue;
			}

			/// <summary>
			/// The long FILETIME is written as a variant first, then its type tag, the first 16
			/// bits, is overwritten with VT_FILETIME so the library reads it as a file time instead
			/// of an 8-byte integer.
			/// </summary>
			private void GetTimeProperty(DateTime time, IntPtr value)
			{
				Marshal.GetNativeVariantForObject(time.ToFileTime(), value);
				Marshal.WriteInt16(value, (short)VarEnum.VT_FILETIME);
			}

			public void GetProperty(int index, ItemPropId propID, System.IntPtr value)
			{
				var file = new FileInfo(FileList[index]);
				switch (propID)
				{
					case ItemPropId.kpidPath:
						var TempFilename = file.FullName.Substring(this.RootPath.Length,file.FullName.Length-this.RootPath.Length);
						Marshal.GetNativeVariantForObject(TempFilename, value);
						break;
					// Only plain files are packed, so each item reports not-a-folder and
					// not-an-anti-item.
					case ItemPropId.kpidIsFolder:
					case ItemPropId.kpidIsAnti:
						Marshal.GetNativeVariantForObject(false, value);
						break;
					case ItemPropId.kpidCreationTime:
						GetTimeProperty(file.CreationTime, value);
						break;
					case ItemPropId.kpidLastAccessTime:
						GetTimeProperty(file.LastAccessTime, value);
						break;
					case ItemPropId.kpidLastWriteTime:
						GetTimeProperty(file.LastWriteTime, value);
						break;
					case ItemPropId.kpidSize:
						Marshal.GetNativeVariantForObject((ulong)file.Length, value);
						break;
					default:
						// VT_EMPTY tells the engine this property is not supplied.
						Marshal.WriteInt16(value, (short)VarEnum.VT_EMPTY);
						break;
				}
			}

			public void GetStream(int index, out ISequentialInStream inStream)
			{
				var file = new FileInfo(FileList[index]);

				Console.Write("Packing: ");
				Console.Write(Path.GetFileName(file.FullName));
				Console.Write(' ');

				// The open stream is kept so SetOperationResult can close it once the library
				// finishes this item.
				CurrentSourceStream = file.OpenRead();
				inStream = new InStreamTimedWrapper(CurrentSourceStream);
			}

			public void SetOperationResult(int operationResult)
			{
				CurrentSourceStream.Close();
				Console.WriteLine("Ok");
			}
		}
		/// <summary>
		/// Writes one entry, FileNumber, to FileName, keeping any folders in that path.
		/// </summary>
		private class ArchiveExtractNormalCallback : IProgress, IArchiveExtractCallback
		{
			private uint FileNumber;
			private string FileName;
			private OutStreamWrapper FileStream;
			public delegate void ProgressEvent(float Progress);
			public event ProgressEvent OnProgress;
			public ArchiveExtractNormalCallback(uint fileNumber, string fileName)
			{
				FileNumber = fileNumber;
				FileName = fileName;
			}


			public void SetTotal(ulong total)
			{
				this.total = total;
			}
			ulong total;
			/// <summary>
			/// Progress is the completed fraction of the total: 512 of 2048 gives 0.25.
			/// </summary>
			public void SetCompleted(ref ulong completeValue)
			{
				OnProgress((float)completeValue/total);
			}

			public int GetStream(uint index, out ISequentialOutStream outStream, AskMode askExtractMode)
			{
				// Returning a null stream makes the library skip that entry; 0 is the success code
				// returned in every case.
				if (index == FileNumber && askExtractMode == AskMode.kExtract)
				{
					string dirname = Path.GetDirectoryName(FileName);
					if (!String.IsNullOrEmpty(dirname))
						Directory.CreateDirectory(dirname);

					// File.Create replaces any file already at FileName.
					FileStream = new OutStreamWrapper(File.Create(FileName));
					outStream = FileStream;
				}
				else
					outStream = null;

				return 0;
			}

			public void PrepareOperation(AskMode askExtractMode) { }

			public void SetOperationResult(OperationResult resultEOperationResult)
			{
				if (FileStream != null)
					FileStream.Dispose();
				Console.WriteLine(resultEOperationResult);
			}
		}
		/// <summary>
		/// Collects entries into MemoryStreams stored at their archive index, so Output lines up
		/// with Items.
		/// </summary>
		private class ArchiveExtractStreamCallback : IProgress, IArchiveExtractCallback
		{
			uint ActiveIndex = 0;
			public ArchiveItem Item;
			public OutStreamWrapper Stream;
			public MemoryStream[] Output;

			public ArchiveExtractStreamCallback(int Count)
			{
				Output = new MemoryStream[Count];
			}

			public void SetTotal(ulong total)
			{
			}

			public void SetCompleted(ref ulong completeValue)
			{
			}

			public int GetStream(uint index, out ISequentialOutStream outStream, AskMode askExtractMode)
			{
					if (askExtractMode == AskMode.kExtract)
					{
						ActiveIndex = index;
						Output[ActiveIndex] = new MemoryStream();
						Stream = new OutStreamWrapper(Output[ActiveIndex]);
						outStream = Stream;
					}
					else
						outStream = null;

				return 0;
			}

			public void PrepareOperation(AskMode askExtractMode) { }

			public void SetOperationResult(OperationResult resultEOperationResult)
			{
				Console.WriteLine(resultEOperationResult);
			}
		}
		/// <summary>
		/// Captures the start of one entry in memory; the bytes are copied out in SetCompleted, and
		/// the stream is then set to null so SetOperationResult does not release it a second time.
		/// </summary>
		private class ArchiveExtractFirstCallback : IProgress, IArchiveExtractCallback
		{
			public ArchiveItem Item;
			public OutStreamWrapper Stream;
			public byte[] Data;
			public ArchiveExtractFirstCallback(ArchiveItem Item)
			{
				this.Item = Item;
			}

			public void SetTotal(ulong total)
			{

			}

			public void SetCompleted(ref ulong completeValue)
			{
				if(Stream!=null)
				{
					Stream.BaseStream.Position = 0;
					// The buffer is always 4096 bytes; a shorter entry leaves the rest zero.
					Data = new byte[4096];
					Stream.BaseStream.Read(Data,0,Data.Length);
					Stream.BaseStream.Close();
					Stream.BaseStream.Dispose();
					Stream.Dispose();
					Stream = null;
				}
			}

			public int GetStream(uint index, out ISequentialOutStream outStream, AskMode askExtractMode)
			{
				if (askExtractMode == AskMode.kExtract)
				{
					Stream = new OutStreamWrapper(new MemoryStream());
					outStream = Stream;
				}
				else
					outStream = null;

				return 0;
			}

			public void PrepareOperation(AskMode askExtractMode) { }

			public void SetOperationResult(OperationResult resultEOperationResult)
			{
				if (Stream != null)
					Stream.Dispose();
				Console.WriteLine(resultEOperationResult);
			}
		}
		/// <summary>
		/// Writes entries under OutputPath by leaf name only; fileNum picks one entry, or -1 picks
		/// every entry the library asks for.
		/// </summary>
		private class ArchiveExtractCallback : IProgress, IArchiveExtractCallback
		{
			public delegate void ProgressEvent(float Progress);
			public event ProgressEvent OnProgress;
			public string OutputPath;
			public string InternalPath;
			public ArchiveItem[] Items;
			private OutStreamWrapper FileStream;
			public int fileNum;
			public ArchiveExtractCallback(string InternalPath,int fileNum, string OutputPath,ArchiveItem[] Items)
			{
				this.InternalPath = InternalPath;
				this.OutputPath = OutputPath;
				this.Items = Items;
				this.fileNum = fileNum;
			}
			public void SetTotal(ulong total)
			{
				this.total = total;
			}
			ulong total;
			public void SetCompleted(ref ulong completeValue)
			{
			}
			public string GetFilename(string Filename)
			{
				for(long i = Filename.Length-1;i>0;i--)
				{
					if(Filename[(int)i]=='\\')
					{
						return Filename.Substring((int)i+1,(int)(Filename.Length-i-1));
					}
				}
				return Filename;
			}
			public int GetStream(uint index, out ISequentialOutStream outStream, AskMode askExtractMode)
			{
				// Reports the entry index as a fraction of all entries: index 3 of 12 gives 0.25.
				OnProgress((float)index/Items.Length);
				if (askExtractMode == AskMode.kExtract)
				{
					// The entry numbered fileNum is written, or each entry asked for when fileNum is
					// -1, and only if it lands inside OutputPath. Its folders are dropped, so
					// "a\b\c.txt" is written as OutputPath + "c.txt".
					if(((int)index==fileNum || fileNum==-1) && IsWithin(OutputPath, OutputPath+GetFilename(Items[index].Filename)))
					{
						string FileName = OutputPath+GetFilename(Items[index].Filename);
						string dirname = Path.GetDirectoryName(FileName);
						if (!String.IsNullOrEmpty(dirname))
							Directory.CreateDirectory(dirname);

						// An earlier entry with the same leaf name, or an old file, is deleted so
						// the new entry replaces it.
						if(File.Exists(FileName))
						{
							//file has already been created
							File.Delete(FileName);
						}
						FileStream = new OutStreamWrapper(File.Create(FileName));
						outStream = FileStream;
					}
					else
					{
						outStream = null;
					}
				}
				else
					outStream = null;

				return 0;
			}

			public void PrepareOperation(AskMode askExtractMode) { }

			public void SetOperationResult(OperationResult resultEOperationResult)
			{
				if (FileStream != null)
					FileStream.Dispose();
				Console.WriteLine(resultEOperationResult);
			}
		}
	}
}
