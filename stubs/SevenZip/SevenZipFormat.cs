// Stand-in for 7-Zip's engine (7z.dll): it reads ZIP, RAR and 7z and writes ZIP, handing the
// format work to SharpCompress, and serves Archive's callbacks as the engine does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.COM;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Writers.Zip;

namespace Nomad.Archive.SevenZip
{
	public class SevenZipFormat : IDisposable
	{
		// The stand-in is the engine, so no library is loaded from the path.
		public SevenZipFormat(string libraryPath) { }

		/// <summary>
		/// 7-Zip's interface maps each format to the engine's own class id, but here the id only
		/// carries the enum value in its first four bytes, which ArchiveHandler's constructor reads
		/// back.
		/// </summary>
		public static Guid GetClassIdFromKnownFormat(KnownSevenZipFormat format)
		{
			return new Guid((int)format, 0, 0, new byte[8]);
		}

		public IInArchive CreateInArchive(Guid classId)
		{
			return new ArchiveHandler(classId);
		}

		public IOutArchive CreateOutArchive(Guid classId)
		{
			return new ArchiveHandler(classId);
		}

		public void Dispose() { }
	}

	internal class ArchiveHandler : IInArchive, IOutArchive
	{
		private const int E_INVALIDARG = unchecked((int)0x80070057);
		private KnownSevenZipFormat Format;
		private IArchive Reader;
		private List<IArchiveEntry> Entries = new List<IArchiveEntry>();
		// The path strings handed out, freed on Close.
		private List<IntPtr> Strings = new List<IntPtr>();

		public ArchiveHandler(Guid classId)
		{
			Format = (KnownSevenZipFormat)BitConverter.ToInt32(classId.ToByteArray(), 0);
		}

		/// <summary>
		/// Both arguments after the stream are ignored here, while 7-Zip uses them to bound the
		/// signature search and to report progress.
		/// </summary>
		public int Open(InStreamWrapper stream, ref ulong maxCheckStartPosition, object openArchiveCallback)
		{
			try
			{
				Reader = ArchiveFactory.Open(stream.BaseStream);
			}
			catch (InvalidOperationException)
			{
				return 1;
			}
			if (Reader.Type.ToString() != Format.ToString())
				return 1;
			Entries = Reader.Entries.ToList();
			return 0;
		}

		public uint GetNumberOfItems()
		{
			return (uint)Entries.Count;
		}

		/// <summary>
		/// Only the path and folder flag are filled, and any other property leaves value as it was,
		/// whereas 7-Zip also reports size and times.
		/// </summary>
		public void GetProperty(uint index, ItemPropId propID, ref PropVariant value)
		{
			IArchiveEntry entry = Entries[(int)index];
			if (propID == ItemPropId.kpidPath)
			{
				// Paths use the system's separator, a folder's with none at its end.
				string path = entry.Key.Replace('\\', '/').TrimEnd('/').Replace('/', Path.DirectorySeparatorChar);
				value.VarType = (ushort)VarEnum.VT_BSTR;
				value.Pointer = Marshal.StringToBSTR(path);
				Strings.Add(value.Pointer);
			}
			else if (propID == ItemPropId.kpidIsFolder)
			{
				value.VarType = (ushort)VarEnum.VT_BOOL;
				value.Value = entry.IsDirectory ? -1 : 0;
			}
		}

		// An exception that a callback throws ends the call, and its code is returned.
		public int Extract(uint[] indices, uint numItems, int testMode, IArchiveExtractCallback extractCallback)
		{
			// testMode is ignored, so data is written even in test mode, where 7-Zip only verifies
			// it.
			try
			{
				ulong total = 0, done = 0;
				for (uint i = 0; i < numItems; i++)
				{
					if (indices[i] >= Entries.Count)
						return E_INVALIDARG;
					total += (ulong)Entries[(int)indices[i]].Size;
				}
				extractCallback.SetTotal(total);
				for (uint i = 0; i < numItems; i++)
				{
					IArchiveEntry entry = Entries[(int)indices[i]];
					ISequentialOutStream outStream;
					extractCallback.GetStream(indices[i], out outStream, AskMode.kExtract);
					if (outStream == null)
						continue;
					extractCallback.PrepareOperation(AskMode.kExtract);
					OperationResult result = OperationResult.kOK;
					MemoryStream data = new MemoryStream();
					try
					{
						if (!entry.IsDirectory)
							using (Stream source = entry.OpenEntryStream())
								source.CopyTo(data);
					}
					catch (Exception)
					{
						// What was decoded before the failure is still written.
						result = OperationResult.kDataError;
					}
					outStream.Write(data.GetBuffer(), (uint)data.Length);
					done += (ulong)data.Length;
					extractCallback.SetCompleted(ref done);
					extractCallback.SetOperationResult(result);
				}
				return 0;
			}
			catch (Exception e)
			{
				return e.HResult;
			}
		}

		public void Close()
		{
			if (Reader != null)
				Reader.Dispose();
			foreach (IntPtr text in Strings)
				Marshal.FreeBSTR(text);
			Strings.Clear();
		}

		// Writes a deflated ZIP, whatever the class id.
		public void UpdateItems(OutStreamWrapper outStream, int numItems, IArchiveUpdateCallback updateCallback)
		{
			// A VARIANT is 24 bytes on 64-bit.
			IntPtr value = Marshal.AllocHGlobal(24);
			byte[] buffer = new byte[81920];
			try
			{
				using (var writer = new ZipWriter(outStream.BaseStream, new ZipWriterOptions(CompressionType.Deflate) { LeaveStreamOpen = true }))
				{
					for (int i = 0; i < numItems; i++)
					{
						int newData, newProperties;
						uint indexInArchive;
						updateCallback.GetUpdateItemInfo(i, out newData, out newProperties, out indexInArchive);
						updateCallback.GetProperty(i, ItemPropId.kpidPath, value);
						string path = (string)Marshal.PtrToStructure<PropVariant>(value).GetObject();
						Marshal.FreeBSTR(Marshal.ReadIntPtr(value, 8));
						updateCallback.GetProperty(i, ItemPropId.kpidLastWriteTime, value);
						DateTime time = (DateTime)Marshal.PtrToStructure<PropVariant>(value).GetObject();

						ISequentialInStream inStream;
						updateCallback.GetStream(i, out inStream);
						MemoryStream data = new MemoryStream();
						for (int n; (n = inStream.Read(buffer, (uint)buffer.Length)) > 0; )
							data.Write(buffer, 0, n);
						data.Position = 0;
						writer.Write(path.Replace(Path.DirectorySeparatorChar, '/'), data, time);
						updateCallback.SetOperationResult(0);
					}
				}
			}
			finally
			{
				Marshal.FreeHGlobal(value);
			}
		}
	}
}
