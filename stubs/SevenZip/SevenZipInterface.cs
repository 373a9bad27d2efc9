// Stand-in for 7-Zip's .NET interface: the types, callbacks and stream wrappers that
// SystemUI_Editor.Archive uses, with only the members it calls or implements.
using System;
using System.IO;

namespace Nomad.Archive.SevenZip
{
	public enum KnownSevenZipFormat
	{
		SevenZip,
		Zip,
		Rar
	}

	public enum ItemPropId
	{
		kpidPath,
		kpidIsFolder,
		kpidSize,
		kpidCreationTime,
		kpidLastAccessTime,
		kpidLastWriteTime,
		kpidIsAnti
	}

	public enum AskMode
	{
		kExtract
	}

	public enum OperationResult
	{
		kOK,
		kDataError
	}

	public interface ISequentialInStream
	{
		// Returns the number of bytes read, 0 at the end.
		int Read(byte[] data, uint size);
	}

	public interface ISequentialOutStream
	{
		void Write(byte[] data, uint size);
	}

	public interface IProgress
	{
		void SetTotal(ulong total);
		void SetCompleted(ref ulong completeValue);
	}

	public interface IArchiveExtractCallback : IProgress
	{
		int GetStream(uint index, out ISequentialOutStream outStream, AskMode askExtractMode);
		void PrepareOperation(AskMode askExtractMode);
		void SetOperationResult(OperationResult resultEOperationResult);
	}

	public interface IArchiveUpdateCallback : IProgress
	{
		void GetUpdateItemInfo(int index, out int newData, out int newProperties, out uint indexInArchive);
		void GetProperty(int index, ItemPropId propID, IntPtr value);
		void GetStream(int index, out ISequentialInStream inStream);
		void SetOperationResult(int operationResult);
	}

	public interface IInArchive
	{
		// Returns 0, or 1 (S_FALSE) when the stream is no archive of the handler's format.
		int Open(InStreamWrapper stream, ref ulong maxCheckStartPosition, object openArchiveCallback);
		uint GetNumberOfItems();
		void GetProperty(uint index, ItemPropId propID, ref Microsoft.COM.PropVariant value);
		int Extract(uint[] indices, uint numItems, int testMode, IArchiveExtractCallback extractCallback);
		void Close();
	}

	public interface IOutArchive
	{
		void UpdateItems(OutStreamWrapper outStream, int numItems, IArchiveUpdateCallback updateCallback);
	}

	public class StreamWrapper : IDisposable
	{
		public Stream BaseStream { get; private set; }

		protected StreamWrapper(Stream baseStream)
		{
			BaseStream = baseStream;
		}

		public void Dispose()
		{
			BaseStream.Close();
		}
	}

	public class InStreamWrapper : StreamWrapper, ISequentialInStream
	{
		public InStreamWrapper(Stream baseStream) : base(baseStream) { }

		public int Read(byte[] data, uint size)
		{
			return BaseStream.Read(data, 0, (int)size);
		}
	}

	// The stand-in keeps no timer: the stream stays open until it is disposed.
	public class InStreamTimedWrapper : InStreamWrapper
	{
		public InStreamTimedWrapper(Stream baseStream) : base(baseStream) { }
	}

	public class OutStreamWrapper : StreamWrapper, ISequentialOutStream
	{
		public OutStreamWrapper(Stream baseStream) : base(baseStream) { }

		public void Write(byte[] data, uint size)
		{
			BaseStream.Write(data, 0, (int)size);
		}
	}
}
