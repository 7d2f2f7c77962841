// Stand-in for ILRuntime's type system (IType, IMethod) and ILTypeInstance, backed by .NET reflection.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ILRuntime.CLR.Method;
using ILRuntime.Runtime.Enviorment;
using ILRuntime.Runtime.Intepreter;

namespace ILRuntime.CLR.TypeSystem
{
    public interface IType
    {
        Type ReflectionType { get; }
        string FullName { get; }
        IMethod GetMethod(string name, int paramCount, bool declaredOnly = false);
        IMethod GetVirtualMethod(IMethod method);
    }

    /// <summary>A type of a hot-fix DLL. Its ReflectionType accepts ILTypeInstance where .NET wants the object.</summary>
    public class ILType : IType
    {
        /// <summary>
        /// Unlike ILRuntime, whose ILType describes interpreted code, the type here is a real .NET
        /// type loaded by the hot-fix context, and ReflectionType is a TypeDelegator around it;
        /// UnderlyingSystemType, which GetMethod and GetVirtualMethod use, gives that real type
        /// back.
        /// </summary>
        internal ILType(Type t) { ReflectionType = new HotFixType(t); }
        public Type ReflectionType { get; }
        public string FullName => ReflectionType.FullName;
        public IMethod GetMethod(string name, int paramCount, bool declaredOnly = false) =>
            Reflect.Wrap(Reflect.Find(ReflectionType.UnderlyingSystemType, name, paramCount, declaredOnly));
        public IMethod GetVirtualMethod(IMethod method) => Reflect.Override(ReflectionType.UnderlyingSystemType, method);
    }

    /// <summary>A type of the program or of .NET.</summary>
    public class CLRType : IType
    {
        internal CLRType(Type t) { ReflectionType = t; }
        public Type ReflectionType { get; }
        public string FullName => ReflectionType.FullName;
        public IMethod GetMethod(string name, int paramCount, bool declaredOnly = false) =>
            Reflect.Wrap(Reflect.Find(ReflectionType, name, paramCount, declaredOnly));
        public IMethod GetVirtualMethod(IMethod method) => Reflect.Override(ReflectionType, method);
    }

    static class Reflect
    {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        internal static MethodInfo Find(Type t, string name, int count, bool declaredOnly = false) =>
            t.GetMethods(All | (declaredOnly ? BindingFlags.DeclaredOnly : 0))
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == count);

        internal static IMethod Wrap(MethodInfo m) =>
            m == null ? null : HotFixContext.Owns(m.DeclaringType) ? new ILMethod(m) : (IMethod)new CLRMethod(m);

        /// <summary>The method of t that fills the virtual slot of the given method.</summary>
        internal static IMethod Override(Type t, IMethod method)
        {
            var slot = (method as ILMethod)?.ReflectionMethodInfo ?? (method as CLRMethod)?.MethodInfo;
            if (slot == null) return null;
            slot = slot.GetBaseDefinition();
            return Wrap(t.GetMethods(All).FirstOrDefault(m => m.GetBaseDefinition().HasSameMetadataDefinitionAs(slot)));
        }
    }

    /// <summary>The hot-fix type as .NET reflection sees it, but whose methods and fields take ILTypeInstance as target.</summary>
    sealed class HotFixType : TypeDelegator
    {
        public HotFixType(Type t) : base(t) { }
        /// <summary>
        /// Only GetMethod and GetField lookups by name are wrapped; GetMethods, GetFields and
        /// properties fall through to TypeDelegator and return the plain members, which need the
        /// unwrapped .NET object as target.
        /// </summary>
        protected override MethodInfo GetMethodImpl(string name, BindingFlags f, Binder b, CallingConventions c, Type[] types, ParameterModifier[] mods)
        {
            var m = base.GetMethodImpl(name, f, b, c, types, mods);
            return m == null ? null : new HotFixMethod(m);
        }
        public override FieldInfo GetField(string name, BindingFlags f)
        {
            var fi = base.GetField(name, f);
            return fi == null ? null : new HotFixField(fi);
        }
    }

    sealed class HotFixMethod : MethodInfo
    {
        readonly MethodInfo m;
        public HotFixMethod(MethodInfo m) { this.m = m; }
        /// <summary>
        /// Target and arguments are unwrapped before the call, but the result comes back as the
        /// bare .NET object; an object of a hot-fix type is not wrapped in an ILTypeInstance as
        /// ILRuntime would return it.
        /// </summary>
        public override object Invoke(object obj, BindingFlags f, Binder b, object[] p, CultureInfo c) =>
            m.Invoke(ILTypeInstance.Unwrap(obj), f, b, p?.Select(ILTypeInstance.Unwrap).ToArray(), c);
        public override Type ReturnType => m.ReturnType;
        public override ICustomAttributeProvider ReturnTypeCustomAttributes => m.ReturnTypeCustomAttributes;
        public override MethodInfo GetBaseDefinition() => m.GetBaseDefinition();
        public override MethodAttributes Attributes => m.Attributes;
        public override RuntimeMethodHandle MethodHandle => m.MethodHandle;
        public override MethodImplAttributes GetMethodImplementationFlags() => m.GetMethodImplementationFlags();
        public override ParameterInfo[] GetParameters() => m.GetParameters();
        public override Type DeclaringType => m.DeclaringType;
        public override string Name => m.Name;
        public override Type ReflectedType => m.ReflectedType;
        public override object[] GetCustomAttributes(bool inherit) => m.GetCustomAttributes(inherit);
        public override object[] GetCustomAttributes(Type t, bool inherit) => m.GetCustomAttributes(t, inherit);
        public override bool IsDefined(Type t, bool inherit) => m.IsDefined(t, inherit);
    }

    sealed class HotFixField : FieldInfo
    {
        readonly FieldInfo fi;
        public HotFixField(FieldInfo fi) { this.fi = fi; }
        public override object GetValue(object obj) => fi.GetValue(ILTypeInstance.Unwrap(obj));
        public override void SetValue(object obj, object value, BindingFlags f, Binder b, CultureInfo c) =>
            fi.SetValue(ILTypeInstance.Unwrap(obj), ILTypeInstance.Unwrap(value), f, b, c);
        public override FieldAttributes Attributes => fi.Attributes;
        public override RuntimeFieldHandle FieldHandle => fi.FieldHandle;
        public override Type FieldType => fi.FieldType;
        public override Type DeclaringType => fi.DeclaringType;
        public override string Name => fi.Name;
        public override Type ReflectedType => fi.ReflectedType;
        public override object[] GetCustomAttributes(bool inherit) => fi.GetCustomAttributes(inherit);
        public override object[] GetCustomAttributes(Type t, bool inherit) => fi.GetCustomAttributes(t, inherit);
        public override bool IsDefined(Type t, bool inherit) => fi.IsDefined(t, inherit);
    }
}

namespace ILRuntime.CLR.Method
{
    public interface IMethod
    {
        string Name { get; }
        int ParameterCount { get; }
    }

    /// <summary>A method declared in a hot-fix DLL.</summary>
    public class ILMethod : IMethod
    {
        internal ILMethod(MethodInfo m) { ReflectionMethodInfo = m; }
        public MethodInfo ReflectionMethodInfo { get; }
        public string Name => ReflectionMethodInfo.Name;
        public int ParameterCount => ReflectionMethodInfo.GetParameters().Length;
    }

    /// <summary>A method declared by the program or by .NET.</summary>
    public class CLRMethod : IMethod
    {
        internal CLRMethod(MethodInfo m) { MethodInfo = m; }
        public MethodInfo MethodInfo { get; }
        public string Name => MethodInfo.Name;
        public int ParameterCount => MethodInfo.GetParameters().Length;
    }
}

namespace ILRuntime.Runtime.Intepreter
{
    /// <summary>An object of a hot-fix type: here the real .NET object, created by reflection.</summary>
    public class ILTypeInstance
    {
        internal ILTypeInstance(ILRuntime.CLR.TypeSystem.ILType type, object clrInstance) { Type = type; CLRInstance = clrInstance; }
        public ILRuntime.CLR.TypeSystem.ILType Type { get; }
        public object CLRInstance { get; }
        public override string ToString() => CLRInstance.ToString();
        internal static object Unwrap(object o) => o is ILTypeInstance i ? i.CLRInstance : o;
    }
}

namespace ILRuntime.Runtime.Stack
{
    /// <summary>An interpreter stack slot; the program only imports this namespace.</summary>
    public struct StackObject { }
}
