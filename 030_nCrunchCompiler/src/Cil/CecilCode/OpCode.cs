namespace nCrunch.Compiler.Cil.CecilCode
{
    /// <summary>
    /// One IL opcode as the Cil library reads and writes it. The encoding, name and operand kind come
    /// from the package's opcode; the sizes and the short/long form rules are worked out here. There
    /// is one instance per opcode (see OpCodes), so instances compare by reference.
    /// </summary>
    public class OpCode
    {
        private readonly Mono.Cecil.Cil.OpCode _opCode;

        internal OpCode(Mono.Cecil.Cil.OpCode opCode)
        {
            _opCode = opCode;
        }

        public string Name => _opCode.Name;

        public Code Code => _opCode.Code;

        public OperandType OperandType => _opCode.OperandType;

        public FlowControl FlowControl => _opCode.FlowControl;

        /// <summary>
        /// 0xFE for two-byte opcodes; one-byte opcodes are written from Op2 alone.
        /// </summary>
        public byte Op1 => _opCode.Op1;

        public byte Op2 => _opCode.Op2;

        public uint SizeInBytes => (uint) _opCode.Size;

        /// <summary>
        /// Opcode plus operand. A switch has a variable-length operand, so only its count field is
        /// included here.
        /// </summary>
        public uint FullInstructionSizeInBytes => SizeInBytes + getOperandSize(OperandType);

        /// <summary>
        /// Branch and switch operands are relative offsets that must be rewritten when the code
        /// around them moves.
        /// </summary>
        public bool NeedsFixUp => OperandType == OperandType.ShortInlineBrTarget ||
                                  OperandType == OperandType.InlineBrTarget ||
                                  OperandType == OperandType.InlineSwitch;

        /// <summary>
        /// Short branches only reach 127 bytes ahead, which inserted instrumentation can exceed.
        /// </summary>
        public bool NeedsConversionToLongForm => OperandType == OperandType.ShortInlineBrTarget;

        /// <summary>
        /// The opcode named like this one without its ".s" suffix, e.g. br for br.s; an opcode with
        /// no short form is its own long form.
        /// </summary>
        public OpCode LongFormEquivalent
        {
            get
            {
                if (!Name.EndsWith(".s"))
                    return this;

                return OpCodes.GetByName(Name.Substring(0, Name.Length - 2)) ?? this;
            }
        }

        private static uint getOperandSize(OperandType operandType)
        {
            switch (operandType)
            {
                case OperandType.InlineNone:
                    return 0;
                case OperandType.ShortInlineBrTarget:
                case OperandType.ShortInlineI:
                case OperandType.ShortInlineVar:
                case OperandType.ShortInlineArg:
                    return 1;
                case OperandType.InlineVar:
                case OperandType.InlineArg:
                    return 2;
                case OperandType.InlineI8:
                case OperandType.InlineR:
                    return 8;
                default:
                    return 4;
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
