/*
 * Holds one function's symbol record: its token, stream index, offset, name bytes, OEM data,
 * used-namespace list and a FunctionAddress. The FunctionAddress is built from the module id and
 * the offset within the module data. Only FunctionToken can change after construction.
 */
using System.Collections.Generic;

namespace nCrunch.Compiler.OldStaticManipulation.Symbols
{
	public class StoredFunction
	{
		private uint functionToken;
		private uint unmappedFunctionToken;
		private uint offset;
		private ushort streamIndex;
		private byte[] functionNameInBytes;
		private byte[] oemData;
		private IList<byte[]> usedNamespaces;
		private FunctionAddress address;
		/// <summary>
		/// The arrays and list are stored as given, so later changes by the caller show through the
		/// properties. No argument is checked for null.
		/// </summary>
		public StoredFunction(uint functionToken, ushort streamIndex, uint offset, byte[] functionNameInBytes, byte[] oemData, IList<byte[]> usedNamespaces, ushort moduleId, uint offsetInModuleData)
		{
			// The same token goes into both fields. FunctionToken can later be reassigned through
			// its setter, while UnmappedFunctionToken keeps the value given here.
			setUnmappedFunctionToken(functionToken);
			FunctionToken = functionToken;
			setStreamIndex(streamIndex);
			setFunctionNameInBytes(functionNameInBytes);
			setOffset(offset);
			setUsedNamespaces(usedNamespaces);
			setOemData(oemData);
			// moduleId and offsetInModuleData are not kept as separate fields and can only be read
			// back through Address.
			setAddress(new FunctionAddress(moduleId, offsetInModuleData));
		}
		public uint FunctionToken
		{
			get
			{
				return functionToken;
			}
			set
			{
				functionToken = value;
			}
		}
		public uint UnmappedFunctionToken
		{
			get
			{
				return unmappedFunctionToken;
			}
		}
		private void setUnmappedFunctionToken(uint b)
		{
			unmappedFunctionToken = b;
		}
		public uint Offset
		{
			get
			{
				return offset;
			}
		}
		private void setOffset(uint b)
		{
			offset = b;
		}
		public ushort StreamIndex
		{
			get
			{
				return streamIndex;
			}
		}
		private void setStreamIndex(ushort b)
		{
			streamIndex = b;
		}
		public byte[] FunctionNameInBytes
		{
			get
			{
				return functionNameInBytes;
			}
		}
		private void setFunctionNameInBytes(byte[] b)
		{
			functionNameInBytes = b;
		}
		public byte[] OemData
		{
			get
			{
				return oemData;
			}
		}
		private void setOemData(byte[] b)
		{
			oemData = b;
		}
		public IList<byte[]> UsedNamespaces
		{
			get
			{
				return usedNamespaces;
			}
		}
		private void setUsedNamespaces(IList<byte[]> b)
		{
			usedNamespaces = b;
		}
		public FunctionAddress Address
		{
			get
			{
				return address;
			}
		}
		private void setAddress(FunctionAddress b)
		{
			address = b;
		}
	}
}
