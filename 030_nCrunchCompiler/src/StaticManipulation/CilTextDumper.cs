/*
 * Renders a loaded CIL assembly as indented plain text into a StringBuilder, covering its types,
 * fields, methods, instructions and exception handlers. EnumerateAssembly walks each type and its
 * members and hands each method that has a body to enumerateInstructions. That method prints
 * locals, then instructions tagged with source file and line, then exception handlers through
 * enumerateExceptionHandlers, then any custom debug metadata from legacy symbols. getAddressSuffix
 * appends each item's file offset only while a debugger is attached, so outside a debugger the
 * same assembly dumps without addresses.
 */
using System;
using System.Diagnostics;
using System.Text;
using nCrunch.Common;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Symbols;
using nCrunch.Compiler.Cil.Symbols.Legacy;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.StaticManipulation
{
    public static class CilTextDumper
    {
        public static void EnumerateAssembly(CilAssembly assembly, StringBuilder output)
        {
            try
            {
                foreach (var type in assembly.Types)
                {
                    output.AppendLine("=========================");
                    // A type with an empty namespace is printed by its bare name, so no leading
                    // dot appears.
                    if (type.Namespace.ToString().Length == 0)
                        output.AppendLine(type.Name.ToString() + getAddressSuffix(type.RowAddress));
                    else
                        output.AppendLine(type.Namespace.ToString() + "." + type.Name.ToString() + getAddressSuffix(type.RowAddress));

                    output.AppendLine("  Attributes:");
                    foreach (var customAttribute in type.CustomAttributes)
                    {
                        output.AppendLine("    " + customAttribute);
                    }

                    output.AppendLine("  Fields:");
                    foreach (var field in type.Fields)
                    {
                        output.AppendLine("    " + field + getAddressSuffix(field.RowAddress));
                    }
                    output.AppendLine("  Methods:");
                    foreach (var method in type.Methods)
                    {
                        output.AppendLine("    ---------------------");

                        var methodDeclaration = method.ToString();
                        output.AppendLine("    " + methodDeclaration + getAddressSuffix(method.RowAddress));

                        output.AppendLine("    Attributes:");
                        foreach (var customAttribute in type.CustomAttributes)
                        {
                            output.AppendLine("        " + customAttribute);
                        }

                        // Methods without a body stop after the header and attributes, because
                        // enumerateInstructions reads method.Body.
                        if (!method.HasBody)
                            continue;

                        enumerateInstructions(assembly, output, method);
                    }

                }
            }
            catch
            {
                // On any failure the text gathered so far is written to the console before the
                // exception is rethrown with its original stack, so the dump shows how far
                // enumeration got.
                Console.Write(output);
                throw;
            }
        }

        /// <summary>
        /// Returns a hex offset suffix when a debugger is attached and an empty string otherwise,
        /// so addresses appear only in debug sessions.
        /// </summary>
        private static string getAddressSuffix(CilAddress address)
        {
            if (!Debugger.IsAttached)
                return "";

            return "           @ 0x" + address.Offset.ToString("X");
        }

        private static void enumerateInstructions(CilAssembly assembly, StringBuilder output, CilMethodDefinition method)
        {
            if (method.Body.Variables.HasValue)
            {
                output.AppendLine("    Variables:");
                foreach (var variable in method.Body.Variables.Value)
                {
                    output.AppendLine("        " + variable);
                }
            }

            output.AppendLine("    Instructions:");
            var methodBody = method.Body;

            // The sequence point index may be null, in which case no source ranges are printed;
            // the handler turns document ids into names.
            var sequencePointIndex = method.IndexSequencePoints();
            var sequencePointHandler = assembly.Module.SequencePointHandler;
            var baseOffset = method.Body.FirstInstructionAddress;
            foreach (var instruction in methodBody)
            {
                var sourceRange = String.Empty;
                if (sequencePointIndex != null)
                {
                    // Sequence points are looked up by offset relative to the body's first
                    // instruction, not by file offset: an instruction at 0x2050 in a body starting
                    // at 0x2048 is looked up at 8.
                    var sequencePoint = sequencePointIndex.GetSequencePoint(instruction.Address.Offset - baseOffset.Offset);
                    // A start line of zero or less yields no source range for the instruction.
                    if (sequencePoint.StartLine > 0)
                    {
                        sourceRange = sequencePoint.StartLine > 0 ? "   " + sequencePointHandler.ReadDocumentName(sequencePoint.DocumentId) + " line:" + sequencePoint.StartLine : "";
                    }
                }

                var instructionString = "        " + instruction.ToString(assembly.Module, methodBody) + getAddressSuffix(instruction.Address);
                // The pad count is max(5, 85 - length), which lines source ranges up at a fixed
                // column: a 60-character instruction string gets 25, while a 90-character one
                // still gets 5 so the range stays separated.
                output.AppendLine(instructionString + " ".Duplicate(Math.Max(5, 85 - instructionString.Length)) + sourceRange);
            }

            if (method.Body.HasExceptionHandlers)
            {
                output.AppendLine("    Exception Handlers:");
                enumerateExceptionHandlers(method.Body, output);
            }                

            // Custom debug metadata is printed only when the module's symbols come from the legacy
            // data source, whose functions are keyed by method table row index; other symbol
            // sources are skipped.
            var symbolsDataSource = assembly.Module.SymbolsDataSource as CilLegacySymbolsDataSource;
            if (symbolsDataSource != null)
            {
                if (symbolsDataSource.FunctionsByMethodTableIndex.TryGetValue(method.TableRowIndex, out var pdbFunction))
                {
                    output.AppendLine("    Custom Debug Metadata:");
                    foreach (var customMetadataSet in pdbFunction.CustomMetadataSets)
                    {
                        foreach (var customMetadata in customMetadataSet)
                        {
                            output.AppendLine("        " + customMetadata.Kind + " (size " + customMetadata.SizeInBytes + ")");
                            output.Append("        ");
                            var address = customMetadata.Address;
                            // Each metadata blob is printed as SizeInBytes hex bytes separated by
                            // spaces, read by advancing from its start address.
                            for (var i = 0; i < customMetadata.SizeInBytes; i++)
                                output.Append(address.ReadByteAndAdvance().ToHex() + " ");
                            output.AppendLine();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Prints each handler's flags, fat flag, and try and handler ranges in hex, then at most
        /// one clause-specific line chosen by the flags.
        /// </summary>
        private static void enumerateExceptionHandlers(CilMethodBody body, StringBuilder output)
        {
            foreach (var handler in body.ExceptionHandlers)
            {
                output.AppendLine("      " + handler.Flags + getAddressSuffix(handler.Address));
                output.AppendLine("              IsFat: " + handler.IsFat);
                output.AppendLine("              TryOffset: 0x" + handler.TryOffset.ToString("X"));
                output.AppendLine("              TryLength: 0x" + handler.TryLength.ToString("X"));
                output.AppendLine("              HandlerOffset: 0x" + handler.HandlerOffset.ToString("X"));
                output.AppendLine("              HandlerLength: 0x" + handler.HandlerLength.ToString("X"));

                if (handler.Flags == CilExceptionHandlerType.ExceptionClause)
                    output.AppendLine("          CatchType: 0x" + handler.ClassToken);
                else if (handler.Flags == CilExceptionHandlerType.FaultClause)
                {
                }
                else if (handler.Flags == CilExceptionHandlerType.FilterClause || handler.Flags == CilExceptionHandlerType.FinallyClause)
                    output.AppendLine("          FilterOffset: 0x" + handler.FilterOffset.ToString("X"));
            }
        }
    }
}
