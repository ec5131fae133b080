/*
 * Produces a Base64 MD5 fingerprint of an assembly's shape, so builds with the same names,
 * signatures, visibility flags and attribute names hash alike. ComputeHashForAssembly sets the
 * shared visibility flag, then walks each module's top-level types through the type overload. That
 * overload recurses into members, nested types, generic parameters and custom attributes, all
 * appending to one BinaryWriter. The bytes are hashed only after the walk ends, so write order is
 * part of the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Mono.Cecil;
using JetBrains.Annotations;
using nCrunch.Common.Containers;

namespace nCrunch.Compiler.OldStaticManipulation
{
	public class AssemblyHashGenerator
	{
		/// <summary>
		/// Set on each ComputeHashForAssembly call from the assembly's attributes and read by every
		/// exclusion check, so a concurrent call on the same instance would overwrite it.
		/// </summary>
		bool _includeNonPublicMembers;

		public string ComputeHashForAssembly(AssemblyDefinition assembly)
		{
			_includeNonPublicMembers = assembly.CustomAttributes.Any(a => a.AttributeType.FullName == typeof(AssemblyIgnoreChangesAttribute).FullName);
			var memoryStream = new MemoryStream();
			// Strings are written length-prefixed in UTF-16, so adjacent names cannot run together
			// into the same bytes.
			var binaryWriter = new BinaryWriter(memoryStream, Encoding.Unicode);

			foreach (var module in assembly.Modules)
			{
				foreach (var type in module.Types)
				{
					// On FileNotFoundException the bytes already written for that type stay in the
					// stream, and the walk continues with the next type.
					try
					{
						WriteAttributes(binaryWriter, type);
					}
					catch (FileNotFoundException)
					{
					}
				}
			}

			return ComputeHash(memoryStream);
		}

		/// <summary>
		/// Only a top-level non-public type is excluded: a nested private or protected type has a
		/// visibility other than NotPublic, so IsNotPublic is false and it is kept.
		/// </summary>
		bool ShouldExcludeType([NotNull] TypeDefinition type)
		{
			if (_includeNonPublicMembers)
				return false;
			if (type.IsPublic || type.IsNestedPublic)
				return false;
			return type.IsNotPublic;
		}

		/// <summary>
		/// Private fields are dropped even when non-public members are included; internal and
		/// protected fields count only when the flag is set.
		/// </summary>
		bool ShouldExcludeField([NotNull] FieldDefinition field)
		{
			if (field.IsPublic)
				return false;
			if (field.IsPrivate)
				return true;

			if (_includeNonPublicMembers)
				return false;
			return true;
		}

		void WriteAttributes(BinaryWriter binaryWriter, [CanBeNull] TypeDefinition type)
		{
			if (type == null || ShouldExcludeType(type))
				return;
			binaryWriter.Write(type.FullName);
			// The attribute flags are cast down, keeping only their low 16 bits.
			binaryWriter.Write((ushort)type.Attributes);
			binaryWriter.Write(type.IsClass);
			binaryWriter.Write(type.IsEnum);
			// No marker is written when there is no base type.
			if (type.BaseType != null)
				binaryWriter.Write(type.BaseType.FullName);
			type.Interfaces.Do(i => binaryWriter.Write(i.InterfaceType.FullName));
			WriteAttributes(binaryWriter, type.GenericParameters);

			foreach (var method in type.Methods)
				WriteAttributes(binaryWriter, method);
			foreach (var property in type.Properties)
			{
				binaryWriter.Write(property.FullName);
				binaryWriter.Write((ushort)property.Attributes);
				binaryWriter.Write(property.HasThis);
				WriteAttributes(binaryWriter, property.GetMethod);
				WriteAttributes(binaryWriter, property.SetMethod);
				property.OtherMethods.Do(m => binaryWriter.Write(m.FullName));
				WriteAttributes(binaryWriter, property.CustomAttributes);
			}
			foreach (var field in type.Fields)
			{
				if (ShouldExcludeField(field))
					continue;
				binaryWriter.Write(field.FullName);
				binaryWriter.Write(field.FieldType.FullName);
				// InitialValue goes out as raw bytes with no length prefix.
				binaryWriter.Write(field.InitialValue);
				binaryWriter.Write((ushort)field.Attributes);
				if (field.HasConstant && field.Constant != null)
					binaryWriter.Write(field.Constant.ToString());
				WriteAttributes(binaryWriter, field.CustomAttributes);
			}
			foreach (var eventDef in type.Events)
			{
				binaryWriter.Write(eventDef.FullName);
				binaryWriter.Write(eventDef.EventType.FullName);
				binaryWriter.Write((ushort)eventDef.Attributes);
				WriteAttributes(binaryWriter, eventDef.CustomAttributes);
				WriteAttributes(binaryWriter, eventDef.AddMethod);
				WriteAttributes(binaryWriter, eventDef.RemoveMethod);
				eventDef.OtherMethods.Do(m => binaryWriter.Write(m.FullName));
			}
			// ShouldExcludeType also runs at the start of the recursive call, so this check only
			// repeats it.
			foreach (var nestedType in type.NestedTypes)
				if (!ShouldExcludeType(nestedType))
					WriteAttributes(binaryWriter, nestedType);
		}

		/// <summary>
		/// Same rule as fields: public kept, private dropped, the rest kept only when the flag is
		/// set.
		/// </summary>
		bool ShouldExcludeMethod([NotNull] MethodDefinition method)
		{
			if (method.IsPublic)
				return false;
			if (method.IsPrivate)
				return true;
			if (_includeNonPublicMembers)
				return false;
			return true;
		}

		void WriteAttributes(BinaryWriter binaryWriter, MethodDefinition method)
		{
			if (method == null)
				return;
			if (ShouldExcludeMethod(method))
				return;
			binaryWriter.Write(method.Name);
			binaryWriter.Write(method.MethodReturnType.ReturnType.FullName);
			binaryWriter.Write(method.IsStatic);

			foreach (var parameter in method.Parameters)
			{
				binaryWriter.Write(parameter.Name);
				binaryWriter.Write(parameter.ParameterType.FullName);
				binaryWriter.Write(parameter.IsOut);
				binaryWriter.Write(parameter.IsOptional);
				binaryWriter.Write(parameter.HasDefault);
				binaryWriter.Write((ushort)parameter.Attributes);

				if (parameter.Constant != null)
					binaryWriter.Write(parameter.Constant.ToString());

				WriteAttributes(binaryWriter, parameter.CustomAttributes);
			}

			WriteAttributes(binaryWriter, method.CustomAttributes);
			WriteAttributes(binaryWriter, method.GenericParameters);
		}

		static void WriteAttributes(BinaryWriter binaryWriter, [NotNull] IEnumerable<GenericParameter> genericParameters)
		{
			foreach (var genericParameter in genericParameters)
			{
				binaryWriter.Write(genericParameter.FullName);
				binaryWriter.Write((ushort)genericParameter.Attributes);
				WriteAttributes(binaryWriter, genericParameter.CustomAttributes);
				genericParameter.Constraints.Do(c => binaryWriter.Write(c.FullName));
			}
		}

		/// <summary>
		/// Only the attribute type and its named property names count, so changing [Obsolete("a")]
		/// to [Obsolete("b")] leaves the hash unchanged.
		/// </summary>
		static void WriteAttributes(BinaryWriter binaryWriter, [NotNull] IEnumerable<CustomAttribute> customAttributes)
		{
			foreach (var customAttribute in customAttributes)
			{
				binaryWriter.Write(customAttribute.AttributeType.FullName);
				customAttribute.Properties.Do(p => binaryWriter.Write(p.Name));
			}
		}

		static string ComputeHash(MemoryStream memoryStream)
		{
			// Writing leaves the position at the end; without rewinding, MD5 would read nothing
			// and hash an empty input.
			memoryStream.Seek(0, SeekOrigin.Begin);
			return Convert.ToBase64String(MD5.Create().ComputeHash(memoryStream));
		}
	}
}
