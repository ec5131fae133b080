/*
 * Reads and formats a single CIL instruction found at an address inside a method body's raw bytes.
 * The opcode is decoded at that address, and every operand read starts just past the opcode bytes,
 * so all the getters decode OpCode first. SizeInBytes lets a caller step from one instruction to
 * the next. ToString(module, body) renders a disassembly-style line, counting offsets from the
 * body's first instruction and using the module's metadata tables to name tokens.
 */
#region

using System;
using nCrunch.Common;
using nCrunch.Compiler.Cil.CecilCode;
using nCrunch.Compiler.Cil.Utility;

#endregion

namespace nCrunch.Compiler.Cil.Methods
{
    public struct CilInstruction
    {
        public readonly CilAddress Address;

        public CilInstruction(CilAddress address)
        {
            Address = address;
        }

        /// <summary>
        /// True for a default-constructed value, whose address carries no raw data.
        /// </summary>
        public bool IsNull
        {
            get { return Address.RawData == null; }
        }

        public OpCode OpCode
        {
            get { return Address.ReadOpCode(); }
        }

        /// <summary>
        /// The operand getters do not check the opcode's operand type, so the caller must pick the
        /// width that matches it. Each read starts at the byte right after the opcode, which is one
        /// or two bytes long.
        /// </summary>
        public byte GetOperandAsByte()
        {
            return (Address + OpCode.SizeInBytes).ReadByte();
        }

        public short GetOperandAsShort()
        {
            return (Address + OpCode.SizeInBytes).ReadInt16();
        }

        public int GetOperandAsInt()
        {
            return (Address + OpCode.SizeInBytes).ReadInt32();
        }

        public CilMetadataToken GetOperandAsToken()
        {
            return (Address + OpCode.SizeInBytes).ReadMetadataToken();
        }

        public uint SizeInBytes
        {
            get
            {
                var opCode = OpCode;
                if (opCode.OperandType != OperandType.InlineSwitch)
                    return opCode.FullInstructionSizeInBytes;

                // A switch operand is a 4-byte target count followed by that many 4-byte targets,
                // so the count adds one extra slot. For example, a one-byte switch opcode with 3
                // targets gives 1 + (3 + 1) * 4 = 17 bytes.
                return opCode.SizeInBytes + ((Address + opCode.SizeInBytes).ReadUInt32() + 1)*4;
            }
        }

        /// <summary>
        /// Branch deltas count from the end of the branch instruction. The target is this
        /// instruction's offset from the body start, plus its size, plus the delta. For example, a
        /// 2-byte instruction at IL_0010 with delta 5 refers to IL_0017, and backward branches
        /// carry negative deltas.
        /// </summary>
        private string getBranchTargetString(CilMethodBody body, int branchOperand)
        {
            return
                " Delta 0x" + branchOperand.ToString("x") +
                " References IL_" + (Address.Offset - body.FirstInstructionAddress.Offset + branchOperand + SizeInBytes).ToString("x");
        }

        public string ToString(CilModule module, CilMethodBody body)
        {
            var opCode = OpCode;
            var operandAddress = Address + opCode.SizeInBytes;

            // Offsets are relative to the method body's first instruction, not to the raw data.
            // The offset is left-padded with zeros to four hex digits, and the opcode name is
            // padded toward an 11-character column.
            var offset = (Address.Offset - body.FirstInstructionAddress.Offset).ToString("x");

            var nameBuilder =
                "IL_" + "0".Duplicate(4 - offset.Length) + offset + ":  " + opCode.Name + " ".Duplicate(11 - opCode.Name.Length);

            switch (opCode.OperandType)
            {
                case OperandType.InlineSwitch:
                    // Switch targets are printed as raw unsigned 32-bit deltas, not resolved to IL
                    // labels the way single branches are.
                    uint count = operandAddress.ReadUInt32();
                    CilAddress targetAddress = operandAddress + 4;
                    for (; count > 0; count--)
                    {
                        nameBuilder = nameBuilder + " 0x" + targetAddress.ReadUInt32().ToString("x");
                        targetAddress = targetAddress + 4;
                    }
                    break;

                case OperandType.ShortInlineBrTarget:
                    nameBuilder += getBranchTargetString(body, operandAddress.ReadSByte());
                    break;

                case OperandType.InlineBrTarget:
                    nameBuilder += getBranchTargetString(body, operandAddress.ReadInt32());
                    break;

                case OperandType.InlineI:
                    nameBuilder = nameBuilder + " 0x" + operandAddress.ReadUInt32().ToString("x");
                    break;

                case OperandType.ShortInlineI:
                    // ldc.i4.s carries a signed byte, so it is read as an sbyte; every other short
                    // immediate is read as an unsigned byte.
                    if (opCode == OpCodes.Ldc_I4_S)
                        nameBuilder = nameBuilder + " 0x" + operandAddress.ReadSByte().ToString("x");
                    else
                        nameBuilder = nameBuilder + " 0x" + operandAddress.ReadByte().ToString("x");
                    break;

                case OperandType.ShortInlineR:
                    nameBuilder = nameBuilder + " " + operandAddress.ReadSingle().ToString();
                    break;

                case OperandType.InlineR:
                    nameBuilder = nameBuilder + " " + operandAddress.ReadDouble().ToString();
                    break;

                case OperandType.InlineI8:
                    nameBuilder = nameBuilder + " 0x" + operandAddress.ReadInt64().ToString("x");
                    break;

                case OperandType.ShortInlineVar:
                    nameBuilder = nameBuilder + " 0x" + operandAddress.ReadByte().ToString("x");
                    break;

                case OperandType.InlineVar:
                    nameBuilder = nameBuilder + " 0x" + operandAddress.ReadUInt16().ToString("x");
                    break;

                case OperandType.ShortInlineArg:
                    nameBuilder = nameBuilder + " 0x" + operandAddress.ReadByte().ToString("x");
                    break;

                case OperandType.InlineArg:
                    nameBuilder = nameBuilder + " 0x" + operandAddress.ReadUInt16().ToString("x");
                    break;

                case OperandType.InlineMethod:
                case OperandType.InlineType:
                    var token = operandAddress.ReadMetadataToken();

                    // Only the listed token kinds are resolved to a row's text; any other token
                    // kind leaves the line with no operand shown.
                    switch (token.TokenType)
                    {
                        case CecilCode.TokenType.TypeDef:
                            nameBuilder = nameBuilder + " " + module.TypeDefTable.GetRowByIndex(token.TableIndex);
                            break;

                        case CecilCode.TokenType.TypeRef:
                            nameBuilder = nameBuilder + " " + module.TypeRefTable.GetRowByIndex(token.TableIndex);
                            break;

                        case CecilCode.TokenType.MemberRef:
                            nameBuilder = nameBuilder + " " + module.MemberRefTable.GetRowByIndex(token.TableIndex);
                            break;

                        case CecilCode.TokenType.MethodSpec:
                            nameBuilder = nameBuilder + " " + module.MethodSpecTable.GetRowByIndex(token.TableIndex);
                            break;

                        case CecilCode.TokenType.Method:
                            nameBuilder = nameBuilder + " " + module.MethodDefTable.GetRowByIndex(token.TableIndex);
                            break;

                        case CecilCode.TokenType.TypeSpec:
                            nameBuilder = nameBuilder + " " + module.TypeSpecTable.GetRowByIndex(token.TableIndex);
                            break;
                    }
                    break;

                case OperandType.InlineString:
                    // The user string is fetched through the full token and escaped before it is
                    // wrapped in quotes.
                    nameBuilder = nameBuilder + " \"" + module.ReadUserString(operandAddress.ReadMetadataToken()).ToString().Escape() + "\"";
                    break;

                case OperandType.InlineField:
                case OperandType.InlineSig:
                case OperandType.InlineTok:
                    // These operands are shown as the raw token value in hex, not as resolved
                    // names.
                    nameBuilder = nameBuilder + " 0x" + operandAddress.ReadUInt32().ToString("x");
                    break;

                case OperandType.InlineNone:
                    break;

                default:
                    // An operand type not covered above throws instead of producing a line without
                    // its operand.
                    throw new NotSupportedException("Unknown instruction operand type: " + opCode.OperandType);
            }

            return nameBuilder;
        }

        /// <summary>
        /// Gives only the opcode name, because offsets and token names need the body and the
        /// module.
        /// </summary>
        public override string ToString()
        {
            return OpCode.Name;
        }
    }
}
