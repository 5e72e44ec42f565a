// Stand-in for MonoMod's MonoMod.RuntimeDetour.ILHook, built on Mono.Cecil and Harmony: reads the method's
// body with Cecil, runs every manipulator hooked on it in order, and puts the result in place with a
// Harmony transpiler. Adding or disposing a hook rebuilds the method from its original body.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using MonoMod.Cil;
using MonoMod.Utils;
using HarmonyLib;
using Emit = System.Reflection.Emit;

namespace MonoMod.RuntimeDetour
{
    public class ILHook : IDisposable
    {
        private static readonly Dictionary<MethodBase, List<ILContext.Manipulator>> hooks = new Dictionary<MethodBase, List<ILContext.Manipulator>>();
        private static readonly Dictionary<MethodBase, ILContext> applied = new Dictionary<MethodBase, ILContext>();
        private readonly MethodBase method;
        private readonly ILContext.Manipulator manipulator;

        /// <summary>Applies the manipulator now, on top of the hooks already on the method.</summary>
        public ILHook(MethodBase method, ILContext.Manipulator manipulator)
        {
            this.method = method ?? throw new ArgumentNullException(nameof(method));
            this.manipulator = manipulator ?? throw new ArgumentNullException(nameof(manipulator));
            lock (hooks)
            {
                if (!hooks.TryGetValue(method, out List<ILContext.Manipulator> list))
                    hooks[method] = list = new List<ILContext.Manipulator>();
                list.Add(manipulator);
                try { Apply(method, list); }
                catch
                {
                    // A manipulator that fails leaves the method as the other hooks made it.
                    list.Remove(manipulator);
                    if (!applied.ContainsKey(method) && list.Count > 0)
                        Apply(method, list);
                    throw;
                }
            }
        }

        /// <summary>Takes this manipulator out; the method runs with the others only.</summary>
        public void Dispose()
        {
            lock (hooks)
                if (hooks.TryGetValue(method, out List<ILContext.Manipulator> list) && list.Remove(manipulator))
                    Apply(method, list);
        }

        private static void Apply(MethodBase method, List<ILContext.Manipulator> list)
        {
            ILContext context = null;
            if (list.Count > 0)
            {
                if (string.IsNullOrEmpty(method.Module.Assembly.Location))
                    throw new NotSupportedException("ILHook needs the assembly file of " + method);
                CecilReflection.UseAssembly(method.Module.Assembly);
                ModuleDefinition module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(method.Module.Assembly.Location)));
                var definition = (MethodDefinition)module.LookupToken(method.MetadataToken);
                // MonoMod's ILHook also rebuilds methods that have try, catch or finally blocks,
                // but this stub refuses any method with exception handlers, so such a hook throws
                // here.
                if (definition.Body.HasExceptionHandlers)
                    throw new NotSupportedException("ILHook on a method with exception handlers: " + method);
                context = new ILContext(definition);
                foreach (ILContext.Manipulator manipulator in list)
                    manipulator(context);
            }
            Patch(method, context);
        }

        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.ILHook");
        private static readonly MethodInfo transpiler = typeof(ILHook).GetMethod(nameof(Transpiler), BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly Dictionary<string, Emit.OpCode> opcodes = typeof(Emit.OpCodes).GetFields()
            .Select(f => (Emit.OpCode)f.GetValue(null)).ToDictionary(o => o.Name);

        private static void Patch(MethodBase method, ILContext context)
        {
            if (applied.Remove(method))
                harmony.Unpatch(method, transpiler);
            if (context == null)
                return;
            applied[method] = context;
            try { harmony.Patch(method, transpiler: new HarmonyMethod(transpiler)); }
            catch { applied.Remove(method); throw; }
        }

        /// <summary>Replaces the method's code with the manipulated Cecil body. The original locals keep
        /// their numbers (Harmony declares them first, in order); locals a manipulator added are declared here.</summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, Emit.ILGenerator generator, MethodBase original)
        {
            ILContext context = applied[original];
            Collection<Instruction> instrs = context.Instrs;
            Dictionary<int, Emit.LocalBuilder> locals = instructions.Select(i => i.operand).OfType<Emit.LocalBuilder>()
                .GroupBy(l => l.LocalIndex).ToDictionary(g => g.Key, g => g.First());
            int originalLocals = original.GetMethodBody().LocalVariables.Count;
            var labels = new Dictionary<Instruction, Emit.Label>();
            Emit.Label LabelOf(object target)
            {
                Instruction at = target as Instruction ?? ((ILLabel)target).Target
                    ?? throw new InvalidOperationException("ILHook: a branch to a label that was never marked in " + original);
                if (!labels.TryGetValue(at, out Emit.Label label))
                    labels[at] = label = generator.DefineLabel();
                return label;
            }
            Emit.LocalBuilder Local(VariableDefinition v)
            {
                if (!locals.TryGetValue(v.Index, out Emit.LocalBuilder local))
                {
                    // MonoMod's ILHook redeclares every local of the body, but this stub reuses
                    // only locals that appear as operands in the original instructions and throws
                    // for an original local that no instruction names.
                    if (v.Index < originalLocals)
                        throw new NotSupportedException("ILHook: local " + v.Index + " of " + original + " is never addressed in its own code");
                    locals[v.Index] = local = generator.DeclareLocal(CecilReflection.ResolveType(v.VariableType));
                }
                return local;
            }

            var result = new List<CodeInstruction>();
            foreach (Instruction instr in instrs)
            {
                string name = instr.OpCode.Name;
                object operand = instr.Operand;
                switch (operand)
                {
                    case ILLabel _:
                    case Instruction _:
                        name = name.EndsWith(".s") ? name.Substring(0, name.Length - 2) : name;
                        operand = LabelOf(operand);
                        break;
                    case ILLabel[] table:
                        operand = table.Select(LabelOf).ToArray();
                        break;
                    case VariableDefinition v:
                        name = name.EndsWith(".s") ? name.Substring(0, name.Length - 2) : name;
                        operand = Local(v);
                        break;
                    case ParameterDefinition p:
                        int arg = CecilReflection.ArgIndex(p);
                        name = name.EndsWith(".s") ? name : name + ".s";
                        if (name == "ldarg.s" && arg <= 3) { name = "ldarg." + arg; operand = null; }
                        else operand = (byte)arg;
                        break;
                    case sbyte small:
                        name = "ldc.i4";
                        operand = (int)small;
                        break;
                    case MemberReference member:
                        operand = CecilReflection.Resolve(member);
                        break;
                }
                result.Add(new CodeInstruction(opcodes[name], operand));
            }
            for (int i = 0; i < instrs.Count; i++)
                if (labels.TryGetValue(instrs[i], out Emit.Label label))
                    result[i].labels.Add(label);
            return result;
        }
    }
}
