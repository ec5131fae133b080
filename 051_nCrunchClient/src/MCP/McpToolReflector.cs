/*
 * Turns the public instance methods that carry McpToolAttribute into MCP tool definitions with
 * JSON input and output schemas, and calls a named tool by converting a JObject of arguments into
 * parameter values. Building the schema and binding the arguments follow the same rule. A lone
 * parameter whose type is a class with settable properties is flattened: its properties become the
 * top-level arguments. Any other parameter becomes one property each. Schemas are built by
 * recursing through property types, with a stack of enclosing types that stops cycles.
 * ValidateArguments checks argument names and required presence against a schema of this form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using nCrunch.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace nCrunch.Client.MCP;

public class McpToolReflector
{
    public McpToolDefinition[] GetToolDefinitions(Type controlSurfaceType)
    {
        // Definitions come out in the metadata-token order that getToolMethods sets.
        return getToolMethods(controlSurfaceType).Select(createToolDefinition).ToArray();
    }

    public McpToolCallResult CallTool(object controlSurface, string name, JObject arguments)
    {
        // Tool names must match exactly, while argument names match ignoring case. If several tool
        // methods share a name, the first in token order is called.
        var method = getToolMethods(controlSurface.GetType()).FirstOrDefault(m => m.Name == name);
        if (method == null)
            throw new InvalidOperationException("Unknown MCP tool: " + name);

        try
        {
            // Null arguments count as an empty object, so a tool with no required parameters can
            // be called without any.
            var result = method.Invoke(controlSurface, createToolArguments(method, arguments ?? new JObject()));
            // A void tool still returns a result, built from a new empty object.
            return method.ReturnType == typeof(void) ? McpToolCallResult.FromObject(new object()) : McpToolCallResult.FromObject(result);
        }
        catch (TargetInvocationException e)
        {
            // Rethrows the tool's own exception, so callers see it instead of the reflection
            // wrapper.
            if (e.InnerException != null)
                throw e.InnerException;

            throw;
        }
    }

    /// <summary>
    /// Checks names and presence only, not value types or minimum and maximum bounds. Any argument
    /// name not in the schema's properties throws a UserException. For example, with required
    /// ["path"], both {} and {"path": null} throw "Required MCP argument: path".
    /// </summary>
    public static void ValidateArguments(JObject arguments, JObject schema)
    {
        var properties = (JObject)schema["properties"];

        foreach (var property in arguments.Properties())
        {
            var propertySchema = properties[property.Name] as JObject;
            if (propertySchema == null)
                throw new UserException("Unknown MCP argument: " + property.Name);

            // Nested objects are only checked when their schema closes them with
            // additionalProperties false, as the schemas built here do for plain class types.
            // Dictionary and JToken schemas are not checked further.
            if (property.Value is JObject && propertySchema["additionalProperties"]?.Type == JTokenType.Boolean && !(bool)propertySchema["additionalProperties"])
                ValidateArguments((JObject)property.Value, propertySchema);
        }

        var requiredProperties = schema["required"] as JArray;
        // A schema with no required list needs no presence check.
        if (requiredProperties == null)
            return;

        foreach (var requiredPropertyName in requiredProperties.Values<string>())
        {
            if (arguments[requiredPropertyName] == null || arguments[requiredPropertyName].Type == JTokenType.Null)
                throw new UserException("Required MCP argument: " + requiredPropertyName);
        }
    }

    private MethodInfo[] getToolMethods(Type controlSurfaceType)
    {
        // Inherited attributes count. Ordering by metadata token keeps the order the same between
        // calls.
        return controlSurfaceType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .Where(m => m.GetCustomAttributes(typeof(McpToolAttribute), true).Any())
            .OrderBy(m => m.MetadataToken)
            .ToArray();
    }

    private McpToolDefinition createToolDefinition(MethodInfo method)
    {
        var attribute = getToolAttribute(method);

        return new McpToolDefinition(method.Name, attribute.Description, createInputSchema(method), createOutputSchema(method))
        {
            Annotations = new JObject
            {
                ["readOnlyHint"] = attribute.ReadOnlyHint,
                ["destructiveHint"] = attribute.DestructiveHint,
                ["idempotentHint"] = attribute.IdempotentHint
            }
        };
    }

    private McpToolAttribute getToolAttribute(MethodInfo method)
    {
        // Only called on methods that getToolMethods has already filtered, so index 0 exists.
        return (McpToolAttribute)method.GetCustomAttributes(typeof(McpToolAttribute), true)[0];
    }

    private JObject createInputSchema(MethodInfo method)
    {
        var schema = new JObject();
        var properties = new JObject();
        var required = new JArray();
        var parameters = method.GetParameters();

        schema["type"] = "object";

        // Flattened case, for example Run(RunOptions options) where RunOptions has settable Path
        // and Count. The schema gets top-level "path" and "count" rather than "options", and the
        // parameter's description describes the whole object. In this case properties are required
        // only through IsRequired.
        if (parameters.Length == 1 && shouldFlattenSingleParameter(parameters[0].ParameterType))
        {
            var parameterAttribute = getParameterAttribute(parameters[0]);
            if (parameterAttribute != null)
                schema["description"] = parameterAttribute.Description;

            // Passing false means only settable properties appear, because only those can be
            // filled when the argument is bound.
            addPropertiesForType(parameters[0].ParameterType, properties, required, new List<Type>(), false);
        }
        else
        {
            foreach (var parameter in parameters)
                addParameterProperty(parameter, properties, required);
        }

        schema["properties"] = properties;

        if (required.Count > 0)
            schema["required"] = required;

        schema["additionalProperties"] = false;
        return schema;
    }

    /// <summary>
    /// Wraps the return value in a closed object with a single required "result" property; void
    /// tools have no output schema. Passing true also lists getter-only properties of result types
    /// and marks Nullable&lt;T&gt; values as nullable.
    /// </summary>
    private JObject createOutputSchema(MethodInfo method)
    {
        if (method.ReturnType == typeof(void))
            return null;

        var output = new JObject();
        var properties = new JObject();
        var resultSchema = createSchemaForType(method.ReturnType, new List<Type>(), true);
        var resultAttribute = getResultAttribute(method.ReturnParameter);

        if (resultAttribute != null)
        {
            resultSchema["description"] = resultAttribute.Description;
            if (resultAttribute.IsNullable)
                makeSchemaNullable(resultSchema);
        }

        properties["result"] = resultSchema;
        output["type"] = "object";
        output["properties"] = properties;
        output["required"] = new JArray("result");
        output["additionalProperties"] = false;

        return output;
    }

    private void addParameterProperty(ParameterInfo parameter, JObject properties, JArray requiredPropertyNames)
    {
        var propertyName = parameter.Name;
        var propertySchema = createSchemaForType(parameter.ParameterType, new List<Type>(), false);
        var parameterAttribute = getParameterAttribute(parameter);

        applyParameterAttribute(propertySchema, parameterAttribute);
        properties[propertyName] = propertySchema;

        // A parameter is required when it has no default, or when its attribute sets IsRequired.
        // For example, int count = 5 is left out of required unless IsRequired is set.
        if (!parameter.IsOptional || (parameterAttribute != null && parameterAttribute.IsRequired))
            requiredPropertyNames.Add(propertyName);
    }

    /// <summary>
    /// Each level copies the type stack before adding its own type, so only the chain of enclosing
    /// types counts for cycle checks and sibling properties do not affect each other.
    /// </summary>
    private void addPropertiesForType(Type type, JObject properties, JArray requiredPropertyNames, List<Type> typeStack, bool includeReadOnlyProperties)
    {
        var nonNullableType = getNonNullableType(type);
        var childTypeStack = new List<Type>(typeStack);
        childTypeStack.Add(nonNullableType);

        foreach (var property in getSchemaProperties(nonNullableType, includeReadOnlyProperties))
        {
            var propertyName = getJsonPropertyName(property);
            var propertySchema = createSchemaForType(property.PropertyType, childTypeStack, includeReadOnlyProperties);
            var parameterAttribute = getParameterAttribute(property);

            // A parameter attribute takes precedence over a result attribute on the same property.
            // A property is only added to required through IsRequired.
            if (parameterAttribute != null)
            {
                applyParameterAttribute(propertySchema, parameterAttribute);

                if (parameterAttribute.IsRequired)
                    requiredPropertyNames.Add(propertyName);
            }
            else
            {
                var resultAttribute = getResultAttribute(property);
                if (resultAttribute != null)
                {
                    propertySchema["description"] = resultAttribute.Description;
                    if (resultAttribute.IsNullable)
                        makeSchemaNullable(propertySchema);
                }
            }

            properties[propertyName] = propertySchema;
        }
    }

    private void applyParameterAttribute(JObject schema, McpToolParameterAttribute attribute)
    {
        if (attribute == null)
            return;

        schema["description"] = attribute.Description;

        // long.MinValue and long.MaxValue mean no bound, so those two values can never be written
        // as explicit bounds.
        if (attribute.Minimum != long.MinValue)
            schema["minimum"] = attribute.Minimum;

        if (attribute.Maximum != long.MaxValue)
            schema["maximum"] = attribute.Maximum;
    }

    /// <summary>
    /// The order of the checks matters. Enums are matched before integers, JObject before the
    /// general JToken test, and string-keyed dictionaries before enumerables, since a dictionary
    /// also enumerates key-value pairs. includeReadOnlyProperties is true only on the output path,
    /// so only outputs mark Nullable&lt;T&gt; as nullable; an input int? gives plain "integer".
    /// </summary>
    private JObject createSchemaForType(Type type, List<Type> typeStack, bool includeReadOnlyProperties)
    {
        var underlyingType = Nullable.GetUnderlyingType(type);
        if (includeReadOnlyProperties && underlyingType != null)
        {
            var schema = createSchemaForType(underlyingType, typeStack, includeReadOnlyProperties);
            makeSchemaNullable(schema);
            return schema;
        }

        var nonNullableType = getNonNullableType(type);
        var result = new JObject();

        if (nonNullableType.IsEnum)
        {
            var values = new JArray();
            // Enum values are listed by name, so the schema advertises names, not numbers.
            foreach (var enumName in Enum.GetNames(nonNullableType))
                values.Add(enumName);

            result["type"] = "string";
            result["enum"] = values;
            return result;
        }

        if (nonNullableType == typeof(string) || nonNullableType == typeof(char))
        {
            result["type"] = "string";
            return result;
        }

        if (nonNullableType == typeof(Guid))
        {
            result["type"] = "string";
            result["format"] = "uuid";
            return result;
        }

        if (nonNullableType == typeof(DateTime))
        {
            result["type"] = "string";
            result["format"] = "date-time";
            return result;
        }

        if (nonNullableType == typeof(TimeSpan))
        {
            result["type"] = "string";
            return result;
        }

        if (nonNullableType == typeof(bool))
        {
            result["type"] = "boolean";
            return result;
        }

        if (nonNullableType == typeof(object))
        {
            // A parameter of type object accepts any JSON type except null.
            result["type"] = new JArray("string", "number", "integer", "boolean", "array", "object");
            return result;
        }

        if (nonNullableType == typeof(JObject))
        {
            result["type"] = "object";
            // A JObject value is an open map whose values must each be a scalar or an array of
            // scalars.
            result["additionalProperties"] = createScalarOrScalarArraySchema();
            return result;
        }

        if (isIntegerType(nonNullableType))
        {
            result["type"] = "integer";
            return result;
        }

        if (isNumberType(nonNullableType))
        {
            result["type"] = "number";
            return result;
        }

        if (typeof(JToken).IsAssignableFrom(nonNullableType))
        {
            result["type"] = "object";
            result["additionalProperties"] = true;
            return result;
        }

        var dictionaryValueType = getDictionaryValueType(nonNullableType);
        if (dictionaryValueType != null)
        {
            result["type"] = "object";
            result["additionalProperties"] = createSchemaForType(dictionaryValueType, typeStack, includeReadOnlyProperties);
            return result;
        }

        var elementType = getEnumerableElementType(nonNullableType);
        if (elementType != null)
        {
            result["type"] = "array";
            result["items"] = createSchemaForType(elementType, typeStack, includeReadOnlyProperties);
            return result;
        }

        result["type"] = "object";

        // A type already on the stack is a cycle. It becomes an open object instead of recursing
        // without end; for example, the Children of a Node list are described this way inside
        // Node.
        if (typeStack.Contains(nonNullableType))
        {
            result["additionalProperties"] = true;
            return result;
        }

        var properties = new JObject();
        var required = new JArray();
        addPropertiesForType(nonNullableType, properties, required, typeStack, includeReadOnlyProperties);
        result["properties"] = properties;

        if (required.Count > 0)
            result["required"] = required;

        result["additionalProperties"] = false;
        return result;
    }

    /// <summary>
    /// Adds "null" to the allowed types without duplicating it, so repeated calls change nothing.
    /// For example, {"type":"integer"} becomes {"type":["integer","null"]}. An enum list also gains
    /// a null entry. A schema with no type is left as it is.
    /// </summary>
    private void makeSchemaNullable(JObject schema)
    {
        var values = schema["enum"] as JArray;
        if (values != null)
        {
            if (!values.Any(v => v.Type == JTokenType.Null))
                values.Add(JValue.CreateNull());
        }

        var typeToken = schema["type"];
        var typeValues = typeToken as JArray;

        if (typeValues != null)
        {
            if (!typeValues.Values<string>().Contains("null"))
                typeValues.Add("null");
        }
        else if (typeToken != null)
        {
            schema["type"] = new JArray(typeToken, "null");
        }
    }

    private JObject createScalarOrScalarArraySchema()
    {
        var scalar = new JObject();
        scalar["type"] = new JArray("string", "number", "integer", "boolean");

        var scalarArray = new JObject();
        scalarArray["type"] = new JArray("string", "number", "integer", "boolean");

        var array = new JObject();
        array["type"] = "array";
        array["items"] = scalarArray;

        var schema = new JObject();
        schema["oneOf"] = new JArray(scalar, array);
        return schema;
    }

    /// <summary>
    /// Makes the same flattening decision as createInputSchema, so binding matches the advertised
    /// schema; changing one side means changing the other.
    /// </summary>
    private object[] createToolArguments(MethodInfo method, JObject arguments)
    {
        var parameters = method.GetParameters();
        if (parameters.Length == 0)
            return new object[0];

        if (parameters.Length == 1 && shouldFlattenSingleParameter(parameters[0].ParameterType))
            return new object[] { createFlattenedArgument(parameters[0], arguments) };

        var values = new object[parameters.Length];
        for (var i = 0; i < parameters.Length; i++)
            values[i] = createParameterArgument(method, parameters[i], arguments);

        return values;
    }

    private object createFlattenedArgument(ParameterInfo parameter, JObject arguments)
    {
        JToken nestedValue;
        // The argument may be sent as top-level properties or wrapped under the parameter name,
        // but only if the wrapper is the sole property. {"options":{"path":"a"}} binds the inner
        // object, while {"options":{...},"x":1} binds the whole object.
        if (tryGetProperty(arguments, parameter.Name, out nestedValue) && nestedValue is JObject && arguments.Properties().Count() == 1)
            return createValue(nestedValue, parameter.ParameterType);

        return createValue(arguments, parameter.ParameterType);
    }

    private object createParameterArgument(MethodInfo method, ParameterInfo parameter, JObject arguments)
    {
        JToken token;
        // The lookup ignores case. A missing optional parameter gets its declared default, and a
        // missing required one throws.
        if (tryGetProperty(arguments, parameter.Name, out token))
            return createValue(token, parameter.ParameterType);

        if (parameter.IsOptional)
            return parameter.DefaultValue;

        throw new InvalidOperationException("Tool " + method.Name + " requires argument: " + parameter.Name);
    }

    private object createValue(JToken value, Type type)
    {
        // A missing value or JSON null binds as null.
        if (value == null || value.Type == JTokenType.Null)
            return null;

        var obj = value as JObject;
        if (obj != null)
        {
            // A type with a public parameterless constructor and a public void Read(JObject) is
            // filled by calling Read instead of being deserialised. A null here means that pattern
            // did not apply.
            var customValue = tryCreateValueUsingCustomReader(obj, type);
            if (customValue != null)
                return customValue;
        }

        if (type == typeof(JObject))
            return value as JObject;

        if (type == typeof(JToken))
            return value;

        return value.ToObject(type);
    }

    private object tryCreateValueUsingCustomReader(JObject value, Type type)
    {
        // A null result means the custom reader does not apply. It is never an instance that was
        // built.
        var emptyConstructor = type.GetConstructor(Type.EmptyTypes);
        if (emptyConstructor == null)
            return null;

        var readMethod = type.GetMethod("Read", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(JObject) }, null);
        if (readMethod == null || readMethod.ReturnType != typeof(void))
            return null;

        var instance = emptyConstructor.Invoke(new object[0]);

        try
        {
            readMethod.Invoke(instance, new object[] { value });
        }
        catch (TargetInvocationException e)
        {
            // Rethrows the exception thrown by Read itself rather than the reflection wrapper.
            if (e.InnerException != null)
                throw e.InnerException;

            throw;
        }

        return instance;
    }

    /// <summary>
    /// Flattening applies only to a reference type that is not a string, JToken, dictionary or
    /// enumerable and that has at least one settable property not marked JsonIgnore.
    /// </summary>
    private bool shouldFlattenSingleParameter(Type type)
    {
        var nonNullableType = getNonNullableType(type);

        if (nonNullableType.IsValueType || nonNullableType == typeof(string) || typeof(JToken).IsAssignableFrom(nonNullableType))
            return false;

        if (getDictionaryValueType(nonNullableType) != null || getEnumerableElementType(nonNullableType) != null)
            return false;

        return getInputProperties(nonNullableType).Length > 0;
    }

    private PropertyInfo[] getInputProperties(Type type)
    {
        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetIndexParameters().Length == 0
                && p.GetSetMethod() != null
                && !p.GetCustomAttributes(typeof(JsonIgnoreAttribute), true).Any())
            .OrderBy(p => p.MetadataToken)
            .ToArray();
    }

    private PropertyInfo[] getSchemaProperties(Type type, bool includeReadOnlyProperties)
    {
        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetIndexParameters().Length == 0
                && !p.GetCustomAttributes(typeof(JsonIgnoreAttribute), true).Any())
            .Where(p => includeReadOnlyProperties ? p.GetGetMethod() != null : p.GetSetMethod() != null)
            .OrderBy(p => p.MetadataToken)
            .ToArray();
    }

    private string getJsonPropertyName(PropertyInfo property)
    {
        // A JsonProperty name wins. Otherwise the first letter is lowered, so MaxCount becomes
        // "maxCount".
        var attribute = (JsonPropertyAttribute)property.GetCustomAttributes(typeof(JsonPropertyAttribute), true).FirstOrDefault();
        if (attribute != null && !string.IsNullOrEmpty(attribute.PropertyName))
            return attribute.PropertyName;

        if (property.Name.Length == 0)
            return property.Name;

        return char.ToLowerInvariant(property.Name[0]) + property.Name.Substring(1);
    }

    private McpToolParameterAttribute getParameterAttribute(ParameterInfo parameter)
    {
        return (McpToolParameterAttribute)parameter.GetCustomAttributes(typeof(McpToolParameterAttribute), true).FirstOrDefault();
    }

    private McpToolParameterAttribute getParameterAttribute(PropertyInfo property)
    {
        return (McpToolParameterAttribute)property.GetCustomAttributes(typeof(McpToolParameterAttribute), true).FirstOrDefault();
    }

    private McpToolResultAttribute getResultAttribute(ParameterInfo parameter)
    {
        return (McpToolResultAttribute)parameter.GetCustomAttributes(typeof(McpToolResultAttribute), true).FirstOrDefault();
    }

    private McpToolResultAttribute getResultAttribute(PropertyInfo property)
    {
        return (McpToolResultAttribute)property.GetCustomAttributes(typeof(McpToolResultAttribute), true).FirstOrDefault();
    }

    private bool tryGetProperty(JObject value, string propertyName, out JToken propertyValue)
    {
        foreach (var property in value.Properties())
        {
            // The first property whose name matches ignoring case wins, so of "Path" and "path"
            // only the earlier one is used.
            if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                propertyValue = property.Value;
                return true;
            }
        }

        propertyValue = null;
        return false;
    }

    private Type getNonNullableType(Type type)
    {
        return Nullable.GetUnderlyingType(type) ?? type;
    }

    private Type getDictionaryValueType(Type type)
    {
        // Only dictionaries with string keys count, so a Dictionary<int, X> falls through and is
        // treated as an enumerable of key-value pairs.
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IDictionary<,>) && type.GetGenericArguments()[0] == typeof(string))
            return type.GetGenericArguments()[1];

        foreach (var i in type.GetInterfaces())
        {
            if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>) && i.GetGenericArguments()[0] == typeof(string))
                return i.GetGenericArguments()[1];
        }

        return null;
    }

    private Type getEnumerableElementType(Type type)
    {
        if (type == typeof(string))
            return null;

        if (type.IsArray)
            return type.GetElementType();

        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            return type.GetGenericArguments()[0];

        foreach (var i in type.GetInterfaces())
        {
            if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                return i.GetGenericArguments()[0];
        }

        return null;
    }

    private bool isIntegerType(Type type)
    {
        // char is missing here because createSchemaForType has already mapped it to a string.
        return type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) || type == typeof(ushort)
            || type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong);
    }

    private bool isNumberType(Type type)
    {
        return type == typeof(float) || type == typeof(double) || type == typeof(decimal);
    }
}
