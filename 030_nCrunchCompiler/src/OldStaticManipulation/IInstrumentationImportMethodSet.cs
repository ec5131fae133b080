/*
 * Gathers the Mono.Cecil method references and int/uint type references that the older
 * instrumentation code imports for marking, exiting and stack checks.
 */
using Mono.Cecil;

namespace nCrunch.Compiler.OldStaticManipulation
{
    public interface IInstrumentationImportMethodSet
    {
        MethodReference MarkClassInstanceConstructedMethod { get; }
        MethodReference MarkCodeCoverageMethod { get; }
        MethodReference MarkTestLineStartMethod { get; }
        MethodReference ExitMethodMethod { get; }
        MethodReference EnsureStackSpaceExistsMethod { get; }

        TypeReference IntType { get; }
        TypeReference UIntType { get; }
    }
}
