// The opcode enumerations and the metadata attribute flags of the package serve the Cil library as
// they are; these aliases give every file of the assembly their plain names.
global using Code = Mono.Cecil.Cil.Code;
global using OperandType = Mono.Cecil.Cil.OperandType;
global using FlowControl = Mono.Cecil.Cil.FlowControl;
global using MethodAttributes = Mono.Cecil.MethodAttributes;
global using TypeAttributes = Mono.Cecil.TypeAttributes;
global using FieldAttributes = Mono.Cecil.FieldAttributes;
global using ParamAttributes = Mono.Cecil.ParameterAttributes;
global using CecilCode = nCrunch.Compiler.Cil.CecilCode;
