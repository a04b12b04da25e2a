// Stand-in for the Godot engine and its C# API (GodotSharp), which binds only to a running engine:
// objects, nodes, resources and Spine sprites in managed memory, with the members that are called.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Godot
{
    public class GodotObject
    {
        private readonly Dictionary<string, Variant> _properties = new();
        private bool _freed;

        internal string ClassName { get; set; }

        public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance._freed;

        /// <summary>
        /// Only marks the object as freed, so IsInstanceValid turns false; in the engine, Free also
        /// deletes the object at once.
        /// </summary>
        public void Free() => _freed = true;

        public void Set(string property, Variant value) => _properties[property] = value;

        public Variant Get(string property) => _properties.GetValueOrDefault(property);

        /// <summary>Engine methods are the stand-in classes' snake_case methods.</summary>
        public bool HasMethod(string method) => GetType().GetMethod(method) != null;

        public Variant Call(string method, params Variant[] args) => new(GetType().GetMethod(method).Invoke(this, args.Select(arg => arg.Value).ToArray()));

        public string GetClass()
        {
            var type = GetType();
            while (type.Assembly != typeof(GodotObject).Assembly)
            {
                type = type.BaseType;
            }

            return ClassName ?? type.Name;
        }
    }

    public readonly struct Variant(object value)
    {
        internal object Value { get; } = value;

        public static implicit operator Variant(string value) => new(value);

        public static implicit operator Variant(bool value) => new(value);

        public static implicit operator Variant(GodotObject value) => new(value);

        public T As<T>() => (T)Value;

        /// <summary>
        /// Only a boxed true gives true here, whereas the engine's AsBool also converts other
        /// values, such as a nonzero integer.
        /// </summary>
        public bool AsBool() => Value is true;
    }

    public class Node : GodotObject
    {
        private readonly List<Node> _children = new();
        private Node _parent;

        public string Name { get; set; }

        public void AddChild(Node node)
        {
            node._parent = this;
            _children.Add(node);
        }

        public List<Node> GetChildren() => new(_children);

        public int GetIndex() => _parent?._children.IndexOf(this) ?? -1;

        /// <summary>"%Name" finds the unique-named node below; other paths go child by child.</summary>
        public T GetNode<T>(string path) where T : class
        {
            var node = this;
            foreach (var name in path.Split('/'))
            {
                // After %, any descendant with that name matches here, whereas the engine only
                // finds a node marked unique within the same scene; a missing node gives null with
                // no error, where the engine also logs one.
                node = name.StartsWith('%') ? node?.FindBelow(name[1..]) : node?._children.Find(child => child.Name == name);
            }

            return (T)(object)node;
        }

        public virtual void _Ready()
        {
        }

        private Node FindBelow(string name)
        {
            return _children.Find(child => child.Name == name)
                ?? _children.Select(child => child.FindBelow(name)).FirstOrDefault(found => found != null);
        }
    }

    public class Node2D : Node
    {
    }

    public class Resource : GodotObject
    {
        public string ResourcePath { get; internal set; }
    }

    public static class ResourceLoader
    {
        public enum CacheMode
        {
            Reuse = 1
        }

        private static readonly Dictionary<string, Resource> Loaded = new();

        public static bool Exists(string path) => File.Exists(FileOf(path));

        /// <summary>Gives back the resource loaded from that path while it is valid.</summary>
        public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class
        {
            if (Loaded.TryGetValue(path, out var loaded) && GodotObject.IsInstanceValid(loaded))
            {
                return loaded as T;
            }

            // typeHint and cacheMode are ignored and only the header's type is read; a missing
            // file, or one without that header, gives null with no error, where the engine also
            // logs one.
            var header = Exists(path) ? Regex.Match(File.ReadAllText(FileOf(path)), "^\\[gd_resource type=\"(\\w+)\"") : Match.Empty;
            if (!header.Success)
            {
                return null;
            }

            Loaded[path] = new Resource { ClassName = header.Groups[1].Value, ResourcePath = path };
            return Loaded[path] as T;
        }

        /// <summary>res:// is the folder the running program was built into.</summary>
        private static string FileOf(string path) => Path.Combine(AppContext.BaseDirectory, path.Replace("res://", ""));
    }

    public static class GD
    {
        public static void Print(string what) => Console.WriteLine(what);

        public static void PushError(string message) => Console.Error.WriteLine($"ERROR: {message}");
    }

    /// <summary>The Spine runtime's sprite; whoever builds it names the animations its skeleton has.</summary>
    public class SpineSprite(params string[] animations) : Node2D
    {
        private readonly SpineAnimationState _animationState = new();

        public SpineAnimationState get_animation_state() => _animationState;

        public bool has_animation(string animationName) => animations.Contains(animationName);
    }

    public class SpineAnimationState : GodotObject
    {
        public string Animation { get; private set; }

        public bool Loop { get; private set; }

        public void set_animation(string animationName, bool loop)
        {
            Animation = animationName;
            Loop = loop;
        }
    }

    public class GodotDllImportResolver(IntPtr godotDllHandle)
    {
        public IntPtr OnResolveDllImport(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            return libraryName == "libgodot" ? godotDllHandle : IntPtr.Zero;
        }
    }
}

namespace Godot.NativeInterop
{
    public enum godot_bool : byte
    {
        False,
        True
    }

    public static class GodotBoolExtensions
    {
        public static godot_bool ToGodotBool(this bool value) => value ? godot_bool.True : godot_bool.False;
    }

    public static class NativeFuncs
    {
        internal static IntPtr UnmanagedCallbacks;
        internal static int UnmanagedCallbacksSize;

        public static void Initialize(IntPtr unmanagedCallbacks, int unmanagedCallbacksSize)
        {
            if (unmanagedCallbacks == IntPtr.Zero)
            {
                throw new ArgumentException("No callback table.", nameof(unmanagedCallbacks));
            }

            UnmanagedCallbacks = unmanagedCallbacks;
            UnmanagedCallbacksSize = unmanagedCallbacksSize;
        }
    }
}

namespace Godot.Bridge
{
    public static unsafe class ManagedCallbacks
    {
        /// <summary>The table's one slot readies the node that a GCHandle names.</summary>
        public static void Create(IntPtr outManagedCallbacks)
        {
            *(delegate* unmanaged<IntPtr, void>*)outManagedCallbacks = &NodeReady;
        }

        [UnmanagedCallersOnly]
        private static void NodeReady(IntPtr nodeHandle)
        {
            try
            {
                ((Node)GCHandle.FromIntPtr(nodeHandle).Target)._Ready();
            }
            catch (Exception e)
            {
                GD.PushError(e.ToString());
            }
        }
    }

    public static class ScriptManagerBridge
    {
        internal static readonly HashSet<Type> Scripts = new();

        public static void LookupScriptsInAssembly(Assembly assembly)
        {
            Scripts.UnionWith(assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(GodotObject))));
        }
    }
}
