// Stand-in for MonoMod's MonoMod.Cil.ILCursor, built on Mono.Cecil and Harmony: a position between two
// instructions of an ILContext that finds patterns, inserts code and marks labels.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Utils;

namespace MonoMod.Cil
{
    public class ILCursor
    {
        private readonly ILContext context;
        private int index;
        // Labels on Next that code emitted here joins (MoveType.AfterLabel, MarkLabel); none after a plain move.
        private List<ILLabel> afterLabels = new List<ILLabel>();
        // After a match the cursor sits on it; the next search in that direction starts one further on.
        private bool onMatch;

        public ILCursor(ILContext context) { this.context = context; }

        public int Index
        {
            get => index;
            set => Goto(value, MoveType.Before);
        }

        private Instruction Next => index < context.Instrs.Count ? context.Instrs[index] : null;

        private void Goto(int at, MoveType moveType)
        {
            if (at < 0 || at > context.Instrs.Count)
                throw new ArgumentOutOfRangeException(nameof(Index), at, "outside the method body");
            index = at;
            onMatch = false;
            afterLabels = moveType == MoveType.AfterLabel
                ? context.Labels.Where(l => l.Target != null && l.Target == Next).ToList()
                : new List<ILLabel>();
        }

        public ILCursor GotoNext(params Func<Instruction, bool>[] predicates) => GotoNext(MoveType.Before, predicates);

        public ILCursor GotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            for (int i = index + (onMatch ? 1 : 0); i + predicates.Length <= context.Instrs.Count; i++)
                if (MatchesAt(i, predicates))
                    return Found(i, moveType, predicates.Length);
            throw new KeyNotFoundException("GotoNext: no match after index " + index);
        }

        public ILCursor GotoPrev(params Func<Instruction, bool>[] predicates) => GotoPrev(MoveType.Before, predicates);

        public ILCursor GotoPrev(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            for (int i = Math.Min(index - 1, context.Instrs.Count - predicates.Length); i >= 0; i--)
                if (MatchesAt(i, predicates))
                    return Found(i, moveType, predicates.Length);
            throw new KeyNotFoundException("GotoPrev: no match before index " + index);
        }

        private bool MatchesAt(int at, Func<Instruction, bool>[] predicates)
        {
            for (int k = 0; k < predicates.Length; k++)
                if (!predicates[k](context.Instrs[at + k]))
                    return false;
            return true;
        }

        private ILCursor Found(int at, MoveType moveType, int length)
        {
            Goto(moveType == MoveType.After ? at + length : at, moveType);
            onMatch = moveType != MoveType.After;
            return this;
        }

        public ILLabel DefineLabel() => context.DefineLabel();

        /// <summary>Marks a new label on Next; code emitted here next becomes its target.</summary>
        public ILLabel MarkLabel()
        {
            ILLabel label = DefineLabel();
            MarkLabel(label);
            return label;
        }

        public void MarkLabel(ILLabel label)
        {
            label.Target = Next;
            afterLabels.Add(label);
        }

        /// <summary>Code emitted here goes before the labels on Next, so branches to them skip it.</summary>
        public void MoveBeforeLabels() => afterLabels = new List<ILLabel>();

        public ILCursor Emit(OpCode opcode) => Insert(Instruction.Create(opcode));

        /// <summary>An int is a local's or an argument's number for those opcodes, else a constant.</summary>
        public ILCursor Emit(OpCode opcode, int value)
        {
            switch (opcode.OperandType)
            {
                case OperandType.ShortInlineVar:
                case OperandType.InlineVar:
                    return Raw(opcode, context.Body.Variables[value]);
                case OperandType.ShortInlineArg:
                case OperandType.InlineArg:
                    return Raw(opcode, !context.Method.HasThis ? context.Method.Parameters[value]
                        : value == 0 ? context.Body.ThisParameter : context.Method.Parameters[value - 1]);
                case OperandType.ShortInlineI:
                    return Raw(opcode, (sbyte)value);
                default:
                    return Raw(opcode, value);
            }
        }

        public ILCursor Emit(OpCode opcode, string value) => Raw(opcode, value);
        public ILCursor Emit(OpCode opcode, ILLabel label) => Raw(opcode, label);
        public ILCursor Emit(OpCode opcode, FieldInfo field) => Raw(opcode, CecilReflection.Import(context.Method.Module, field));
        public ILCursor Emit(OpCode opcode, MethodBase method) => Raw(opcode, CecilReflection.Import(context.Method.Module, method));

        /// <summary>Emits with the field or method of T named memberName as the operand.</summary>
        public ILCursor Emit<T>(OpCode opcode, string memberName)
        {
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            if (opcode.OperandType == OperandType.InlineField)
                return Emit(opcode, typeof(T).GetField(memberName, all) ?? throw new MissingFieldException(typeof(T).FullName, memberName));
            return Emit(opcode, (MethodBase)typeof(T).GetMethod(memberName, all) ?? throw new MissingMethodException(typeof(T).FullName, memberName));
        }

        /// <summary>Calls the delegate with the arguments on the stack, leaving its result.</summary>
        public void EmitDelegate<T>(T callback) where T : Delegate
        {
            Emit(OpCodes.Ldc_I4, DelegateCalls.Add(callback, out MethodInfo call));
            Emit(OpCodes.Call, call);
        }

        private ILCursor Raw(OpCode opcode, object operand)
        {
            Instruction instr = Instruction.Create(OpCodes.Nop);
            instr.OpCode = opcode;
            instr.Operand = operand;
            return Insert(instr);
        }

        private ILCursor Insert(Instruction instr)
        {
            context.Instrs.Insert(index, instr);
            foreach (ILLabel label in afterLabels)
                label.Target = instr;
            Goto(index + 1, MoveType.Before);
            return this;
        }
    }
}
