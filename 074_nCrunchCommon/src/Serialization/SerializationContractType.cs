/*
 * Holds one catalogued type: its id, CLR type and fields, and how its instances are handled. The
 * constructor picks self-serialization through the type's own Serialize and Deserialize methods,
 * or a matching custom serializer, or plain field-by-field handling. It throws when a concrete
 * type fits none of these and is not marked serializable. Self-serializing reference types get
 * strongly typed delegates, while value types go through MethodInfo.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using nCrunch.Common.EventPiping;

namespace nCrunch.Common.Serialization
{
	public class SerializationContractType
	{
		private Action<object, SerializationContext> _fastSelfSerializeDelegate;
		private Action<object, DeserializationContext> _fastSelfDeserializeDelegate;
		private MethodInfo _slowSelfSerializeMethod;
		private MethodInfo _slowSelfDeserializeMethod;

		public bool IsPrimitive, WasAddedDynamically, HasPotentialInheritors;

		public SerializationContractType(ushort typeId, Type type, IList<SerializationContractField> fields, bool isMarshalByRefType, bool hasPotentialInheritors, SerializationPath path, bool wasAddedDynamically)
		{
			WasAddedDynamically = wasAddedDynamically;

			TypeId = typeId;
			ClrType = type;
			Fields = fields;
			// String counts as primitive here, although ExecutionPlatform.IsPrimitive is also
			// consulted.
			IsPrimitive = ExecutionPlatform.IsPrimitive(type) || type == typeof(string);
			IsEnum = ExecutionPlatform.IsEnum(type);

			if (type.GetInterfaces().Any(i => i == typeof(ISelfSerializable)))
			{
				IsSelfSerializable = true;

				// Value types use reflection Invoke on the boxed instance instead of the compiled
				// delegates.
				if (ExecutionPlatform.IsValueType(type))
					useSlowSelfSerializeMethods(type);
				else
				{
					_fastSelfSerializeDelegate = buildSerializationAction<SerializationContext>(type, type.GetMethod("Serialize", new[] { typeof(SerializationContext) }));
					_fastSelfDeserializeDelegate = buildSerializationAction<DeserializationContext>(type, type.GetMethod("Deserialize", new[] { typeof(DeserializationContext) }));
				}
			}
			else if (type != typeof(string))
			{
				// The first serializer in SerializationContract.CustomSerializers order that
				// applies is used.
				CustomTypeSerializer = SerializationContract.CustomSerializers.FirstOrDefault(c => c.DoesApply(type));

				// Marshal-by-ref, custom-serialized, enum, abstract, interface, primitive and
				// attribute-serializable types pass; any other type throws, with the path that led
				// to it.
				if (!isMarshalByRefType &&
					CustomTypeSerializer == null &&
					!ExecutionPlatform.IsEnum(type) &&
					!ExecutionPlatform.IsAbstract(type) &&
					!ExecutionPlatform.IsInterface(type) &&
					!IsPrimitive &&
					!implementsSerializableViaAttribute(type))
				{
					throw new Exception("Type '" + type.FullName + "' is not marked as serializable.  Resolution path = " + path.GetPathDescription(type));
				}
			}

			// For example, an abstract base with no custom serializer gives true, the same type if
			// self-serializing gives false, and any dynamically added type gives true.
			HasPotentialInheritors = (hasPotentialInheritors && !IsSelfSerializable && !(CustomTypeSerializer != null)) || WasAddedDynamically;
		}

		private void storeTypeConstructor(Type type, SerializationPath path)
		{
			if (ExecutionPlatform.IsValueType(type))
				return;

			Constructor = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(c => c.GetParameters().Length == 0);

			if (Constructor == null)
			{
				throw new Exception("Every serializable type under .NET Core must have a parameterless constructor for serialization (" + type.FullName + ") Path = " + path.GetPathDescription(type));
			}
		}

		private void useSlowSelfSerializeMethods(Type type)
		{
			_slowSelfSerializeMethod = type.GetMethod("Serialize", new[] { typeof(SerializationContext) });
			_slowSelfDeserializeMethod = type.GetMethod("Deserialize", new[] { typeof(DeserializationContext) });
		}

		private bool implementsSerializableViaAttribute(Type type)
		{
			// A type counts as serializable if its Serializable flag is set, if it has an
			// attribute named like SerializableAttribute or RuntimeSerializableAttribute, or if it
			// derives from SharedEvent.
			if ((ExecutionPlatform.GetAttributes(type) & TypeAttributes.Serializable) != 0)
				return true;

			if (type.GetCustomAttributes(false).Any(t => t.GetType().Name == typeof(SerializableAttribute).Name || t.GetType().Name == "RuntimeSerializableAttribute"))
				return true;

			if (type.IsSubclassOf(typeof(SharedEvent)))
				return true;

			return false;
		}

		public bool IsEnum { get; private set; }

		public ushort TypeId { get; private set; }

		public Type ClrType { get; private set; }

		public Type NotNullableClrType { get; private set; }

		public IList<SerializationContractField> Fields { get; private set; }

		public ICustomTypeSerializer CustomTypeSerializer { get; private set; }

		public bool IsSelfSerializable { get; private set; }

		public ConstructorInfo Constructor { get; private set; }

		public void SelfSerialize(object instance, SerializationContext context)
		{
			// Uses the compiled delegate when one was built; otherwise it invokes the reflected
			// method with context.SerializationParameters as the argument array.
			if (_fastSelfSerializeDelegate != null)
				_fastSelfSerializeDelegate(instance, context);
			else
				_slowSelfSerializeMethod.Invoke(instance, context.SerializationParameters);
		}

		public void SelfDeserialize(object instance, DeserializationContext context)
		{
			if (_fastSelfDeserializeDelegate != null)
				_fastSelfDeserializeDelegate(instance, context);
			else
				_slowSelfDeserializeMethod.Invoke(instance, context.DeserializationParameters);
		}

		public override string ToString()
		{
			return "[SerializationContractType: " + TypeId + "-" + ClrType.FullName + "]";
		}

		/// <summary>
		/// Closes buildSerializationActionInternal over the concrete target type by reflection, so
		/// the inner delegate is strongly typed and only the outer wrapper takes object.
		/// </summary>
		public static Action<object, TContextType> buildSerializationAction<TContextType>(Type targetType, MethodInfo method)
		{
			return (Action<object, TContextType>)typeof(SerializationContractType).GetMethod("buildSerializationActionInternal", BindingFlags.Static | BindingFlags.Public).MakeGenericMethod(targetType, typeof(TContextType)).Invoke(null, new object[] { method });
		}

		public static Action<object, TParam> buildSerializationActionInternal<TTarget, TParam>(MethodInfo method)
		{
			// An open instance delegate: its first argument is the instance the method runs on.
			var action = (Action<TTarget, TParam>)Delegate.CreateDelegate(typeof(Action<TTarget, TParam>), method);
			return (target, param) => action((TTarget)target, param);
		}
	}
}
