// Stand-in for MonoMod's MonoMod.Cil (ILContext, ILLabel, MoveType), built on Mono.Cecil and Harmony:
// an editable view of a method body whose branch targets are ILLabels.
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;

namespace MonoMod.Cil
{
    public enum MoveType { Before, After, AfterLabel }

    /// <summary>A branch target; it follows its instruction while code is inserted around it.</summary>
    public class ILLabel
    {
        internal Instruction Target;
        internal ILLabel(Instruction target) { Target = target; }
    }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        public MethodDefinition Method { get; }
        public MethodBody Body => Method.Body;
        public Collection<Instruction> Instrs => Body.Instructions;
        internal readonly List<ILLabel> Labels = new List<ILLabel>();

        /// <summary>Every branch operand (an instruction, or a switch table) becomes an ILLabel.</summary>
        public ILContext(MethodDefinition method)
        {
            Method = method;
            var byTarget = new Dictionary<Instruction, ILLabel>();
            ILLabel LabelOf(Instruction target)
            {
                if (!byTarget.TryGetValue(target, out ILLabel label))
                    byTarget[target] = label = DefineLabel(target);
                return label;
            }
            foreach (Instruction instr in Instrs)
            {
                if (instr.Operand is Instruction target)
                    instr.Operand = LabelOf(target);
                else if (instr.Operand is Instruction[] targets)
                    instr.Operand = System.Array.ConvertAll(targets, LabelOf);
            }
        }

        internal ILLabel DefineLabel(Instruction target = null)
        {
            var label = new ILLabel(target);
            Labels.Add(label);
            return label;
        }
    }
}
