// Stand-in for ILRuntime's cross-binding adaptor types (hot-fix classes deriving the program's classes).
using System;
using System.Reflection;
using ILRuntime.CLR.TypeSystem;
using ILRuntime.Runtime.Intepreter;

namespace ILRuntime.Runtime.Enviorment
{
    public abstract class CrossBindingAdaptor
    {
        public abstract Type BaseCLRType { get; }
        public abstract Type AdaptorType { get; }
        public abstract object CreateCLRInstance(AppDomain appdomain, ILTypeInstance instance);
    }

    public interface CrossBindingAdaptorType
    {
        ILTypeInstance ILInstance { get; }
    }

    /// <summary>A method of the program's base class that a hot-fix class may override, found by name and parameter count.</summary>
    public abstract class CrossBindingMethodBase
    {
        readonly string name;
        readonly int count;
        protected CrossBindingMethodBase(string name, int count) { this.name = name; this.count = count; }

        MethodInfo Find(ILTypeInstance ins) => Reflect.Find(ins.CLRInstance.GetType(), name, count);

        /// <summary>True when the hot-fix type does not override the method, so the base class's own runs.</summary>
        public bool CheckShouldInvokeBase(ILTypeInstance ins)
        {
            var m = ins == null ? null : Find(ins);
            return m == null || !HotFixContext.Owns(m.DeclaringType);
        }

        protected object Call(ILTypeInstance ins, params object[] args) =>
            (Find(ins) ?? throw new MissingMethodException(ins.Type.FullName, name)).Invoke(ins.CLRInstance, args);
    }

    public class CrossBindingMethodInfo : CrossBindingMethodBase
    {
        public CrossBindingMethodInfo(string name) : base(name, 0) { }
        public virtual void Invoke(ILTypeInstance instance) => Call(instance);
    }

    public class CrossBindingMethodInfo<T1> : CrossBindingMethodBase
    {
        public CrossBindingMethodInfo(string name) : base(name, 1) { }
        public virtual void Invoke(ILTypeInstance instance, T1 p1) => Call(instance, p1);
    }

    public class CrossBindingFunctionInfo<T1, TResult> : CrossBindingMethodBase
    {
        public CrossBindingFunctionInfo(string name) : base(name, 1) { }
        public virtual TResult Invoke(ILTypeInstance instance, T1 p1) => (TResult)Call(instance, p1);
    }
}
