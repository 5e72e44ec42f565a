// Stand-in for MonoMod's MonoMod.Cil.ILPatternMatchingExt, built on Mono.Cecil and Harmony: tests one
// Cecil instruction for an opcode and operand (short and long forms alike).
using System;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Utils;

namespace MonoMod.Cil
{
    public static class ILPatternMatchingExt
    {
        public static bool MatchAdd(this Instruction instr) => instr.OpCode == OpCodes.Add;
        public static bool MatchSub(this Instruction instr) => instr.OpCode == OpCodes.Sub;
        public static bool MatchRet(this Instruction instr) => instr.OpCode == OpCodes.Ret;
        public static bool MatchLdnull(this Instruction instr) => instr.OpCode == OpCodes.Ldnull;
        public static bool MatchLdelemRef(this Instruction instr) => instr.OpCode == OpCodes.Ldelem_Ref;

        public static bool MatchLdarg(this Instruction instr, int value) =>
            Numbered(instr, value, OpCodes.Ldarg, OpCodes.Ldarg_S, OpCodes.Ldarg_0, OpCodes.Ldarg_1, OpCodes.Ldarg_2, OpCodes.Ldarg_3);
        public static bool MatchLdloc(this Instruction instr, int value) =>
            Numbered(instr, value, OpCodes.Ldloc, OpCodes.Ldloc_S, OpCodes.Ldloc_0, OpCodes.Ldloc_1, OpCodes.Ldloc_2, OpCodes.Ldloc_3);
        public static bool MatchStloc(this Instruction instr, int value) =>
            Numbered(instr, value, OpCodes.Stloc, OpCodes.Stloc_S, OpCodes.Stloc_0, OpCodes.Stloc_1, OpCodes.Stloc_2, OpCodes.Stloc_3);

        public static bool MatchLdcI4(this Instruction instr, int value)
        {
            OpCode op = instr.OpCode;
            if (op == OpCodes.Ldc_I4) return (int)instr.Operand == value;
            if (op == OpCodes.Ldc_I4_S) return (sbyte)instr.Operand == value;
            if (op == OpCodes.Ldc_I4_M1) return value == -1;
            return op.Code >= Code.Ldc_I4_0 && op.Code <= Code.Ldc_I4_8 && op.Code - Code.Ldc_I4_0 == value;
        }

        public static bool MatchLdstr(this Instruction instr, string value) =>
            instr.OpCode == OpCodes.Ldstr && (string)instr.Operand == value;

        public static bool MatchBrfalse(this Instruction instr, out ILLabel value)
        {
            value = (instr.OpCode == OpCodes.Brfalse || instr.OpCode == OpCodes.Brfalse_S) ? instr.Operand as ILLabel : null;
            return value != null;
        }

        public static bool MatchLdfld<T>(this Instruction instr, string name) => Field<T>(instr, OpCodes.Ldfld, name);
        public static bool MatchStfld<T>(this Instruction instr, string name) => Field<T>(instr, OpCodes.Stfld, name);
        public static bool MatchLdsfld<T>(this Instruction instr, string name) => Field<T>(instr, OpCodes.Ldsfld, name);

        public static bool MatchCall(this Instruction instr, MethodBase method) => instr.OpCode == OpCodes.Call && Is(instr, method);
        public static bool MatchCallvirt(this Instruction instr, MethodBase method) => instr.OpCode == OpCodes.Callvirt && Is(instr, method);
        public static bool MatchCallOrCallvirt(this Instruction instr, MethodBase method) =>
            (instr.OpCode == OpCodes.Call || instr.OpCode == OpCodes.Callvirt) && Is(instr, method);

        public static bool MatchCall<T>(this Instruction instr, string name) => instr.OpCode == OpCodes.Call && Is<T>(instr, name);
        public static bool MatchCallvirt<T>(this Instruction instr, string name) => instr.OpCode == OpCodes.Callvirt && Is<T>(instr, name);
        public static bool MatchCallOrCallvirt<T>(this Instruction instr, string name) =>
            (instr.OpCode == OpCodes.Call || instr.OpCode == OpCodes.Callvirt) && Is<T>(instr, name);

        public static bool MatchNewobj<T>(this Instruction instr) => instr.OpCode == OpCodes.Newobj && Is<T>(instr, ".ctor");

        private static bool Numbered(Instruction instr, int value, OpCode full, OpCode shortForm, params OpCode[] fixedForms)
        {
            int fixedAt = Array.IndexOf(fixedForms, instr.OpCode);
            if (fixedAt >= 0) return fixedAt == value;
            if (instr.OpCode != full && instr.OpCode != shortForm) return false;
            return instr.Operand is VariableDefinition v ? v.Index == value : CecilReflection.ArgIndex((ParameterDefinition)instr.Operand) == value;
        }

        private static bool Field<T>(Instruction instr, OpCode opcode, string name) =>
            instr.OpCode == opcode && instr.Operand is FieldReference f && f.Name == name && CecilReflection.Same(f.DeclaringType, typeof(T));

        /// <summary>The called method is declared on T itself (not inherited) and is named name.</summary>
        private static bool Is<T>(Instruction instr, string name) =>
            instr.Operand is MethodReference m && m.Name == name && CecilReflection.Same(m.DeclaringType, typeof(T));

        private static bool Is(Instruction instr, MethodBase method) =>
            method != null && instr.Operand is MethodReference m && m.Name == method.Name && CecilReflection.TryResolve(m) is MethodBase found
            && found.Module == method.Module && found.MetadataToken == method.MetadataToken && found.DeclaringType == method.DeclaringType
            && (!found.IsGenericMethod || found.GetGenericArguments().SequenceEqual(method.GetGenericArguments()));
    }
}
