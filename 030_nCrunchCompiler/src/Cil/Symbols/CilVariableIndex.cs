/*
 * Maps local variable slot numbers to names in one reusable array, which Prepare sizes and resets
 * before any names are added.
 */
using nCrunch.Common;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols
{
    public class CilVariableIndex
    {
        private CilNullTerminatedString[] _variableNamesBySlot = new CilNullTerminatedString[20];

        /// <summary>
        /// Grows the array only when it is too small and never shrinks it; only the first
        /// variableCount slots are reset to Empty.
        /// </summary>
        public void Prepare(int variableCount)
        {
            if (_variableNamesBySlot.Length < variableCount)
                _variableNamesBySlot = new CilNullTerminatedString[variableCount];

            for (var c = 0; c < variableCount; c++)
                _variableNamesBySlot[c] = CilNullTerminatedString.Empty;
        }

        public void AddVariable(int slot, CilNullTerminatedString variableName)
        {
            _variableNamesBySlot[slot] = variableName;
        }

        public CilNullTerminatedString GetVariableName(int slot)
        {
            return _variableNamesBySlot[slot];
        }
    }
}
