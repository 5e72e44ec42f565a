// Stand-in for part of MonoMod's MonoMod.Utils (delegate invocation for EmitDelegate), built on Mono.Cecil
// and Harmony: patched IL pushes a delegate's number and calls Act/Fn, which invoke it with the stack's arguments.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace MonoMod.Utils
{
    public static class DelegateCalls
    {
        private static readonly List<Delegate> calls = new List<Delegate>();

        /// <summary>Keeps the delegate as an Action/Func of its signature; call is the helper that invokes it.</summary>
        internal static int Add(Delegate callback, out MethodInfo call)
        {
            MethodInfo invoke = callback.GetType().GetMethod("Invoke");
            Type[] args = invoke.GetParameters().Select(p => p.ParameterType).ToArray();
            bool isVoid = invoke.ReturnType == typeof(void);
            Type[] generic = isVoid ? args : args.Append(invoke.ReturnType).ToArray();
            Type standard = isVoid ? Expression.GetActionType(args) : Expression.GetFuncType(generic);
            // MonoMod's EmitDelegate calls the delegate through its own Invoke method, so any
            // argument count works there, but this stub has helpers for at most six arguments and
            // throws for more.
            call = typeof(DelegateCalls).GetMethods().FirstOrDefault(m => m.Name == (isVoid ? "Act" : "Fn") && m.GetGenericArguments().Length == generic.Length)
                ?? throw new NotSupportedException("EmitDelegate with " + args.Length + " arguments");
            if (generic.Length > 0)
                call = call.MakeGenericMethod(generic);
            lock (calls)
            {
                calls.Add(callback.GetType() == standard ? callback : Delegate.CreateDelegate(standard, callback.Target, callback.Method));
                return calls.Count - 1;
            }
        }

        private static Delegate Get(int id) { lock (calls) return calls[id]; }

        public static void Act(int id) => ((Action)Get(id))();
        public static void Act<A>(A a, int id) => ((Action<A>)Get(id))(a);
        public static void Act<A, B>(A a, B b, int id) => ((Action<A, B>)Get(id))(a, b);
        public static void Act<A, B, C>(A a, B b, C c, int id) => ((Action<A, B, C>)Get(id))(a, b, c);
        public static void Act<A, B, C, D>(A a, B b, C c, D d, int id) => ((Action<A, B, C, D>)Get(id))(a, b, c, d);
        public static void Act<A, B, C, D, E>(A a, B b, C c, D d, E e, int id) => ((Action<A, B, C, D, E>)Get(id))(a, b, c, d, e);
        public static void Act<A, B, C, D, E, F>(A a, B b, C c, D d, E e, F f, int id) => ((Action<A, B, C, D, E, F>)Get(id))(a, b, c, d, e, f);
        public static R Fn<R>(int id) => ((Func<R>)Get(id))();
        public static R Fn<A, R>(A a, int id) => ((Func<A, R>)Get(id))(a);
        public static R Fn<A, B, R>(A a, B b, int id) => ((Func<A, B, R>)Get(id))(a, b);
        public static R Fn<A, B, C, R>(A a, B b, C c, int id) => ((Func<A, B, C, R>)Get(id))(a, b, c);
        public static R Fn<A, B, C, D, R>(A a, B b, C c, D d, int id) => ((Func<A, B, C, D, R>)Get(id))(a, b, c, d);
        public static R Fn<A, B, C, D, E, R>(A a, B b, C c, D d, E e, int id) => ((Func<A, B, C, D, E, R>)Get(id))(a, b, c, d, e);
        public static R Fn<A, B, C, D, E, F, R>(A a, B b, C c, D d, E e, F f, int id) => ((Func<A, B, C, D, E, F, R>)Get(id))(a, b, c, d, e, f);
    }
}
