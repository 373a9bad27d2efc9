// Stand-in for the PROPVARIANT of 7-Zip's .NET interface: laid out as a VARIANT (type tag at
// offset 0, value at offset 8), so that a VARIANT written by the runtime reads into it.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.COM
{
	[StructLayout(LayoutKind.Explicit)]
	public struct PropVariant
	{
		[FieldOffset(0)] public ushort VarType;
		[FieldOffset(8)] public IntPtr Pointer;
		[FieldOffset(8)] public long Value;

		public object GetObject()
		{
			switch ((VarEnum)VarType)
			{
				case VarEnum.VT_BSTR:
					return Marshal.PtrToStringBSTR(Pointer);
				case VarEnum.VT_BOOL:
					return (short)Value != 0;
				case VarEnum.VT_UI8:
					return (ulong)Value;
				case VarEnum.VT_FILETIME:
					return DateTime.FromFileTime(Value);
				default:
					return null;
			}
		}
	}
}
