/*
 * Wraps each opcode of the Cecil package once and files it in two 256-slot decoding tables and a
 * name index, and the named fields below look up those same instances rather than wrapping again.
 * All of it happens in the static initializers: the arrays are allocated first, buildTables fills
 * them while building the name index, and then each named field reads its table. Decoding code
 * indexes the tables by byte, and OpCode.LongFormEquivalent uses GetByName.
 */
using System.Collections.Generic;
using System.Reflection;

namespace nCrunch.Compiler.Cil.CecilCode
{
    /// <summary>
    /// The opcode tables used to decode IL (indexed by the opcode byte, or by the second byte of a
    /// 0xFE-prefixed opcode) and the opcodes that instrumentation emits or looks for. All are built
    /// once from the package's opcode list.
    /// </summary>
    public static class OpCodes
    {
        /// <summary>
        /// There are 256 slots, one per possible byte value, so any byte read from IL can index the
        /// table without a range check; a null slot means that byte starts no known opcode.
        /// </summary>
        public static readonly OpCode[] OneByteOpCode = new OpCode[0x100];
        /// <summary>
        /// Indexed by the byte after the 0xFE prefix; for example, ceq (FE 01) sits at slot 0x01.
        /// </summary>
        public static readonly OpCode[] TwoBytesOpCode = new OpCode[0x100];
        /// <summary>
        /// This must stay after the two arrays and before the named fields, because static
        /// initializers run in textual order: buildTables needs the arrays allocated, and get needs
        /// the tables filled or it returns null.
        /// </summary>
        private static readonly Dictionary<string, OpCode> _opCodesByName = buildTables();

        /// <summary>
        /// Each named field resolves through the tables, so it is the very instance that decoding
        /// yields and reference comparisons against it hold.
        /// </summary>
        public static readonly OpCode Nop = get(Mono.Cecil.Cil.OpCodes.Nop);
        public static readonly OpCode Ret = get(Mono.Cecil.Cil.OpCodes.Ret);
        public static readonly OpCode Tail = get(Mono.Cecil.Cil.OpCodes.Tail);
        public static readonly OpCode Call = get(Mono.Cecil.Cil.OpCodes.Call);
        public static readonly OpCode Callvirt = get(Mono.Cecil.Cil.OpCodes.Callvirt);
        public static readonly OpCode Newobj = get(Mono.Cecil.Cil.OpCodes.Newobj);
        public static readonly OpCode Ldftn = get(Mono.Cecil.Cil.OpCodes.Ldftn);
        public static readonly OpCode Box = get(Mono.Cecil.Cil.OpCodes.Box);
        public static readonly OpCode Unbox_Any = get(Mono.Cecil.Cil.OpCodes.Unbox_Any);
        public static readonly OpCode Castclass = get(Mono.Cecil.Cil.OpCodes.Castclass);
        public static readonly OpCode Brfalse = get(Mono.Cecil.Cil.OpCodes.Brfalse);
        public static readonly OpCode Leave = get(Mono.Cecil.Cil.OpCodes.Leave);
        public static readonly OpCode Endfinally = get(Mono.Cecil.Cil.OpCodes.Endfinally);
        public static readonly OpCode Ldarg = get(Mono.Cecil.Cil.OpCodes.Ldarg);
        public static readonly OpCode Ldarg_S = get(Mono.Cecil.Cil.OpCodes.Ldarg_S);
        public static readonly OpCode Ldarg_0 = get(Mono.Cecil.Cil.OpCodes.Ldarg_0);
        public static readonly OpCode Ldarg_1 = get(Mono.Cecil.Cil.OpCodes.Ldarg_1);
        public static readonly OpCode Ldarg_2 = get(Mono.Cecil.Cil.OpCodes.Ldarg_2);
        public static readonly OpCode Ldarg_3 = get(Mono.Cecil.Cil.OpCodes.Ldarg_3);
        public static readonly OpCode Ldloc = get(Mono.Cecil.Cil.OpCodes.Ldloc);
        public static readonly OpCode Ldloc_S = get(Mono.Cecil.Cil.OpCodes.Ldloc_S);
        public static readonly OpCode Ldloca = get(Mono.Cecil.Cil.OpCodes.Ldloca);
        public static readonly OpCode Stloc = get(Mono.Cecil.Cil.OpCodes.Stloc);
        public static readonly OpCode Stfld = get(Mono.Cecil.Cil.OpCodes.Stfld);
        public static readonly OpCode Ldobj = get(Mono.Cecil.Cil.OpCodes.Ldobj);
        public static readonly OpCode Ldc_I4 = get(Mono.Cecil.Cil.OpCodes.Ldc_I4);
        public static readonly OpCode Ldc_I4_S = get(Mono.Cecil.Cil.OpCodes.Ldc_I4_S);
        public static readonly OpCode Ldc_I4_M1 = get(Mono.Cecil.Cil.OpCodes.Ldc_I4_M1);
        public static readonly OpCode Ldc_I4_0 = get(Mono.Cecil.Cil.OpCodes.Ldc_I4_0);
        public static readonly OpCode Ldc_I4_1 = get(Mono.Cecil.Cil.OpCodes.Ldc_I4_1);
        public static readonly OpCode Ldc_I8 = get(Mono.Cecil.Cil.OpCodes.Ldc_I8);
        public static readonly OpCode Ldelem_U4 = get(Mono.Cecil.Cil.OpCodes.Ldelem_U4);
        public static readonly OpCode Ldelem_I8 = get(Mono.Cecil.Cil.OpCodes.Ldelem_I8);
        public static readonly OpCode Ldind_I1 = get(Mono.Cecil.Cil.OpCodes.Ldind_I1);
        public static readonly OpCode Ldind_U1 = get(Mono.Cecil.Cil.OpCodes.Ldind_U1);
        public static readonly OpCode Ldind_I2 = get(Mono.Cecil.Cil.OpCodes.Ldind_I2);
        public static readonly OpCode Ldind_U2 = get(Mono.Cecil.Cil.OpCodes.Ldind_U2);
        public static readonly OpCode Ldind_I4 = get(Mono.Cecil.Cil.OpCodes.Ldind_I4);
        public static readonly OpCode Ldind_U4 = get(Mono.Cecil.Cil.OpCodes.Ldind_U4);
        public static readonly OpCode Ldind_I8 = get(Mono.Cecil.Cil.OpCodes.Ldind_I8);
        public static readonly OpCode Ldind_R4 = get(Mono.Cecil.Cil.OpCodes.Ldind_R4);
        public static readonly OpCode Ldind_R8 = get(Mono.Cecil.Cil.OpCodes.Ldind_R8);
        public static readonly OpCode Ldind_Ref = get(Mono.Cecil.Cil.OpCodes.Ldind_Ref);

        /// <summary>
        /// Fills both decoding tables from the package's public opcode fields and indexes them by
        /// name. Bytes that are no opcode stay null.
        /// </summary>
        private static Dictionary<string, OpCode> buildTables()
        {
            var opCodesByName = new Dictionary<string, OpCode>();

            foreach (var field in typeof(Mono.Cecil.Cil.OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                // Skips any other public static fields of the package class.
                if (field.FieldType != typeof(Mono.Cecil.Cil.OpCode))
                    continue;

                // One wrapper per package field, shared by the tables, the name index and the
                // named fields.
                var opCode = new OpCode((Mono.Cecil.Cil.OpCode) field.GetValue(null));

                // Size 1 means the whole opcode is Op2; a two-byte opcode's Op1 is the 0xFE
                // prefix, so Op2 alone serves as its index.
                if (opCode.SizeInBytes == 1)
                    OneByteOpCode[opCode.Op2] = opCode;
                else
                    TwoBytesOpCode[opCode.Op2] = opCode;

                // A later field with the same name would replace the earlier entry, and keys are
                // case-sensitive, so "br.s" matches but "BR.S" does not.
                opCodesByName[opCode.Name] = opCode;
            }

            return opCodesByName;
        }

        private static OpCode get(Mono.Cecil.Cil.OpCode opCode)
        {
            // Picks the table by encoded size, the same rule buildTables used to fill it.
            return opCode.Size == 1 ? OneByteOpCode[opCode.Op2] : TwoBytesOpCode[opCode.Op2];
        }

        public static OpCode GetByName(string name)
        {
            OpCode opCode;
            // Returns null rather than throwing for an unknown name, and LongFormEquivalent falls
            // back to the opcode itself on null.
            return _opCodesByName.TryGetValue(name, out opCode) ? opCode : null;
        }
    }
}
