/*
 * Builds a numbered catalogue of the types that can appear in serialized data. Discovery starts
 * from root types and walks their fields, or the public method signatures of marshal-by-ref types.
 * It also takes in attribute-declared dependencies, the types custom serializers need and, when
 * enabled, known descendants. The types found are sorted by full name and given consecutive ushort
 * ids. Each field is then linked to the contract type of its declared type, so construction fails
 * if a field type was never reached. AddTypeToContract extends the catalogue later, Serialize
 * writes the id table to a buffer, and DecodeSerializedData turns that layout back into readable
 * text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using nCrunch.Common.Buffering;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Common.Serialization.CustomTypeSerializers;

namespace nCrunch.Common.Serialization
{
	public class SerializationContract
	{
		/// <summary>
		/// Every contract type sits in both maps; the constructor, the clone constructor and
		/// AddTypeToContract keep them in step.
		/// </summary>
		private readonly IDictionary<ushort, SerializationContractType> _contractTypesById;
		private readonly IDictionary<Type, SerializationContractType> _contractTypesByClrType;
		/// <summary>
		/// When true, types scanned by their fields also pull in their descendants from
		/// TypeInheritanceCache.
		/// </summary>
		private bool _useTypeInheritanceCache;
		/// <summary>
		/// Shared by every contract and built once in the static constructor.
		/// SerializationContractType takes the first entry that applies, so list order decides
		/// ties.
		/// </summary>
		internal static readonly ICustomTypeSerializer[] CustomSerializers;
		/// <summary>
		/// The next id to hand out. The main constructor advances it once per discovered type, and
		/// AddTypeToContract takes one per added type.
		/// </summary>
		private ushort _nextId;

		public SerializationContract Clone()
		{
			return new SerializationContract(this);
		}

		/// <summary>
		/// Copies both maps so types added to the clone do not appear in the source; _nextId is
		/// copied too, so the clone carries on from the source's next id.
		/// </summary>
		private SerializationContract(SerializationContract cloneFrom)
		{
			_contractTypesByClrType = new Dictionary<Type, SerializationContractType>(cloneFrom._contractTypesByClrType);
			_contractTypesById = new Dictionary<ushort, SerializationContractType>(cloneFrom._contractTypesById);
			_useTypeInheritanceCache = cloneFrom._useTypeInheritanceCache;
			_nextId = cloneFrom._nextId;
		}

		/// <summary>
		/// The useTypeInheritanceCache argument is passed on to the chained call.
		/// </summary>
		public SerializationContract(Type typeInContract, bool isMarshalByRefType = false, bool useTypeInheritanceCache = false)
			: this(isMarshalByRefType ? new Type[0] : new [] { typeInContract }, isMarshalByRefType ? new [] { typeInContract } : new Type[0], useTypeInheritanceCache)
		{
		}

		/// <summary>
		/// Routes the whole array either to the serialized list or to the marshal-by-ref list,
		/// never to both.
		/// </summary>
		public SerializationContract(Type[] typesInContract, bool areMarshalByRefTypes = false, bool useTypeInheritanceCache = false)
			: this(areMarshalByRefTypes ? new Type[0] : typesInContract, areMarshalByRefTypes ? typesInContract : new Type[0], useTypeInheritanceCache)
		{
		}

		/// <summary>
		/// Treats every given type as serialized, with the inheritance cache off.
		/// </summary>
		public SerializationContract(params Type[] typesInContract)
			: this(typesInContract, new Type[0])
		{
		}

		/// <summary>
		/// Starts with only string in the contract, which keeps id 0; types added later get ids
		/// counting up from the id given (these ids go into the serialized data).
		/// </summary>
		public SerializationContract(ushort firstId)
			: this(new Type[0], new Type[0])
		{
			_nextId = firstId;
		}

		public SerializationContract(Type[] serializedTypes, Type[] marshalByRefTypes, bool useTypeInheritanceCache = false)
		{
			_useTypeInheritanceCache = useTypeInheritanceCache;
			// String is always present, so even an empty contract has one entry.
			var allTypes = new HashSet<Type>(serializedTypes) { typeof(string) };
			// One shared path records which type led to each discovered type, so later error
			// messages can show how a type was reached.
			var path = new SerializationPath();

			// Serialized roots are scanned through their fields and marshal-by-ref roots through
			// their method signatures. Either way, anything they reach is scanned through its
			// fields.
			foreach (var serializedType in serializedTypes)
				getAllTypesUsedInTypeTree(allTypes, serializedType, false, path);

			foreach (var marshalByRefType in marshalByRefTypes)
				getAllTypesUsedInTypeTree(allTypes, marshalByRefType, true, path);

			var contractTypes = new List<SerializationContractType>();
			// Sorting by full name, ignoring case, gives the same set of types the same ids
			// whatever the discovery order.
			var typesInOrder = allTypes.OrderBy(t => t.FullName, StringComparer.OrdinalIgnoreCase);

			foreach (var type in typesInOrder)
			{
				// Ids follow the sorted order from the current _nextId, which is 0 at this point.
				// For example, the types a.X, B.Y and c.Z get ids 0, 1 and 2.
				addContractType(marshalByRefTypes, path, contractTypes, _nextId, type);
				_nextId++;
			}

			// Ids are unique by construction, and CLR types are unique because they came from a
			// HashSet, so neither ToDictionary call meets a duplicate key.
			_contractTypesById = contractTypes.ToDictionary(t => t.TypeId);
			_contractTypesByClrType = contractTypes.ToDictionary(t => t.ClrType);

			// Field links are made in a second pass because a field may refer to a type created
			// later in the loop, or to its own declaring type.
			foreach (var type in contractTypes)
			{
				foreach (var field in type.Fields)
				{
					var contractType = _contractTypesByClrType.TryGet(field.PhysicalFieldType);

					// A field type missing here means discovery and createContractFields disagreed
					// about which types to scan, and the error names the field that exposed it.
					if (contractType == null)
						throw new SerializationException("Unable to find contract type for type targeted by serializer: " + field.PhysicalFieldType + " (on " + field.PhysicalField.DeclaringType.FullName + "." + field.PhysicalField.Name + ")");

					field.ContractFieldType = contractType;
				}
			}
		}

		/// <summary>
		/// Marshal-by-ref types get no fields. Other types are flagged as possibly having
		/// inheritors when they are not primitive and are an interface, are abstract, or have
		/// descendants in TypeInheritanceCache; this check consults the cache whatever the
		/// inheritance-cache setting.
		/// </summary>
		private void addContractType(Type[] marshalByRefTypes, SerializationPath path, List<SerializationContractType> contractTypes, ushort id, Type clrType)
		{
			var isMarshalByRefType = marshalByRefTypes.Contains(clrType);

			contractTypes.Add(new SerializationContractType(
				id,
				clrType,
				isMarshalByRefType ? new SerializationContractField[0] : createContractFields(clrType),
				isMarshalByRefType,
				!isMarshalByRefType &&
					!ExecutionPlatform.IsPrimitive(clrType) &&
					(ExecutionPlatform.IsInterface(clrType) || ExecutionPlatform.IsAbstract(clrType) || TypeInheritanceCache.GetDescendants(clrType).Count > 0),
				path,
				false));
		}

		/// <summary>
		/// Registers the type in both maps before handling its fields, so a field that refers back
		/// to the same type finds it and the recursion ends. Field types that are still unknown are
		/// added the same way, with the same isAddedDynamically flag, and each takes the next id.
		/// </summary>
		internal SerializationContractType AddTypeToContract(Type instanceType, bool isAddedDynamically = false)
		{
			var contractType = new SerializationContractType(_nextId++, instanceType, createContractFields(instanceType), false, false, new SerializationPath(), isAddedDynamically);

			_contractTypesById[contractType.TypeId] = contractType;
			_contractTypesByClrType[instanceType] = contractType;

			foreach (var field in contractType.Fields)
			{
				var fieldType = _contractTypesByClrType.TryGet(field.PhysicalFieldType);
				if (fieldType == null)
					fieldType = AddTypeToContract(field.PhysicalFieldType, isAddedDynamically);

				field.ContractFieldType = fieldType;
			}

			return contractType;
		}

		/// <summary>
		/// Returns no fields for types whose contents are handled elsewhere: primitives, strings,
		/// enumerables, Type, custom-serialized types and self-serializing types. Otherwise it
		/// returns one contract field per relevant field, named after that field.
		/// </summary>
		private IList<SerializationContractField> createContractFields(Type clrType)
		{
			if (typeFieldsCannotBeProcessed(clrType) || isSelfSerializableType(clrType))
				return new SerializationContractField[0];

			return getRelevantFields(clrType).Select(f => new SerializationContractField(f, f.Name)).ToArray();
		}

		/// <summary>
		/// Depth-first walk that adds each newly found type to allTypes before recursing into it,
		/// so cycles end and each type is scanned at most once.
		/// </summary>
		private void getAllTypesUsedInTypeTree(HashSet<Type> allTypes, Type clrType, bool scanMethodsOnly, SerializationPath path)
		{
			var subTypes = new HashSet<Type>();

			// Types named by RequiresTypeForSerialization, including inherited uses of the
			// attribute, are added even for self-serializing types.
			foreach (RequiresTypeForSerializationAttribute attribute in clrType.GetCustomAttributes(typeof(RequiresTypeForSerializationAttribute), true))
				subTypes.Add(attribute.Type);

			if (!isSelfSerializableType(clrType))
			{
				if (scanMethodsOnly)
				{
					// Collects both the return types and the parameter types of the relevant
					// methods; void returns are ignored.
					foreach (var method in getRelevantMethods(clrType))
					{
						if (method.ReturnType != typeof(void))
							subTypes.Add(method.ReturnType);

						foreach (var parameter in method.GetParameters())
							subTypes.Add(parameter.ParameterType);
					}
				}
				else
				{
					if (!typeFieldsCannotBeProcessed(clrType))
						foreach (var field in getRelevantFields(clrType))
							subTypes.Add(field.FieldType);
				}

				// Descendants come in only on field scans and only when the inheritance cache is
				// enabled.
				if (!scanMethodsOnly && _useTypeInheritanceCache)
				{
					var descendants = TypeInheritanceCache.GetDescendants(clrType);
					subTypes.AddRange(descendants);
				}

			}

			var handledSpecially = new HashSet<Type>();

			// Iterates over a snapshot because matching custom serializers add the types they
			// need, such as element types, to subTypes inside the loop. Types added this way are
			// not checked against the serializers here; they are scanned when the walk recurses
			// into them.
			foreach (var type in subTypes.ToArray())
			foreach (var customSerializer in CustomSerializers)
				if (customSerializer.DoesApply(type))
				{
					handledSpecially.Add(type);
					subTypes.AddRange(customSerializer.IdentifyApplicableTypesFromField(type));
				}

			foreach (var subType in subTypes)
				if (!allTypes.Contains(subType))
				{
					// Only the first type that reaches a subtype is recorded as its origin,
					// because types already in allTypes are skipped.
					path.AddType(subType, clrType);
					allTypes.Add(subType);
					getAllTypesUsedInTypeTree(allTypes, subType, false, path);
				}
		}

		/// <summary>
		/// Returns false when the type's interfaces cannot be read, so such a type is treated as an
		/// ordinary one.
		/// </summary>
		private static bool isSelfSerializableType(Type clrType)
		{
			try
			{
				return clrType.GetInterfaces().Any(i => i == typeof(ISelfSerializable));
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Anything implementing the non-generic IEnumerable, such as arrays, lists and
		/// dictionaries, has its fields left unscanned, as do primitives, strings, Type and
		/// custom-serialized types.
		/// </summary>
		private bool typeFieldsCannotBeProcessed(Type subType)
		{
			return ExecutionPlatform.IsPrimitive(subType) || subType == typeof(string) || typeImplementsInterface(subType, typeof(IEnumerable)) || subType == typeof(Type) || isSerializedUsingCustomSerializer(subType);
		}

		private bool isSerializedUsingCustomSerializer(Type type)
		{
			foreach (var serializer in CustomSerializers)
				if (serializer.DoesApply(type))
					return true;

			return false;
		}

		private bool typeImplementsInterface(Type type, Type interfaceType)
		{
			return type.GetInterfaces().Any(i => i == interfaceType);
		}

		/// <summary>
		/// Returns the type itself first, then each base type in turn up to the root.
		/// </summary>
		private IList<Type> getFullTypeInheritance(Type type)
		{
			var typeStructure = new List<Type>();

			while (type != null)
			{
				typeStructure.Add(type);
				type = ExecutionPlatform.GetBaseType(type);
			}

			return typeStructure;
		}

		/// <summary>
		/// Reads fields declared at each level of the hierarchy, most-derived first, so private
		/// fields of base classes are included. Each level is sorted by name, ignoring case. For
		/// example, if B : A, B declares y and x and A declares z, the result is x, y, z. This
		/// order is the field order that Serialize writes.
		/// </summary>
		private IList<FieldInfo> getRelevantFields(Type clrType)
		{
			var result = new List<FieldInfo>();

			foreach (var type in getFullTypeInheritance(clrType))
				result.AddRange(type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(f => !isNonSerialized(f)).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase));

			return result;
		}

		/// <summary>
		/// Keeps public instance methods, sorted by name. It drops methods declared on object or on
		/// a MarshalByRefObject-derived type, and methods carrying an attribute whose full name
		/// matches NonSerializedAttribute.
		/// </summary>
		private IList<MethodInfo> getRelevantMethods(Type clrType)
		{
			return clrType.GetMethods(BindingFlags.Instance | BindingFlags.Public).Where(f => f.DeclaringType != typeof(object) && !ExecutionPlatform.IsMarshalByRefObject(f.DeclaringType) && !f.GetCustomAttributes(true).Any(a => a.GetType().FullName == typeof(NonSerializedAttribute).FullName)).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToArray();
		}

		private bool isNonSerialized(FieldInfo field)
		{
			// The NotSerialized field flag is checked first; the attribute checks below match by
			// name, so look-alike attributes from other assemblies count too.
			if ((field.Attributes & FieldAttributes.NotSerialized) != 0)
				return true;

			var customAttributes = GetCustomAttributes(field);

			return customAttributes.Any(a => a.GetType().FullName == typeof(NonSerializedAttribute).FullName ||
											 a.GetType().Name == "RuntimeNonSerializedAttribute");
		}

		/// <summary>
		/// If attributes fail to load, the field is logged at debug level and treated as having no
		/// attributes, so it stays serialized.
		/// </summary>
		private static object[] GetCustomAttributes(FieldInfo field)
		{
			try
			{
				return field.GetCustomAttributes(true).ToArray();
			}
			catch (TypeLoadException)
			{
				Logger.LogLine(LogVerbosity.Debug, "Failed to get custom attributes for " + field);
				return new object[0];
			}
		}

		/// <summary>
		/// Throws on an unknown id, while the Try variants below return null instead.
		/// </summary>
		internal SerializationContractType LookupContractTypeById(ushort id)
		{
			var contractType = _contractTypesById.TryGet(id);
			if (contractType == null)
				throw new SerializationException("Cannot find contract with id: " + id);

			return contractType;
		}

		internal SerializationContractType TryLookupContractTypeById(ushort id)
		{
			return _contractTypesById.TryGet(id);
		}

		internal SerializationContractType TryLookupContractTypeByClrType(Type clrType)
		{
			return _contractTypesByClrType.TryGet(clrType);
		}

		/// <summary>
		/// Under US culture, writes each type in ascending id order. For each type it writes the
		/// ushort id, the simple type name, the generic argument count as an int and each
		/// argument's simple name, then the field count and, per field, the field type's id and the
		/// field name.
		/// </summary>
		public void Serialize(BufferWriter writer)
		{
			CultureUtils.ExecuteWithUSCulture(() =>
			{
				foreach (var type in _contractTypesById.Values.OrderBy(t => t.TypeId))
				{
					writer.Write(type.TypeId);

					writer.Write(type.ClrType.Name);

					var genericArgumentTypes = type.ClrType.GetGenericArguments();
					writer.Write(genericArgumentTypes.Length);
					foreach (var argumentType in genericArgumentTypes)
						writer.Write(argumentType.Name);

					writer.Write(type.Fields.Count);
					foreach (var field in type.Fields)
					{
						writer.Write(field.ContractFieldType.TypeId);
						writer.Write(field.FieldName);
					}
				}
			});
		}

		/// <summary>
		/// Reads records in the layout Serialize writes until the stream ends. Generic argument
		/// names are appended with no separator and fields are indented eight spaces; for example,
		/// a Dictionary`2 with id 3 shows as "3: Dictionary`2(StringInt32)".
		/// </summary>
		public static string DecodeSerializedData(byte[] contractData)
		{
			StringBuilder data = new StringBuilder();

			CultureUtils.ExecuteWithUSCulture(() =>
			{
				var stream = new BufferStream(contractData);
				var reader = new BufferReader(stream);

				while (stream.Position < stream.Length)
				{
					var contractTypeId = reader.ReadUInt16();
					var assemblyQualifiedTypeName = reader.ReadString();

					data.Append(contractTypeId + ": " + assemblyQualifiedTypeName + "(");

					var numberOfTypeArguments = reader.ReadInt32();
					while (numberOfTypeArguments-- > 0)
					{
						var typeArgument = reader.ReadString();
						data.Append(typeArgument);
					}

					data.AppendLine(")");

					var numberOfFields = reader.ReadInt32();
					while (numberOfFields-- > 0)
					{
						var contractFieldId = reader.ReadUInt16();
						var fieldInfo = reader.ReadString();
						data.AppendLine("        " + contractFieldId + ": " + fieldInfo);
					}
				}
			});

			return data.ToString();
		}

		static SerializationContract()
		{
			// SerializationContractType uses FirstOrDefault over this array, so an earlier
			// serializer wins when several apply to a type.
			CustomSerializers = new ICustomTypeSerializer[]
			{
				new ArraySerializer(),
				new ListSerializer(),
				new DictionarySerializer(),
				new TimeSpanSerializer(),
				new DateTimeSerializer(),
				new TypeSerializer(),
				new PropertyInfoSerializer(),
				new MethodInfoSerializer(),
				new GuidSerializer(),
				new StringBuilderSerializer(),
				new NullableTypeSerializer(),
				new HashSetSerializer(),
				new ObjectArraySerializer(),
				new VersionSerializer(),
				new DelegateSerializer()
			};
		}
	}
}
