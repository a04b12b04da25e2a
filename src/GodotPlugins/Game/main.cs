/*
 * Exposes a native entry point that the engine host calls to start managed scripting. It points
 * the core assembly's native imports at the given library handle, binds the unmanaged callback
 * table, fills in the managed callbacks and registers this assembly's scripts. Any exception is
 * written to stderr and reported as false, because an exception cannot be let out of an
 * UnmanagedCallersOnly method.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Godot;
using Godot.Bridge;
using Godot.NativeInterop;

#pragma warning disable CA1050 // Declare types in namespaces

namespace GodotPlugins.Game
{
    internal static class Main
    {
        [UnmanagedCallersOnly(EntryPoint = "godotsharp_game_main_init")]
        private static godot_bool InitializeFromGameProject(IntPtr godotDllHandle, IntPtr outManagedCallbacks,
            IntPtr unmanagedCallbacks, int unmanagedCallbacksSize)
        {
            try
            {
                DllImportResolver dllImportResolver = new GodotDllImportResolver(godotDllHandle).OnResolveDllImport;

                var coreAssembly = typeof(GodotObject).Assembly;

                // Registered before NativeFuncs.Initialize so that any DllImport in the core
                // assembly resolved afterwards goes through the handle passed in.
                NativeLibrary.SetDllImportResolver(coreAssembly, dllImportResolver);

                NativeFuncs.Initialize(unmanagedCallbacks, unmanagedCallbacksSize);

                // Writes the managed callback pointers into the buffer the caller passed as
                // outManagedCallbacks.
                ManagedCallbacks.Create(outManagedCallbacks);

                // Custom code start

                ScriptManagerBridge.LookupScriptsInAssembly(typeof(Main).Assembly);

                // Custom code end

                return godot_bool.True;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                return false.ToGodotBool();
            }
        }
    }
}
