// Stand-in for MonoMod's IL hooks (MonoMod.Cil, HookGen's endpoint manager): an IL manipulator
// runs on the target's instructions as a Harmony transpiler. Instructions are shown to it as a
// Mono.Cecil method body whose member operands stay reflection objects; what it emits is turned
// back into Harmony instructions, an emitted delegate into CodeInstruction.CallClosure.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using CecilOpCode = Mono.Cecil.Cil.OpCode;
using CecilOpCodes = Mono.Cecil.Cil.OpCodes;
using MethodBody = Mono.Cecil.Cil.MethodBody;

namespace MonoMod.Cil
{
    public enum MoveType { Before, AfterLabel, After }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);
        private static readonly ModuleDefinition module = ModuleDefinition.CreateModule("MonoMod.ILContext", ModuleKind.Dll);

        internal ILContext(MethodBase original)
        {
            // The definition has a void return and no parameters, and its ExceptionHandlers stay
            // empty. Only the original's locals are copied, in index order, so each
            // VariableDefinition index equals the matching LocalBuilder.LocalIndex. MonoMod shows
            // the full method body.
            Method = new MethodDefinition(original.Name, Mono.Cecil.MethodAttributes.Public, module.TypeSystem.Void);
            foreach (LocalVariableInfo local in original.GetMethodBody().LocalVariables.OrderBy(l => l.LocalIndex))
                Body.Variables.Add(new VariableDefinition(module.ImportReference(local.LocalType)));
        }

        public MethodDefinition Method { get; }
        public MethodBody Body => Method.Body;
        public Mono.Collections.Generic.Collection<Instruction> Instrs => Body.Instructions;
    }

    /// <summary>The operand of an emitted delegate call.</summary>
    internal sealed class DelegateCall
    {
        internal Func<CodeInstruction> Create;
    }

    public class ILCursor
    {
        public ILCursor(ILContext context) { Context = context; }
        public ILContext Context { get; }
        public int Index { get; set; }
        public Instruction Next => Index < Context.Instrs.Count ? Context.Instrs[Index] : null;

        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            var instrs = Context.Instrs;
            for (int start = Index; start + predicates.Length <= instrs.Count; start++)
            {
                int matched = 0;
                while (matched < predicates.Length && predicates[matched](instrs[start + matched])) matched++;
                if (matched < predicates.Length) continue;
                // AfterLabel is treated like Before here. Branches into the match keep their old
                // target, while MonoMod moves them to the instructions emitted there.
                Index = moveType == MoveType.After ? start + predicates.Length : start;
                return true;
            }
            return false;
        }

        private ILCursor Insert(CecilOpCode opcode, object operand)
        {
            Instruction instruction = Instruction.Create(CecilOpCodes.Nop);
            instruction.OpCode = opcode;
            instruction.Operand = operand;
            Context.Instrs.Insert(Index++, instruction);
            return this;
        }

        public ILCursor Emit(CecilOpCode opcode) => Insert(opcode, null);
        public ILCursor Emit(CecilOpCode opcode, VariableDefinition variable) => Insert(opcode, variable);
        public ILCursor Emit(CecilOpCode opcode, object operand) => Insert(opcode, operand);

        public int EmitDelegate<T>(T cb) where T : Delegate
        {
            Insert(CecilOpCodes.Call, new DelegateCall { Create = () => CodeInstruction.CallClosure(cb) });
            return Index - 1;
        }
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchLdfld<T>(this Instruction instr, string name) =>
            instr.OpCode == CecilOpCodes.Ldfld && instr.Operand is FieldInfo field && field.DeclaringType == typeof(T) && field.Name == name;

        public static bool MatchNewobj<T>(this Instruction instr) =>
            instr.OpCode == CecilOpCodes.Newobj && instr.Operand is ConstructorInfo ctor && ctor.DeclaringType == typeof(T);

        public static bool MatchCall<T>(this Instruction instr, string name) =>
            instr.OpCode == CecilOpCodes.Call && instr.Operand is MethodBase method && method.DeclaringType == typeof(T) && method.Name == name;

        public static bool MatchLdloc(this Instruction instr, out int value)
        {
            value = -1;
            CecilOpCode op = instr.OpCode;
            if (op == CecilOpCodes.Ldloc_0) value = 0;
            else if (op == CecilOpCodes.Ldloc_1) value = 1;
            else if (op == CecilOpCodes.Ldloc_2) value = 2;
            else if (op == CecilOpCodes.Ldloc_3) value = 3;
            else if ((op == CecilOpCodes.Ldloc_S || op == CecilOpCodes.Ldloc) && instr.Operand is VariableDefinition variable) value = variable.Index;
            return value >= 0;
        }
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    /// <summary>Keeps the IL manipulators of each hooked method and re-applies them as one Harmony
    /// transpiler whenever one is added or removed.</summary>
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.HookGen");
        private static readonly Dictionary<MethodBase, List<ILContext.Manipulator>> manipulators = new Dictionary<MethodBase, List<ILContext.Manipulator>>();
        private static readonly Dictionary<short, System.Reflection.Emit.OpCode> toReflection = typeof(System.Reflection.Emit.OpCodes)
            .GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => (System.Reflection.Emit.OpCode)f.GetValue(null)).ToDictionary(o => o.Value);
        private static readonly Dictionary<short, CecilOpCode> toCecil = typeof(CecilOpCodes)
            .GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => (CecilOpCode)f.GetValue(null)).ToDictionary(o => o.Value);

        public static void Modify(MethodBase method, Delegate callback) => Change(method, (ILContext.Manipulator)callback, true);
        public static void Unmodify(MethodBase method, Delegate callback) => Change(method, (ILContext.Manipulator)callback, false);

        private static void Change(MethodBase method, ILContext.Manipulator manipulator, bool add)
        {
            if (!manipulators.TryGetValue(method, out var list)) manipulators[method] = list = new List<ILContext.Manipulator>();
            if (add) list.Add(manipulator); else list.Remove(manipulator);
            harmony.Unpatch(method, HarmonyPatchType.Transpiler, harmony.Id);
            if (list.Count > 0)
            {
                try { harmony.Patch(method, transpiler: new HarmonyMethod(typeof(HookEndpointManager), nameof(Transpile))); }
                catch { list.Remove(manipulator); throw; }
            }
        }

        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase original)
        {
            var il = new ILContext(original);
            var source = new Dictionary<Instruction, CodeInstruction>();
            var targets = new Dictionary<Label, Instruction>();
            var locals = new Dictionary<int, LocalBuilder>();
            List<CodeInstruction> input = instructions.ToList();
            foreach (CodeInstruction code in input)
            {
                Instruction instruction = Instruction.Create(CecilOpCodes.Nop);
                instruction.OpCode = toCecil[code.opcode.Value];
                instruction.Operand = code.operand is LocalBuilder local ? il.Body.Variables[local.LocalIndex] : code.operand;
                if (code.operand is LocalBuilder builder) locals[builder.LocalIndex] = builder;
                foreach (Label label in code.labels) targets[label] = instruction;
                source[instruction] = code;
                il.Instrs.Add(instruction);
            }
            foreach (Instruction instruction in il.Instrs)
            {
                if (instruction.Operand is Label label) instruction.Operand = targets[label];
                else if (instruction.Operand is Label[] labels) instruction.Operand = labels.Select(l => targets[l]).ToArray();
            }

            foreach (ILContext.Manipulator manipulator in manipulators[original].ToArray()) manipulator(il);

            var labelOf = new Dictionary<Instruction, Label>();
            Label LabelOf(Instruction target)
            {
                if (labelOf.TryGetValue(target, out Label known)) return known;
                Label label = source.TryGetValue(target, out CodeInstruction original) && original.labels.Count > 0 ? original.labels[0] : generator.DefineLabel();
                if (!source.ContainsKey(target) || !source[target].labels.Contains(label)) pendingLabels.Add((target, label));
                return labelOf[target] = label;
            }
            pendingLabels.Clear();
            var output = new List<(Instruction, CodeInstruction)>();
            foreach (Instruction instruction in il.Instrs)
            {
                CodeInstruction code;
                if (instruction.Operand is DelegateCall call) code = call.Create();
                else
                {
                    code = source.TryGetValue(instruction, out CodeInstruction kept) ? kept : new CodeInstruction(System.Reflection.Emit.OpCodes.Nop);
                    code.opcode = toReflection[instruction.OpCode.Value];
                    code.operand = instruction.Operand switch
                    {
                        Instruction target => LabelOf(target),
                        Instruction[] many => many.Select(LabelOf).ToArray(),
                        VariableDefinition variable => LocalOperand(variable.Index, ref code, locals),
                        _ => instruction.Operand,
                    };
                }
                output.Add((instruction, code));
            }
            foreach (var (target, label) in pendingLabels)
                output.First(o => o.Item1 == target).Item2.labels.Add(label);
            return output.Select(o => o.Item2);
        }

        private static readonly List<(Instruction, Label)> pendingLabels = new List<(Instruction, Label)>();

        private static object LocalOperand(int index, ref CodeInstruction code, Dictionary<int, LocalBuilder> locals)
        {
            if (locals.TryGetValue(index, out LocalBuilder builder)) return builder;
            bool load = code.opcode == System.Reflection.Emit.OpCodes.Ldloc || code.opcode == System.Reflection.Emit.OpCodes.Ldloc_S;
            bool store = code.opcode == System.Reflection.Emit.OpCodes.Stloc || code.opcode == System.Reflection.Emit.OpCodes.Stloc_S;
            // Locals that have no LocalBuilder among the original operands can only be reached
            // through the short ldloc or stloc forms 0 to 3, and any other use throws. Variables a
            // manipulator adds are never declared, whereas MonoMod declares them.
            if (index > 3 || !load && !store) throw new InvalidOperationException("IL hook stand-in: local " + index + " is not reachable");
            code.opcode = load
                ? new[] { System.Reflection.Emit.OpCodes.Ldloc_0, System.Reflection.Emit.OpCodes.Ldloc_1, System.Reflection.Emit.OpCodes.Ldloc_2, System.Reflection.Emit.OpCodes.Ldloc_3 }[index]
                : new[] { System.Reflection.Emit.OpCodes.Stloc_0, System.Reflection.Emit.OpCodes.Stloc_1, System.Reflection.Emit.OpCodes.Stloc_2, System.Reflection.Emit.OpCodes.Stloc_3 }[index];
            return null;
        }
    }
}
