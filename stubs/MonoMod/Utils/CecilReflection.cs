// Stand-in for part of MonoMod's MonoMod.Utils (Cecil <-> reflection), built on Mono.Cecil and Harmony:
// imports reflection members into a Cecil module and resolves Cecil references to the live members.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mono.Cecil;

namespace MonoMod.Utils
{
    internal static class CecilReflection
    {
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
            | BindingFlags.Static | BindingFlags.DeclaredOnly;
        // References made by Import, and those resolved once, map to their live member.
        private static readonly Dictionary<MemberReference, MemberInfo> known = new Dictionary<MemberReference, MemberInfo>();
        private static readonly Dictionary<string, Assembly> assemblies = new Dictionary<string, Assembly>();

        /// <summary>The hooked method's own assembly wins over any other copy of the same name.</summary>
        internal static void UseAssembly(Assembly assembly) => assemblies[assembly.GetName().Name] = assembly;

        internal static MemberReference Import(ModuleDefinition module, MemberInfo member)
        {
            MemberReference reference = member switch
            {
                Type t => module.ImportReference(t),
                FieldInfo f => module.ImportReference(f),
                MethodBase m => module.ImportReference(m),
                _ => throw new NotSupportedException(member.ToString())
            };
            known[reference] = member;
            return reference;
        }

        internal static int ArgIndex(ParameterDefinition p) => p.Index + (p.Method.HasThis ? 1 : 0);

        internal static MemberInfo TryResolve(MemberReference reference)
        {
            try { return Resolve(reference); }
            catch (Exception) { return null; }
        }

        internal static MemberInfo Resolve(MemberReference reference)
        {
            if (known.TryGetValue(reference, out MemberInfo member))
                return member;
            member = reference switch
            {
                TypeReference t => ResolveType(t),
                FieldReference f => ResolveType(f.DeclaringType).GetField(f.Name, All) ?? throw new MissingFieldException(f.FullName),
                MethodReference m => ResolveMethod(m),
                _ => throw new NotSupportedException(reference.FullName)
            };
            return known[reference] = member;
        }

        internal static Type ResolveType(TypeReference type)
        {
            switch (type)
            {
                case GenericInstanceType g:
                    return ResolveType(g.ElementType).MakeGenericType(g.GenericArguments.Select(ResolveType).ToArray());
                case ArrayType a:
                    return a.IsVector ? ResolveType(a.ElementType).MakeArrayType() : ResolveType(a.ElementType).MakeArrayType(a.Rank);
                case ByReferenceType b:
                    return ResolveType(b.ElementType).MakeByRefType();
                case PointerType p:
                    return ResolveType(p.ElementType).MakePointerType();
                case IModifierType m:
                    return ResolveType(m.ElementType);
                case GenericParameter gp:
                    throw new NotSupportedException("open generic parameter " + gp.FullName);
            }
            if (type.IsNested)
                return ResolveType(type.DeclaringType).GetNestedType(type.Name, All) ?? throw new TypeLoadException(type.FullName);
            AssemblyNameReference scope = type.Scope as AssemblyNameReference ?? type.Module.Assembly.Name;
            if (!assemblies.TryGetValue(scope.Name, out Assembly assembly))
                assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == scope.Name)
                    ?? Assembly.Load(new AssemblyName(scope.FullName));
            return assembly.GetType(type.FullName, true);
        }

        private static MethodBase ResolveMethod(MethodReference method)
        {
            if (method is GenericInstanceMethod gm)
                return ((MethodInfo)ResolveMethod(gm.ElementMethod)).MakeGenericMethod(gm.GenericArguments.Select(ResolveType).ToArray());
            Type type = ResolveType(method.DeclaringType);
            Type open = type.IsGenericType ? type.GetGenericTypeDefinition() : type;
            IEnumerable<MethodBase> candidates = method.Name == ".ctor" || method.Name == ".cctor"
                ? open.GetConstructors(All) : open.GetMethods(All).Where(m => m.Name == method.Name);
            MethodBase found = candidates.FirstOrDefault(m => SameSignature(method, m))
                ?? throw new MissingMethodException(method.FullName);
            return open == type ? found : MethodBase.GetMethodFromHandle(found.MethodHandle, type.TypeHandle);
        }

        private static bool SameSignature(MethodReference reference, MethodBase method)
        {
            ParameterInfo[] ps = method.GetParameters();
            if (ps.Length != reference.Parameters.Count || reference.GenericParameters.Count != (method.IsGenericMethod ? method.GetGenericArguments().Length : 0))
                return false;
            if (method is MethodInfo mi && !Same(reference.ReturnType, mi.ReturnType))
                return false;
            return ps.Select((p, i) => Same(reference.Parameters[i].ParameterType, p.ParameterType)).All(same => same);
        }

        /// <summary>Whether a Cecil type (in the declaring definition's terms) names the reflection type.</summary>
        internal static bool Same(TypeReference reference, Type type)
        {
            switch (reference)
            {
                case GenericParameter gp:
                    return type.IsGenericParameter && type.GenericParameterPosition == gp.Position
                        && (gp.Type == GenericParameterType.Method) == (type.DeclaringMethod != null);
                case IModifierType m:
                    return Same(m.ElementType, type);
                case ByReferenceType b:
                    return type.IsByRef && Same(b.ElementType, type.GetElementType());
                case PointerType p:
                    return type.IsPointer && Same(p.ElementType, type.GetElementType());
                case ArrayType a:
                    return type.IsArray && type.GetArrayRank() == a.Rank && Same(a.ElementType, type.GetElementType());
                case GenericInstanceType g:
                    return type.IsGenericType && !type.IsGenericTypeDefinition && Same(g.ElementType, type.GetGenericTypeDefinition())
                        && type.GetGenericArguments().Select((t, i) => Same(g.GenericArguments[i], t)).All(same => same);
            }
            return !type.IsGenericParameter && !type.HasElementType && (!type.IsGenericType || type.IsGenericTypeDefinition)
                && type.FullName == reference.FullName.Replace('/', '+');
        }
    }
}
