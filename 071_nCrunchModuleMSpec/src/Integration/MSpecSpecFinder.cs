/*
 * Collects MSpec specifications for a type, but only if the type can act as a context. Such a type
 * is not abstract, has fields and a parameterless constructor, and carries neither an Ignore nor a
 * Behaviors attribute. The finder reads the type's tag values once and walks its instance fields.
 * Each It field becomes a spec owned by the context. Each Behaves_like<T> field adds the It fields
 * of T, owned by the same context and labelled with T's name minus its namespace. Results build up
 * in a list kept by the instance, so calling FindSpecsForType again on the same finder appends to
 * the earlier results.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Compiler.CecilReflection;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.MSpec.Integration
{
	internal class MSpecSpecFinder
	{
		private IList<MSpecDiscoveredSpec> _discoveredSpecs = new List<MSpecDiscoveredSpec>();

		public IList<MSpecDiscoveredSpec> FindSpecsForType(ReflectedType type)
		{
			if (checkTypeCanBeContext(type))
			{
				var tags = resolveTagsForType(type);
				locateSpecificationsInContext(type, type, tags);
			}

			return _discoveredSpecs;
		}

		private string[] resolveTagsForType(ReflectedType type)
		{
			// Values from every TagsAttribute on the type are flattened into one array by
			// resolveTagValues.
			return type.GetValuesFromNamedAttributes<string>(new[] { "Machine.Specifications.TagsAttribute" }, resolveTagValues).ToArray();
		}

		private string[] resolveTagValues(ReflectedAttribute attribute)
		{
			// Attributes that are not Cecil-backed are read by reflection: the Tags property is
			// enumerated and each item's Name property gives the string.
			var cecilAttribute = attribute as CecilAttribute;
			if (cecilAttribute == null)
			{
				var tags = attribute.GetPropertyValue("Tags") as System.Collections.IEnumerable;

				var resultTags = new List<string>();
				foreach (var tag in tags)
				{
					var value = (string)tag.GetType().GetProperty("Name").GetValue(tag, null);
					resultTags.Add(value);
				}
				return resultTags.ToArray();
			}

			var cecilConstructorParameters = cecilAttribute.ConstructorParameters;

			var retVal = new List<string>();

			foreach (var param in cecilConstructorParameters)
			{
				// An array argument is expanded element by element, and a single argument is cast
				// directly. For example, a first argument "fast" followed by an array holding
				// "slow" yields ["fast", "slow"].
				if (param.Value is global::Mono.Cecil.CustomAttributeArgument[])
				{
					retVal.AddRange(((global::Mono.Cecil.CustomAttributeArgument[])param.Value).Select(c => (string)c.Value));
				}
				else
				{
					retVal.Add((string)param.Value);
				}
			}

			return retVal.ToArray();
		}

		private void locateSpecificationsInContext(ReflectedType contextType, ReflectedType specificationType, string[] tags)
		{
			foreach (var field in getMSpecApplicableFields(specificationType))
			{
				if (checkFieldIsSpecification(field))
					_discoveredSpecs.Add(new MSpecDiscoveredSpec(field, contextType, null, tags));

				else if (checkFieldIsBehavior(field))
				{
					// Only the first generic argument is used. A null result skips the field
					// below.
					var behaviorType = field.FieldType.GenericArguments.First();
					var simplifiedBehaviorTypeName = field.FieldType.GenericArgumentSimplifiedFullTypeNames.First();

					if (behaviorType != null)
						locateSpecificationsInBehavior(contextType,
							behaviorType,
							getShortenedSimplifiedTypeName(behaviorType, simplifiedBehaviorTypeName),
							tags);
				}
			}
		}

		private string getShortenedSimplifiedTypeName(ReflectedType type, string simplifiedBehaviorTypeName)
		{
			if (string.IsNullOrEmpty(type.Namespace))
				return simplifiedBehaviorTypeName;

			// Removes the namespace and one separator character. For example, namespace "Specs"
			// and "Specs.CarBehaviors" give "CarBehaviors".
			return simplifiedBehaviorTypeName.Substring(type.Namespace.Length + 1);
		}

		private void locateSpecificationsInBehavior(ReflectedType contextType, ReflectedType behaviorType, string simplifiedBehaviorTypeName, string[] tags)
		{
			foreach (var field in getMSpecApplicableFields(behaviorType))
			{
				// Only It fields count inside a behavior, so a Behaves_like field nested in a
				// behavior type is not followed.
				if (!checkFieldIsSpecification(field))
					continue;

				_discoveredSpecs.Add(new MSpecDiscoveredSpec(field, contextType, simplifiedBehaviorTypeName, tags));
			}
		}

		private IEnumerable<ReflectedField> getMSpecApplicableFields(ReflectedType specificationType)
		{
			// Static fields are excluded, as are compiler-generated fields whose names contain '<'
			// (such as auto-property backing fields) and fields marked with the Ignore attribute.
			return from f in specificationType.Fields
				   where !f.IsStatic
					   && !f.Name.Contains("<")
					   && !isIgnored(f)
				   select f;
		}

		private static bool checkFieldIsSpecification(ReflectedField field)
		{
			return field.FieldType.FullName == "Machine.Specifications.It";
		}

		private static bool checkFieldIsBehavior(ReflectedField field)
		{
			// Matching is by full-name prefix. The type must also report generic arguments before
			// locateSpecificationsInContext reads the first one.
			return field.FieldType.FullName.StartsWith("Machine.Specifications.Behaves_like`1") && field.FieldType.HasGenericArguments;
		}

		private static bool checkTypeCanBeContext(ReflectedType fixtureType)
		{
			return
				!fixtureType.IsAbstract &&
				   fixtureType.Fields != null &&
				   hasParameterlessConstructor(fixtureType) &&
				   !isIgnored(fixtureType) &&
				   !isBehavior(fixtureType);
		}

		private static bool isBehavior(ReflectedType fixtureType)
		{
			return fixtureType.HasAttributeWithTypeNameWithoutInheritance("Machine.Specifications.BehaviorsAttribute");
		}

		private static bool isIgnored(ReflectedType fixtureType)
		{
			return fixtureType.HasAttributeWithTypeNameWithoutInheritance("Machine.Specifications.IgnoreAttribute");
		}

		private static bool isIgnored(ReflectedField field)
		{
			return field.ImplementsAttributeWithoutInheritance("Machine.Specifications.IgnoreAttribute");
		}

		private static bool hasParameterlessConstructor(ReflectedType fixtureType)
		{
			// A context is only accepted if at least one constructor takes no parameters.
			return fixtureType.Methods.Where(x => x.IsConstructor).Any(x => x.ParameterCount == 0);
		}
	}
}
