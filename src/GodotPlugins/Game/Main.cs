/*
 * Native entry point that connects the managed game assembly to the engine. It sets how native
 * imports in the Godot core API assembly are resolved, takes the engine's function table and fills
 * in the managed callback table, then registers this assembly's scripts. Success or failure is
 * returned as a godot_bool.
 */
using System;
using System.Runtime.InteropServices;
using Godot.Bridge;
using Godot.NativeInterop;

#pragma warning disable CS1591

namespace GodotPlugins.Game
{
    internal static class Main
    {
        [UnmanagedCallersOnly(EntryPoint = "godotsharp_game_main_init")]
        private static godot_bool InitializeFromGameProject(IntPtr godotDllHandle, IntPtr outManagedCallbacks, IntPtr unmanagedCallbacks, int unmanagedCallbacksSize)
        {
            try
            {
                DllImportResolver dllImportResolver = new GodotDllImportResolver(godotDllHandle).OnResolveDllImport;

                var coreApiAssembly = typeof(global::Godot.GodotObject).Assembly;

                // This is set up before NativeFuncs.Initialize so that P/Invokes declared in the
                // assembly containing GodotObject are resolved through the handle passed in by the
                // caller.
                NativeLibrary.SetDllImportResolver(coreApiAssembly, dllImportResolver);

                NativeFuncs.Initialize(unmanagedCallbacks, unmanagedCallbacksSize);

                ManagedCallbacks.Create(outManagedCallbacks);

                // Only this plugin's own assembly is scanned for script types.
                ScriptManagerBridge.LookupScriptsInAssembly(typeof(Main).Assembly);
                return godot_bool.True;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                // Exceptions must not cross the unmanaged boundary of an UnmanagedCallersOnly
                // method, so any failure is printed to stderr and reported as false.
                return false.ToGodotBool();
            }
        }
    }
}
