/*
 * Carries one MSTest test case across a text boundary and rebuilds it against a loaded assembly so
 * it can be named and run. Encode writes the fixture type name, declaring type name, method name,
 * metadata token, an optional error and the argument values into a Base64 string. DecodeAndResolve
 * reads them back in the same order, walks up from the fixture type to the declaring type and
 * picks the method by its token. CreateTestName and CreateDisplayName turn the same fields into a
 * stable identifier and a readable label. Invoke adapts the argument array to the resolved
 * method's signature and returns any failure as a value instead of throwing it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using nCrunch.Common;
using nCrunch.Common.Buffering;
using nCrunch.Common.Containers;
using nCrunch.Common.Serialization;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;

namespace nCrunch.Module.MSTest.Integration
{
    public class MSTestResolvedTest
    {
        /// <summary>
        /// A single static serializer is used by both Encode and DecodeAndResolve, so both
        /// directions work from the same list of types.
        /// </summary>
        private static readonly BinarySerializer _serializer = new BinarySerializer(typeof (ClassMethodSignature), typeof(MSTestDynamicDataParameterSupplier), typeof(MSTestDataRowParameterSupplier));
        /// <summary>
        /// Written by Encode and matched against MethodInfo.MetadataToken on decode, which tells
        /// apart overloads that share a method name.
        /// </summary>
        private int _methodMetadataToken;
        /// <summary>
        /// Hashed in place of a null argument, and in place of an argument the encoder gives no
        /// hash value for, so those two cases produce the same name.
        /// </summary>
        private const ulong _nullPlaceholder = 46912496118442UL;

        public MSTestResolvedTest(string testMethodName, string fixtureTypeName, string declaringTypeName, int methodMetadataToken, object[] parameters)
        {
            Parameters = parameters;
            TestMethodName = testMethodName;
            FixtureTypeName = fixtureTypeName;
            DeclaringTypeName = declaringTypeName;
            _methodMetadataToken = methodMetadataToken;
        }

        /// <summary>
        /// The fields must be read in exactly the order Encode writes them. If the fixture type is
        /// not in the assembly, or the declaring type is not in its base chain, ResolvedMethod
        /// stays null.
        /// </summary>
        public static MSTestResolvedTest DecodeAndResolve(ClrAssembly assemblyContainingTest, string encodedTest)
        {
            var stream = new BufferStream(encodedTest.ToBytesFromBase64());
            var reader = new BufferReader(stream);
            var fixtureTypeName = reader.ReadString();
            var declaringTypeName = reader.ReadString();
            var testMethodName = reader.ReadString();
            int methodMetadataToken = reader.ReadInt32();

            var fixtureType = assemblyContainingTest.UnderlyingAssembly.GetType(fixtureTypeName);
            var resolvedType = fixtureType;
            var declaringTypeNameWithoutGenericSignature = removeGenericSignatureFromTypeName(declaringTypeName);
            // Generic argument lists are ignored on both sides, so "Ns.Base`1[[System.Int32,
            // ...]]" and a base whose FullName carries other arguments both reduce to "Ns.Base`1"
            // and match.
            while (resolvedType != null && removeGenericSignatureFromTypeName(resolvedType.FullName) != declaringTypeNameWithoutGenericSignature)
            {
                resolvedType = resolvedType.GetBaseType();
            }

            ClrMethod resolvedMethod = null;
            if (resolvedType != null)
            {
                // When the method lives on a base type, that type's own assembly is wrapped, so
                // the method is tied to the assembly that declares it.
                var reflectedTestAssembly = resolvedType == fixtureType ? assemblyContainingTest : new ClrAssembly(resolvedType.GetAssembly());
                // First throws when no method on the resolved type carries the token; the flags
                // include non-public and static methods so that any declared method can be found.
                resolvedMethod = new ClrMethod(reflectedTestAssembly, resolvedType
                    .GetMethods(BindingFlags.Public |
                                BindingFlags.NonPublic |
                                BindingFlags.Instance |
                                BindingFlags.Static)
                    .First(m => m.MetadataToken == methodMetadataToken));
            }

            // A non-null error means Encode wrote no parameter block, so none is read and the
            // parameters stay null.
            var testError = reader.ReadNullableString();
            var parameters = testError == null ? _serializer.Deserialize<object[]>(reader) : null;

            IMSTestParameterSupplier dataSupplier = null;
            // The supplier and the notation are optional trailing fields; whether any bytes remain
            // tells whether Encode wrote them, and the supplier always comes first.
            if (stream.Position < stream.Length)
                dataSupplier = _serializer.Deserialize<IMSTestParameterSupplier>(reader);

            string notation = null;
            if (stream.Position < stream.Length)
                notation = reader.ReadString();

            return new MSTestResolvedTest(testMethodName, fixtureTypeName, declaringTypeName, methodMetadataToken, parameters) {EncodingError = testError, DataSupplier = dataSupplier, Notation = notation, ResolvedMethod = resolvedMethod};
        }

        /// <summary>
        /// Example: "Ns.Fix`1[[System.Int32, mscorlib]]" becomes "Ns.Fix`1"; a name lacking either
        /// a backtick or a bracket comes back unchanged.
        /// </summary>
        private static string removeGenericSignatureFromTypeName(string typeName)
        {
            if (!typeName.Contains('`') || !typeName.Contains('['))
                return typeName;

            return typeName.Substring(0, typeName.IndexOf('['));
        }

        public string Encode(IMSTestResolvedTestEncoder encoder)
        {
            var stream = new BufferStream(16384L);
            var writer = new BufferWriter(stream);

            writer.Write(FixtureTypeName);
            writer.Write(DeclaringTypeName);
            writer.Write(TestMethodName);
            writer.Write(_methodMetadataToken);
            // An error that is already set wins; otherwise the encoder decides whether the
            // parameters can be encoded at all. When there is an error, the parameters are not
            // written.
            var testError = EncodingError ?? encoder.GetParameterEncodingError(Parameters);
            writer.WriteNullableString(testError);
            if (testError == null)
                _serializer.Serialize(writer, Parameters);
            // Written only when set, or as null ahead of a notation so the notation stays second.
            // With neither, DecodeAndResolve finds the stream exhausted and leaves both null.
            if (DataSupplier != null || Notation != null)
                _serializer.Serialize(writer, DataSupplier);
            if (Notation != null)
                writer.Write(Notation);

            return stream.ToArray().ToBase64();
        }

        public string EncodingError { get; set; }

        public string TestMethodName { get; }
        public string FixtureTypeName { get; }
        public string DeclaringTypeName { get; }
        public object[] Parameters { get; }
        public string Notation { get; set; }
        public ClrMethod ResolvedMethod { get; set; }
        public IMSTestParameterSupplier DataSupplier { get; set; }

        /// <summary>
        /// Builds the name used to identify the test. Each argument is folded into a 64-bit FNV
        /// hash, with the count hashed first so that (null) and (null, null) differ. Example:
        /// arguments (1, null) add 2, then the encoder's value for 1, then the null placeholder. A
        /// test whose method is inherited from another type gets the short declaring type name as a
        /// prefix.
        /// </summary>
        public TestName CreateTestName(TestName.Factory testNameFactory, IMSTestResolvedTestEncoder encoder)
        {
            var parameterDescription = string.Empty;
            if (Parameters.Length > 0)
            {
                // We support [DataRow] and [DynamicData] where the input data gets resolved only at run time.
                // Here we may get a mixture of values (from DataRow) and nulls for where the data isn't known.
                // To account for that we don't have a straighforward 'parameter index' in the test name
                // and have to be using something like a hash.  We can't use the RuntimeHelpers.GetHashCode
                // since it's not deterministic when an application is restarted.  Implementing a quick FNV here:
                var parameterHash = new FNV64(2166136261ul);

                parameterHash.AddToHash(Parameters.Length);
                foreach (var parameter in Parameters)
                {
                    if (parameter == null)
                    {
                        parameterHash.AddToHash(_nullPlaceholder);
                        continue;
                    }

                    var hashPart = encoder.GetParameterValueToHash(parameter);
                    if (hashPart == null)
                    {
                        parameterHash.AddToHash(_nullPlaceholder);
                        continue;
                    }

                    parameterHash.AddToHash(hashPart);
                }

                // A test with no parameters gets an empty description, so its name is just the
                // method name.
                parameterDescription = " (" + parameterHash.Value + ")";
            }

            if (FixtureTypeName == DeclaringTypeName)
                return testNameFactory.CreateTestName(FixtureTypeName, TestMethodName + parameterDescription);

            // Example: fixture "Ns.Derived" and declaring type "Ns.Base" give the name "Base:Run"
            // plus any description, under the fixture "Ns.Derived".
            return testNameFactory.CreateTestName(FixtureTypeName, getShortTypeName(DeclaringTypeName) + ":" + TestMethodName + parameterDescription);
        }

        /// <summary>
        /// The generic part is cut off before the last dot is searched, because assembly-qualified
        /// arguments inside the brackets contain dots. Example: "Ns.Base`1[[System.Int32]]" becomes
        /// "Ns.Base`1" and then "Base`1". A bracket at index 0 is left in place.
        /// </summary>
        private string getShortTypeName(string fullTypeName)
        {
            if (fullTypeName.IndexOf('[') > 0)
                fullTypeName = fullTypeName.GetAllTextBeforeSubstring("[");

            var lastIndex = fullTypeName.LastIndexOf('.');
            if (lastIndex < 0)
                return fullTypeName;

            return fullTypeName.Substring(lastIndex + 1);
        }

        /// <summary>
        /// Failures are returned rather than thrown. An EncodingError short-circuits the call.
        /// UserExceptions raised by the checks are caught, and so is any exception from the final
        /// call. The steps run in order: enum conversion, then either closing the generic method or
        /// verifying the types, then packing any params array.
        /// </summary>
        [DebuggerStepThrough]
        public Exception Invoke(object fixtureInstance, object[] dynamicDataSourceParameters)
        {
            if (EncodingError != null)
                return new UserException(EncodingError);

            // Dynamic data, when given, replaces the stored arguments. convertEnums writes into
            // this array, which is Parameters itself when no dynamic data is passed.
            var runtimeParameters = dynamicDataSourceParameters ?? Parameters;
            var resolvedMethod = ResolvedMethod;

            // When neither the arguments nor the method have parameters, every check is skipped
            // and the method is invoked directly below.
            if (runtimeParameters.Length > 0 || ResolvedMethod.ParameterCount > 0)
            {
                try
                {
                    var methodParameterTypes = ResolvedMethod.ParameterTypes.Select(t => (Type)t.UnderlyingType).ToArray();

                    // The count check is waived only for a declared params array. Example: for
                    // Run(int a, params int[] rest) and arguments [1, 2, 3], one fixed parameter
                    // remains and the call receives [1, int[]{2, 3}].
                    var lastParameterMethodTypeIsArray = ResolvedMethod.HasParamArray && methodParameterTypes.Last().IsArray;
                    if (!lastParameterMethodTypeIsArray && methodParameterTypes.Length != runtimeParameters.Length)
                        throw new UserException("Test parameter count mismatch");

                    var methodParameterCountExcludingParams = lastParameterMethodTypeIsArray ? methodParameterTypes.Length - 1 : methodParameterTypes.Length;

                    convertEnums(runtimeParameters, methodParameterTypes, methodParameterCountExcludingParams);

                    // A generic definition is closed using the runtime type of each argument, with
                    // a null argument giving a null type. verifyParameterTypes does not run on
                    // this path.
                    if (ResolvedMethod.IsGenericMethodDefinition)
                    {
                        var genericTypes = runtimeParameters.Select(p => p?.GetType()).ToArray();
                        resolvedMethod = (ClrMethod)ResolvedMethod.MakeGenericMethodSupportingParameters(genericTypes);
                    }
                    else
                        verifyParameterTypes(runtimeParameters, methodParameterTypes, methodParameterCountExcludingParams);

                    if (lastParameterMethodTypeIsArray)
                    {
                        var parametersWithoutParams = runtimeParameters.Take(methodParameterCountExcludingParams).ToList();
                        var parametersToConvertIntoAnArray = runtimeParameters.Skip(methodParameterCountExcludingParams);

                        packageParametersForParamArray(parametersWithoutParams, methodParameterTypes.Last(), parametersToConvertIntoAnArray);

                        // The params path returns here. Every other path falls through to the
                        // shared call with the unchanged argument array.
                        return resolvedMethod.InvokeWithUnwrappedTaskException(fixtureInstance, parametersWithoutParams.ToArray());
                    }
                }
                catch (UserException ex)
                {
                    return ex;
                }
            }

            try
            {
                return resolvedMethod.InvokeWithUnwrappedTaskException(fixtureInstance, runtimeParameters);
                
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>
        /// Only the fixed parameters are checked; a params tail is left to
        /// packageParametersForParamArray. Null passes for Nullable, array, string, object, class
        /// and interface types, but fails for other value types. Nullable&lt;T&gt; is compared as
        /// T, and a declared object accepts any value.
        /// </summary>
        private void verifyParameterTypes(object[] parameters, Type[] methodParameterTypes, int methodParameterCountExcludingParams)
        {
            for (int j = 0; j < methodParameterCountExcludingParams; j++)
            {
                var resultPrefix = "Type mismatch on test parameter " + (j + 1);
                var methodParameterType = methodParameterTypes[j];
                var parameter = parameters[j];

                if (parameter == null)
                {
                    if (methodParameterType.IsNullableType() || methodParameterType.IsArray || methodParameterType == typeof (string) || methodParameterType == typeof (object) || methodParameterType.IsClass ||
                        methodParameterType.IsInterface)
                    {
                        continue;
                    }
                    throw new UserException(resultPrefix + " (parameter should not be null)");
                }

                if (methodParameterType.IsNullableType())
                    methodParameterType = methodParameterType.GetGenericArguments().First();

                if (methodParameterType == typeof(object))
                    continue;

                if (!canConvert(parameter.GetType(), methodParameterType))
                    throw new UserException(resultPrefix + " (" + methodParameterType + " != " + parameter.GetType() + ")");
            }
        }

        /// <summary>
        /// Runs before the type check, so an int 2 passed to a MyEnum parameter is already
        /// (MyEnum)2 by then. That check then passes on the identical-type rule in canConvert.
        /// Nullable enum parameters are unwrapped in the same way.
        /// </summary>
        private void convertEnums(object[] parameters, Type[] methodParameterTypes, int methodParameterCountExcludingParams)
        {
            for (int j = 0; j < methodParameterCountExcludingParams; j++)
            {
                var parameter = parameters[j];
                var methodParameterType = methodParameterTypes[j];
                if (parameter == null)
                    continue;

                if (methodParameterType.IsNullableType())
                    methodParameterType = methodParameterType.GetGenericArguments().First();

                if (!methodParameterType.IsEnum)
                    continue;

                if (!canConvert(parameter.GetType(), methodParameterType))
                    throw new UserException("Cannot convert value to Enum: " + parameter.ToString());

                parameters[j] = Enum.ToObject(methodParameterType, parameter);
            }
        }

        /// <summary>
        /// A lone argument that already has the exact array type is passed through as is rather
        /// than wrapped in another array. Otherwise, the tail is turned into a typed array by
        /// element type. Cast needs boxed values of exactly that type, while the Convert.ToX
        /// branches also accept other numeric types, for example a boxed int into a long[]. Element
        /// types not listed, such as bool or decimal, end in a UserException.
        /// </summary>
        private void packageParametersForParamArray(List<object> parametersWithOutParams, Type paramsArrayType, IEnumerable<object> parametersToConvertIntoAnArray)
        {
            var arrayElementType = paramsArrayType.GetElementType();

            if (parametersToConvertIntoAnArray != null && parametersToConvertIntoAnArray.Count() == 1 && parametersToConvertIntoAnArray.Single() != null && parametersToConvertIntoAnArray.Single().GetType() == paramsArrayType)
            {
                parametersWithOutParams.Add(parametersToConvertIntoAnArray.Single());
                return;
            }

            if (arrayElementType == typeof(int))
            {
                parametersWithOutParams.Add(parametersToConvertIntoAnArray.Cast<int>().ToArray());
                return;
            }

            if (arrayElementType == typeof(uint))
            {
                parametersWithOutParams.Add(parametersToConvertIntoAnArray.Select(Convert.ToUInt32).ToArray());
                return;
            }

            if (arrayElementType == typeof(float))
            {
                parametersWithOutParams.Add(parametersToConvertIntoAnArray.Cast<float>().ToArray());
                return;
            }

            if (arrayElementType == typeof(double))
            {
                parametersWithOutParams.Add(parametersToConvertIntoAnArray.Cast<double>().ToArray());
                return;
            }

            if (arrayElementType == typeof (short))
            {
                parametersWithOutParams.Add(parametersToConvertIntoAnArray.Select(Convert.ToInt16).ToArray());
                return;
            }

            if (arrayElementType == typeof(ushort))
            {
                parametersWithOutParams.Add(parametersToConvertIntoAnArray.Select(Convert.ToUInt16).ToArray());
                return;
            }

            if (arrayElementType == typeof (string))
            {
                parametersWithOutParams.Add(parametersToConvertIntoAnArray.Cast<string>().ToArray());
                return;
            }

            if (arrayElementType == typeof(long))
            {
                parametersWithOutParams.Add(parametersToConvertIntoAnArray.Select(Convert.ToInt64).ToArray());
                return;
            }

            if (arrayElementType == typeof(ulong))
            {
                parametersWithOutParams.Add(parametersToConvertIntoAnArray.Select(Convert.ToUInt64).ToArray());
                return;
            }

            if (arrayElementType == typeof(byte))
            {
                parametersWithOutParams.Add(parametersToConvertIntoAnArray.Select(Convert.ToByte).ToArray());
                return;
            }

            if (arrayElementType == typeof(sbyte))
            {
                parametersWithOutParams.Add(parametersToConvertIntoAnArray.Select(Convert.ToSByte).ToArray());
                return;
            }

            // Support enums by budling a typed array.
            if (arrayElementType.IsEnum)
            {
                // A typed enum array is needed because the method expects MyEnum[], not object[];
                // each element goes through Enum.ToObject.
                var enumArray = Array.CreateInstance(arrayElementType, parametersToConvertIntoAnArray.Count());

                var index = 0;
                foreach (var parameterToConvert in parametersToConvertIntoAnArray)
                    enumArray.SetValue(Enum.ToObject(arrayElementType, parameterToConvert), index++);

                parametersWithOutParams.Add(enumArray);
                return;
            }

            throw new UserException("Test params could not be converted");
        }

        /// <summary>
        /// Decides whether a value of parameterType may be passed where methodParameterType is
        /// declared. Numeric sources follow explicit widening lists: int accepts long, float,
        /// decimal and double but long does not accept int, and integral sources also accept any
        /// enum. Type and RuntimeType are matched by name. After that come class assignability, an
        /// enum to its underlying type, and identical types.
        /// </summary>
        private bool canConvert(Type parameterType, Type methodParameterType)
        {
            var bothAreTypes = (parameterType.FullName == "System.Type" || parameterType.FullName == "System.RuntimeType")
                && (methodParameterType.FullName == "System.Type" || methodParameterType.FullName == "System.RuntimeType");
            if (bothAreTypes)
                return true; // Assume these will work fine.

            if (parameterType == typeof (byte))
                return methodParameterType == typeof (byte) || methodParameterType == typeof (short) || methodParameterType == typeof (int) || methodParameterType == typeof (long) || methodParameterType == typeof (float) ||
                       methodParameterType == typeof (decimal) || methodParameterType == typeof (double) || methodParameterType.IsEnum;

            if (parameterType == typeof (short))
                return methodParameterType == typeof (short) || methodParameterType == typeof (int) || methodParameterType == typeof (long) || methodParameterType == typeof (float) ||
                       methodParameterType == typeof (decimal) || methodParameterType == typeof (double) || methodParameterType.IsEnum;

            if (parameterType == typeof (int))
                return methodParameterType == typeof (int) || methodParameterType == typeof (long) || methodParameterType == typeof (float) || methodParameterType == typeof (decimal) || methodParameterType == typeof (double) ||
                       methodParameterType.IsEnum;

            if (parameterType == typeof (long))
                return methodParameterType == typeof (long) || methodParameterType == typeof (float) || methodParameterType == typeof (decimal) || methodParameterType == typeof (double) ||
                       methodParameterType.IsEnum;

            if (parameterType == typeof(sbyte))
                return methodParameterType == typeof(sbyte) || methodParameterType == typeof(short) || methodParameterType == typeof(int) || methodParameterType == typeof(long) || methodParameterType == typeof(float) || methodParameterType == typeof(decimal) || methodParameterType == typeof(double) ||
                       methodParameterType.IsEnum;

            if (parameterType == typeof(ushort))
                return methodParameterType == typeof(ushort) || methodParameterType == typeof(uint) || methodParameterType == typeof(ulong) || methodParameterType == typeof(float) || methodParameterType == typeof(decimal) || methodParameterType == typeof(double) ||
                       methodParameterType.IsEnum;

            if (parameterType == typeof(uint))
                return methodParameterType == typeof(uint) || methodParameterType == typeof(ulong) || methodParameterType == typeof(float) || methodParameterType == typeof(decimal) || methodParameterType == typeof(double) ||
                       methodParameterType.IsEnum;

            if (parameterType == typeof(ulong))
                return methodParameterType == typeof(ulong) || methodParameterType == typeof(float) || methodParameterType == typeof(decimal) || methodParameterType == typeof(double) ||
                       methodParameterType.IsEnum;

            // Floating-point sources have no enum option, and double does not narrow to float.
            if (parameterType == typeof(float))
                return methodParameterType == typeof(float) || methodParameterType == typeof(decimal) || methodParameterType == typeof(double);

            if (parameterType == typeof(double))
                return methodParameterType == typeof(decimal) || methodParameterType == typeof(double);

            if (parameterType.IsClass && methodParameterType.IsAssignableFrom(parameterType))
                return true;

            if (parameterType.IsEnum && Enum.GetUnderlyingType(parameterType) == methodParameterType)
                return true;

            if (parameterType == methodParameterType)
                return true;

            return false;
        }

        /// <summary>
        /// Unlike CreateTestName, this shows the actual values. Example: Run with (1, null,
        /// int[]{2, 3}) gives "Run (1, (null), [2, 3])", and a test with no arguments gives just
        /// "Run".
        /// </summary>
        public string CreateDisplayName()
        {
            var displayName = new StringBuilder();
            displayName.Append(TestMethodName);

            if (Parameters.Length > 0)
            {
                displayName.Append(" (");

                var first = true;
                foreach (var parameter in Parameters)
                {
                    if (first)
                        first = false;
                    else
                        displayName.Append(", ");
                    appendParameterToDisplayName(displayName, parameter);
                }

                displayName.Append(")");
            }

            return displayName.ToString();
        }

        /// <summary>
        /// Recurses into arrays, so nested arrays print as nested brackets. Other values go through
        /// StringBuilder.Append(object), which uses ToString.
        /// </summary>
        private void appendParameterToDisplayName(StringBuilder displayName, object parameter)
        {
            if (parameter == null)
            {
                displayName.Append("(null)");
                return;
            }

            var array = parameter as Array;
            if (array != null)
            {
                displayName.Append("[");
                var first = true;
                foreach (var element in array)
                {
                    if (first)
                        first = false;
                    else
                        displayName.Append(", ");
                    appendParameterToDisplayName(displayName, element);
                }
                displayName.Append("]");
                return;
            }

            displayName.Append(parameter);
        }
    }
}
