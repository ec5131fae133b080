/*
 * Reads a method body in place from a CIL image, starting at the header that Address points to. It
 * decodes the header, the local variable signature, the instruction stream and the
 * exception-handler section. The size and layout members all branch on IsTiny, so both the
 * one-byte tiny header and the twelve-byte fat header go through the same properties. Enumeration
 * yields instructions from FirstInstructionAddress over CodeSizeInBytes bytes, and DumpAsText
 * labels each part of the body for a text dump.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.CecilCode;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;
using nCrunch.Common;

namespace nCrunch.Compiler.Cil.Methods
{
    public struct CilMethodBody : IEnumerable<CilInstruction>
    {
        public readonly CilAddress Address;
        public readonly CilModule Module;

        public CilMethodBody(CilAddress address, CilModule module)
        {
            Address = address;
            Module = module;
        }

        /// <summary>
        /// The two low bits of the first byte select the header format, and the value 2 means tiny.
        /// Example: a first byte of 0x1A gives 0x1A &amp; 3 = 2, so the header is tiny.
        /// </summary>
        public bool IsTiny => (Address.ReadByte() & 3) == 2;

        public bool InitLocals => (Address.ReadUInt16() & 0x10) != 0;

        public uint TotalBodySizeInBytes => GetMethodBodyEnd().Offset - Address.Offset;

        /// <summary>
        /// When a handler section exists it follows the code, so the body ends where that section
        /// ends. Otherwise the body ends after the header and the code. Example: a fat header with
        /// 20 code bytes and no handlers ends at Address + 32.
        /// </summary>
        private CilAddress GetMethodBodyEnd()
        {
            CilAddress bodyEnd;

            if (HasExceptionHandlers)
            {
                var exceptionHandlers = ExceptionHandlers;
                bodyEnd = exceptionHandlers.SectionAddress + exceptionHandlers.SizeInBytes;
            }
            else
                bodyEnd = Address + (HeaderSizeInBytes + CodeSizeInBytes);

            return bodyEnd;
        }

        /// <summary>
        /// Tiny headers have no max-stack field, so the fixed value 8 is returned for them.
        /// </summary>
        public ushort MaxStack => IsTiny ? (ushort)8 : (Address + 2).ReadUInt16();

        public uint CodeSizeInBytes
        {
            get
            {
                // A tiny header keeps the code size in the upper six bits of its byte, e.g. 0x1A
                // >> 2 = 6 bytes. A fat header stores it as a 32-bit value at offset 4.
                if (IsTiny)
                    return (uint)(Address.ReadByte() >> 2);
                return (Address + 4).ReadUInt32();
            }
        }

        public void DumpAsText(CilTextDumpOperation dumpOperation, string methodName)
        {
            try
            {
                // The whole body range is declared first and the finer ranges afterwards. Any
                // exception is swallowed, so a dump can stop partway and keep only the ranges
                // declared up to that point.
                dumpOperation.DeclareDataRange(Address, GetMethodBodyEnd().Offset - Address.Offset, "Body of method " + methodName, true);
                dumpOperation.DeclareDataRange(Address, HeaderSizeInBytes, "Method header", false);

                foreach (var instruction in this)
                    dumpOperation.DeclareDataRange(instruction.Address, instruction.SizeInBytes, instruction.ToString(Module, this), false);

                if (!IsTiny)
                {
                    dumpOperation.DeclareDataRange(Address, 2, "Flags/Size", false);
                    dumpOperation.DeclareDataRange(Address + 2, 2, "Max Stack", false);
                    dumpOperation.DeclareDataRange(Address + 4, 4, "Code Size", false);
                    var localVariableSignatureToken = (Address + 8).ReadMetadataToken();
                    dumpOperation.DeclareDataRange(Address + 8, 4, string.Format("Local variable signature token: {0}:{1}", localVariableSignatureToken.TokenType, localVariableSignatureToken.TableIndex), false);
                }

                if (Variables != null)
                {
                    foreach (var variable in Variables.Value)
                        dumpOperation.DeclareDataRange(variable.Address, variable.SizeInBytes, string.Format("Variable from method '{0}' {1}", methodName, variable), true);
                }

                if (HasExceptionHandlers)
                {
                    dumpOperation.DeclareDataRange(ExceptionHandlers.SectionAddress, ExceptionHandlers.SizeInBytes, "Exception handlers", false);

                    foreach (var handler in ExceptionHandlers)
                        dumpOperation.DeclareDataRange(handler.Address, handler.SizeInBytes, string.Format("Handler @TryOffset:{0}", handler.TryOffset), false);
                }
            }
            catch //rather fragile algorithm
            {
            }
        }

        /// <summary>
        /// A tiny header is 1 byte. A fat header is 12 bytes: flags/size 2, max stack 2, code size
        /// 4 and local signature token 4.
        /// </summary>
        public uint HeaderSizeInBytes => IsTiny ? 1u : 12u;
        public CilAddress FirstInstructionAddress => Address + HeaderSizeInBytes;

        public uint LocalVariableToken => (Address + 8).ReadUInt32();

        /// <summary>
        /// Returns null for tiny headers, which have no locals field, and for a token whose table
        /// index is 0.
        /// </summary>
        public CilMethodVariablesSignature? Variables
        {
            get
            {
                if (IsTiny)
                    return null;

                var localVariablesToken = (Address + 8).ReadMetadataToken();
                if (localVariablesToken.TableIndex == 0)
                    return null;

                return Module.SignatureTable.GetRowByIndex(localVariablesToken.TableIndex);
            }
        }

        public CilInstructionEnumerator GetEnumerator()
        {
            return new CilInstructionEnumerator(FirstInstructionAddress, CodeSizeInBytes);
        }

        /// <summary>
        /// Both explicit interface paths call EnforceBoxingRestriction before returning. They can
        /// only be reached by using the struct as an interface, which boxes it. A foreach over the
        /// struct binds to the public GetEnumerator instead.
        /// </summary>
        IEnumerator<CilInstruction> IEnumerable<CilInstruction>.GetEnumerator()
        {
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return GetEnumerator();
        }

        /// <summary>
        /// Tiny headers never have extra sections. In a fat header, bit 0x8 of the flags word marks
        /// data sections after the code.
        /// </summary>
        public bool HasExceptionHandlers => !IsTiny && (Address.ReadUInt16() & 0x8) != 0;

        public CilExceptionHandlers ExceptionHandlers
        {
            get
            {
                if (!HasExceptionHandlers)
                    throw new NotSupportedException("Method does not have exception handlers");

                // The handler section starts after the 12-byte header and the code, rounded up to
                // a 4-byte boundary. Example: a code size of 13 aligns to 16, so the section
                // starts at Address + 28.
                return new CilExceptionHandlers(Address + 12 + CodeSizeInBytes.AlignToMultipleOf4());
            }
        }
    }
}
