/*
 * Gathers one method's exception clauses and writes them as the section that follows its code.
 * Tiny form is used when every clause fits and the section is short enough; otherwise fat form is
 * used. The array is reused across methods through Reset.
 */
using System;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Manipulation
{
    public class CilReusableExceptionHandlerBuffer
    {
        public CilAdjustedExceptionHandler[] _handlers = new CilAdjustedExceptionHandler[32];
        private int _count;

        public void AddHandler(CilAdjustedExceptionHandler handler)
        {
            if (_count >= _handlers.Length)
                Array.Resize(ref _handlers, _handlers.Length * 2);

            _handlers[_count] = handler;
            _count++;
        }

        public void Reset()
        {
            _count = 0;
        }

        private bool isTiny()
        {
            // Tiny sections store their size in one byte, so 4 header bytes plus 12 per clause
            // must stay under 256. That allows at most 20 clauses (244 bytes).
            if (_count * 12 + 4 >= 0x100)
                return false;

            for (int i = 0; i < _count; i++)
            {
                if (!_handlers[i].IsTiny)
                    return false;
            }

            return true;
        }

        public bool HasHandlers => _count > 0;

        public void WriteHandlers(CilManipulationBuffer methodBodyBuffer)
        {
            if (isTiny())
            {
                // Section kind 0x01 marks an exception-handling table, followed by a size byte and
                // two zero bytes.
                methodBodyBuffer.WriteByte(0x01);
                methodBodyBuffer.WriteByte((byte) (_count * 12 + 4));
                methodBodyBuffer.WriteUInt16(0);

                for (int i = 0; i < _count; i++)
                    _handlers[i].WriteInTinyForm(methodBodyBuffer);
            }
            else
            {
                // 0x40 adds the fat flag; the size then takes 24 bits and each clause takes 24
                // bytes.
                methodBodyBuffer.WriteByte(0x40 | 0x01);
                methodBodyBuffer.WriteUInt24((uint)(_count * 24 + 4));

                for (int i = 0; i < _count; i++)
                    _handlers[i].WriteInFatForm(methodBodyBuffer);
            }

            methodBodyBuffer.AlignToMultipleOf4();
        }
    }
}
