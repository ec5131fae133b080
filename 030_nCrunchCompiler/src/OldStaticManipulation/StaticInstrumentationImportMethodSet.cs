/*
 * Resolves the test runtime's coverage listener type from its assembly through the Cecil resolver,
 * then imports five of its methods and the module's Int32 and UInt32 types into the module being
 * instrumented, so that injected IL can reference them. Every reference is resolved once in the
 * constructor and then only read through the properties.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Metadata;
using nCrunch.Common;
using nCrunch.Compiler.CecilReflection;
using nCrunch.TestRuntime;

// ReSharper disable once CheckNamespace
namespace nCrunch.Compiler.OldStaticManipulation;

public class StaticInstrumentationImportMethodSet : IInstrumentationImportMethodSet
{
    private readonly MethodReference markClassInstanceConstructedMethod;
    private readonly MethodReference markCodeCoverageMethod;
    private readonly MethodReference markTestLineStartMethod;
    private readonly MethodReference exitMethodMethod;
    private readonly MethodReference ensureStackSpaceExistsMethod;
    private readonly TypeReference intType;
    private readonly TypeReference uIntType;

    public StaticInstrumentationImportMethodSet(CustomCecilAssemblyResolver resolver, ModuleDefinition module)
    {
        // The extension is stripped from the assembly path and ".dll" appended before resolving.
        // Reflection writes nested type names with '+' and Cecil with '/', so the name is
        // converted before GetType looks it up.
        var testRuntimeType = resolver.Resolve(typeof(TestCoverageEventListener).Assembly.GetLocationOnDisk(true).GetExtensionlessFileName() + ".dll").MainModule.GetType(typeof(TestCoverageEventListener).FullName.Replace('+', '/'));

        // This is a prefix match, so the first method whose name starts with this text is taken.
        // First throws if no method matches, here and for the exact-name lookups below.
        markClassInstanceConstructedMethod = module.Import(testRuntimeType.Methods.First(m => m.Name.StartsWith("MarkClassInstanceConstructed")));
        markCodeCoverageMethod = module.Import(testRuntimeType.Methods.First(m => m.Name == "MarkCodeCoverage"));
        markTestLineStartMethod = module.Import(testRuntimeType.Methods.First(m => m.Name == "MarkTestLineStart"));
        exitMethodMethod = module.Import(testRuntimeType.Methods.First(m => m.Name == "ExitMethod"));
        ensureStackSpaceExistsMethod = module.Import(testRuntimeType.Methods.First(m => m.Name == "EnsureStackSpaceExists"));
        intType = module.TypeSystem.Int32;
        // Sets the element type explicitly so the reference is marked as the I4 primitive; the
        // same is done for UInt32 as U4.
        intType.etype = ElementType.I4;
        uIntType = module.TypeSystem.UInt32;
        uIntType.etype = ElementType.U4;
    }

    public MethodReference MarkClassInstanceConstructedMethod => markClassInstanceConstructedMethod;
    public MethodReference MarkCodeCoverageMethod => markCodeCoverageMethod;
    public MethodReference MarkTestLineStartMethod => markTestLineStartMethod;
    public MethodReference ExitMethodMethod => exitMethodMethod;
    public MethodReference EnsureStackSpaceExistsMethod => ensureStackSpaceExistsMethod;
    public TypeReference IntType => intType;
    public TypeReference UIntType => uIntType;
}
