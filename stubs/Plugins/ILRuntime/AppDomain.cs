// Stand-in for ILRuntime's AppDomain: hot-fix DLLs run on .NET itself, loaded into a collectible AssemblyLoadContext.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using ILRuntime.CLR.TypeSystem;
using ILRuntime.Runtime.Intepreter;

namespace ILRuntime.Runtime.Enviorment
{
    public class AppDomain : IDisposable
    {
        HotFixContext context;
        readonly Dictionary<Type, CrossBindingAdaptor> adaptors = new Dictionary<Type, CrossBindingAdaptor>();

        public Dictionary<string, IType> LoadedTypes { get; } = new Dictionary<string, IType>();
        public IType ObjectType { get; } = new CLRType(typeof(object));
        public int UnityMainThreadID { get; set; }

        /// <summary>Loads the DLL bytes of the stream; its types join LoadedTypes under their full names.</summary>
        public void LoadAssembly(Stream stream)
        {
            context ??= new HotFixContext();
            foreach (var t in context.LoadFromStream(stream).GetTypes())
                LoadedTypes[t.FullName] = new ILType(t);
        }

        /// <summary>Hot-fix classes derive the program's classes for real here, so an adaptor is only recorded, never needed.</summary>
        public void RegisterCrossBindingAdaptor(CrossBindingAdaptor adaptor)
        {
            if (!adaptor.BaseCLRType.IsAssignableFrom(adaptor.AdaptorType))
                throw new ArgumentException($"{adaptor.AdaptorType} does not derive {adaptor.BaseCLRType}");
            adaptors[adaptor.BaseCLRType] = adaptor;
        }

        /// <summary>Creates an object of the hot-fix type (null when the type is not loaded).</summary>
        public ILTypeInstance Instantiate(string type, object[] args = null)
        {
            if (!LoadedTypes.TryGetValue(type, out var t) || !(t is ILType il)) return null;
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            return new ILTypeInstance(il, Activator.CreateInstance(il.ReflectionType.UnderlyingSystemType, flags, null, args, null));
        }

        public T Instantiate<T>(string type, object[] args = null) => Instantiate(type, args)?.CLRInstance is T t ? t : default;

        /// <summary>Calls the method of that name taking p.Length parameters (instance null for a static one).</summary>
        public object Invoke(string type, string method, object instance, params object[] p)
        {
            p ??= new object[0];
            // An unknown type throws KeyNotFoundException and an unknown method throws
            // MissingMethodException here, whereas ILRuntime's Invoke returns null for both.
            var m = Reflect.Find(LoadedTypes[type].ReflectionType.UnderlyingSystemType, method, p.Length)
                ?? throw new MissingMethodException(type, method);
            return m.Invoke(ILTypeInstance.Unwrap(instance), p);
        }

        /// <summary>Unloads the hot-fix assemblies once nothing refers to them any more.</summary>
        public void Dispose()
        {
            LoadedTypes.Clear();
            adaptors.Clear();
            context?.Unload();
            context = null;
        }
    }

    /// <summary>Holds the hot-fix assemblies; their references to the program's assemblies bind to the ones already loaded.</summary>
    sealed class HotFixContext : AssemblyLoadContext
    {
        public HotFixContext() : base("ILRuntime", true) { }
        protected override Assembly Load(AssemblyName name) =>
            Default.Assemblies.FirstOrDefault(a => AssemblyName.ReferenceMatchesDefinition(name, a.GetName()));
        internal static bool Owns(Type t) => GetLoadContext(t.Assembly) is HotFixContext;
    }
}
