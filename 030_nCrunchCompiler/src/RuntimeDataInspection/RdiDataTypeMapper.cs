/*
 * Maps type descriptions onto the inspection data types, once from CIL element types and once from
 * runtime System.Type values. The two differ on unknown input: the CIL mapper answers Unsupported,
 * while the runtime mapper throws.
 */
using System;
using nCrunch.Compiler.Cil.CecilCode;

namespace nCrunch.Compiler.RuntimeDataInspection
{
	public static class RdiDataTypeMapper
	{
		public static RdiDataReferenceDataType ConvertCilTypeSignatureToRdi(ElementType valueType)
		{
			switch (valueType)
			{
				case ElementType.Boolean:
					return RdiDataReferenceDataType.Boolean;
				case ElementType.Char:
					return RdiDataReferenceDataType.Char;
				case ElementType.I1:
					return RdiDataReferenceDataType.SByte;
				case ElementType.U1:
					return RdiDataReferenceDataType.Byte;
				case ElementType.I2:
					return RdiDataReferenceDataType.Short;
				case ElementType.U2:
					return RdiDataReferenceDataType.UShort;
				case ElementType.I4:
					return RdiDataReferenceDataType.Int;
				case ElementType.U4:
					return RdiDataReferenceDataType.UInt;
				case ElementType.I8:
					return RdiDataReferenceDataType.Long;
				case ElementType.U8:
					return RdiDataReferenceDataType.ULong;
				case ElementType.R4:
					return RdiDataReferenceDataType.Float;
				case ElementType.R8:
					return RdiDataReferenceDataType.Double;
				case ElementType.String:
					return RdiDataReferenceDataType.String;
				// Every reference, array, generic-parameter or user value type collapses to
				// Object, whatever its actual type.
				case ElementType.ValueType:
				case ElementType.Class:
				case ElementType.Var:
				case ElementType.Array:
				case ElementType.GenericInst:
				case ElementType.Object:
				case ElementType.SzArray:
				case ElementType.MVar:
					return RdiDataReferenceDataType.Object;
				// Any element type not listed above yields Unsupported rather than an exception.
				default:
					return RdiDataReferenceDataType.Unsupported;
			}
		}

		/// <summary>
		/// Compares by exact type identity, so only the thirteen listed types map. A nullable or
		/// enum type does not match its underlying type.
		/// </summary>
		public static RdiDataReferenceDataType ConvertPrimitiveTypeToRdi(Type type)
		{
			if (type == typeof (Boolean))
				return RdiDataReferenceDataType.Boolean;
			
			if (type == typeof(SByte))
				return RdiDataReferenceDataType.SByte;

			if (type == typeof(Byte))
				return RdiDataReferenceDataType.Byte;

			if (type == typeof(Int16))
				return RdiDataReferenceDataType.Short;

			if (type == typeof(UInt16))
				return RdiDataReferenceDataType.UShort;

			if (type == typeof(Int32))
				return RdiDataReferenceDataType.Int;

			if (type == typeof(UInt32))
				return RdiDataReferenceDataType.UInt;

			if (type == typeof(Int64))
				return RdiDataReferenceDataType.Long;

			if (type == typeof(UInt64))
				return RdiDataReferenceDataType.ULong;

			if (type == typeof(Single))
				return RdiDataReferenceDataType.Float;

			if (type == typeof(Double))
				return RdiDataReferenceDataType.Double;

			if (type == typeof(Char))
				return RdiDataReferenceDataType.Char;

			if (type == typeof(String))
				return RdiDataReferenceDataType.String;

			// Unlike the CIL mapper there is no Object fallback: typeof(Decimal) throws
			// NotSupportedException carrying its full name, and a null type fails on FullName.
			throw new NotSupportedException(type.FullName);
		}
	}
}
