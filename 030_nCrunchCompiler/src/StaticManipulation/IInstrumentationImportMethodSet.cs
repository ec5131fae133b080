/*
 * Exposes Mono.Cecil references to marker methods for constructed instances, code coverage, test
 * line starts, method exit and stack space, plus int and uint type references.
 */
using Mono.Cecil;

namespace nCrunch.Compiler.StaticManipulation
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
