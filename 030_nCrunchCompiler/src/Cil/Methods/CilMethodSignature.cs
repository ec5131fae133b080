/*
 * Reads a method or field signature blob in place from a CilAddress and derives its parts by
 * walking the bytes. The blob holds a calling-convention byte, a compressed generic parameter
 * count when bit 0x10 is set, a compressed parameter count, then the return type and parameter
 * type signatures. ReturnType, Parameters and SizeInBytes re-parse from the start on each access.
 * Field signatures are recognised by their calling convention and treated as having no parameters.
 * The same walk serves copying into a target assembly, hashing, type import, text dumps and
 * display strings.
 */
using System.Text;
using nCrunch.Common;
using nCrunch.Compiler.Cil.CecilCode;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;
namespace nCrunch.Compiler.Cil.Methods
{
	public struct CilMethodSignature
	{
		public readonly CilAddress Address;
		private readonly CilModule _module;

		public CilMethodSignature(CilAddress address, CilModule module)
		{
			Address = address;
			_module = module;
		}

		/// <summary>
		/// Builds the blob from raw bytes. Byte 0 keeps its default value, byte 1 holds the
		/// parameter count and byte 2 the return type, followed by one byte per parameter. Void
		/// with two parameters therefore takes 5 bytes. The count is stored as a single byte, and
		/// no module is attached.
		/// </summary>
		public static CilMethodSignature CreateSimplisticSignature(ElementType returnType, params ElementType[] parameterTypes)
		{
			var data = new byte[3 + parameterTypes.Length];
			data[1] = (byte) parameterTypes.Length;
			data[2] = (byte) returnType;

			for (var i = 0; i < parameterTypes.Length; i++)
				data[i + 3] = (byte) parameterTypes[i];

			return new CilMethodSignature(new CilAddress(data, 0), null);
		}

		public uint CopyIntoTargetAssembly(CilManipulationBuffer blobBuffer, CilManipulationOperation manipulationOperation)
		{
			// A lambda inside a struct cannot capture this, so it captures a copy instead.
			var self = this;

			return blobBuffer.WriteLengthPrefixedBlobReturningHeapOffset(() =>
			{
				var returnTypeAddress = self.getReturnTypeAddress();

				//Copy the bytes preceding the return type as they are
				blobBuffer.Copy(self.Address.RawData, self.Address.Offset, returnTypeAddress.Offset - self.Address.Offset);

				var returnType = self.ReturnType;
				// The return type and each parameter are written through their own copy routines
				// rather than as raw bytes.
				returnType.CopyIntoTargetAssembly(blobBuffer, manipulationOperation);
				foreach (var paramType in self.Parameters)
					paramType.CopyIntoTargetAssembly(blobBuffer, manipulationOperation);
			});
		}

		public CilCallingConvention CallingConvention
		{
			get { return (CilCallingConvention)Address.ReadByte(); }
		}

		public bool IsGeneric
		{
			get { return (Address.ReadByte() & 0x10) != 0; }
		}

		public void DumpAsText(CilTextDumpOperation dumpOperation, string recordName)
		{
			var cursor = dumpOperation.DeclareRecord(Address, SizeInBytes, recordName);
			cursor.DeclareDataRange(1, "Calling Convention", false);

			if (IsGeneric)
				cursor.DeclareDataRange(cursor.Address.ReadCompressedUInt32Size(), "Generic Parameters", false);
			cursor.DeclareDataRange(cursor.Address.ReadCompressedUInt32Size(), "Parameter Count (" + ParameterCount + ")", false);
			cursor.DeclareDataRange(ReturnType.SizeInBytes, "Return type: " + ReturnType, false);
			foreach (var parameter in Parameters)
				dumpOperation.DeclareDataRange(parameter.Address, parameter.SizeInBytes, "Parameter: " + parameter, false);
		}

		public uint GenericParameterCount
		{
			get
			{
				if (!IsGeneric)
					return 0;

				// The generic parameter count sits right after the calling-convention byte.
				return (Address + 1).ReadCompressedUInt32();
			}
		}

		public uint ParameterCount
		{
			get
			{
				if (CallingConvention == CilCallingConvention.Field)
					return 0;

				var cursor = Address;
				cursor.Advance(1);  //Skip calling convention

				if (IsGeneric)
					cursor.AdvanceOverCompressedUInt32();   //Skip generic parameter count

				return cursor.ReadCompressedUInt32();
			}			
		}

		private CilAddress getReturnTypeAddress()
		{
			var cursor = Address;
			cursor.Advance(1); //Skip calling convention
			
			// A field signature has no counts, so its single type starts right after the
			// calling-convention byte.
			if (CallingConvention == CilCallingConvention.Field)
				return cursor;

			if (IsGeneric)
				cursor.AdvanceOverCompressedUInt32(); //Skip generic parameter count

			cursor.AdvanceOverCompressedUInt32();  //Skip parameter count

			return cursor;
		}

		public CilTypeSignature ReturnType
		{
			get { return new CilTypeSignature(getReturnTypeAddress(), _module); }
		}

		public CilSignatureTypes Parameters
		{
			get
			{
				var cursor = getReturnTypeAddress();

				var parameterCount = ParameterCount;  //Zero for field signatures

				cursor.Advance(new CilTypeSignature(cursor, _module).SizeInBytes); //Skip the return type

				return new CilSignatureTypes(cursor, parameterCount, _module);
			}			
		}

		public uint SizeInBytes
		{
			get
			{
				var cursor = Address + 1;

				if (IsGeneric)
					cursor.AdvanceOverCompressedUInt32(); //Skip generic parameter count

				var parameterCount = cursor.ReadCompressedUInt32AndAdvance();  //Parameter count

				cursor.Advance(new CilTypeSignature(cursor, _module).SizeInBytes); //Skip the return type

				for(; parameterCount > 0; parameterCount--)
					cursor.Advance(new CilTypeSignature(cursor, _module).SizeInBytes);

				// Walks past every part and returns the distance from the start. For example, a
				// non-generic signature with a one-byte count, a one-byte return type and two
				// one-byte parameters is 5 bytes.
				return cursor.Offset - Address.Offset;
			}
		}

		public static void HashNullSignature(ref FNV64 hash)
		{
		}

		public void Hash(ref FNV64 hash)
		{
			// The method name is not hashed; only the return type id, the generic parameter count
			// and each parameter id are.
			hash.AddToHash(this.ReturnType.GetId());
			hash.AddToHash(this.GenericParameterCount);

			foreach (var parameter in this.Parameters)
				hash.AddToHash(parameter.GetId());
		}

		public void EnsureTypesAreImportedIntoTargetAssembly(CilManipulationOperation manipulationOperation)
		{
			var returnType = ReturnType; returnType.EnsureTypesAreImportedIntoTargetAssembly(manipulationOperation);
			foreach (var parameter in this.Parameters)
				parameter.EnsureTypesAreImportedIntoTargetAssembly(manipulationOperation);
		}

		public string ToString(CilNullTerminatedString methodName)
		{
			// Fields render as the bare name, and methods render as Name(p1, p2) with
			// comma-separated parameters.
			if (CallingConvention == CilCallingConvention.Field)
				return methodName.ToString();

			var result = new StringBuilder();
			result.Append(methodName + "(");
			var isFirst = true;
			foreach(var parameter in this.Parameters)
			{
				if (isFirst)
					isFirst = false;
				else
					result.Append(", ");

				result.Append(parameter.ToString());
			}
			result.Append(")");

			return result.ToString();
		}

	}
}
