using System;
using Godot;
using Godot.NativeInterop;

namespace GodotPlugins.Game
{
    internal static class Main
    {
        /// <summary>
        /// Native entry point the engine looks up by this exact name; it must not let exceptions
        /// escape into unmanaged code.
        /// </summary>
        [global::System.Runtime.InteropServices.UnmanagedCallersOnlyAttribute(EntryPoint = "godotsharp_game_main_init")]
        private static godot_bool InitializeFromGameProject(global::System.IntPtr godotDllHandle, global::System.IntPtr outManagedCallbacks, global::System.IntPtr unmanagedCallbacks, int unmanagedCallbacksSize)
        {
            try
            {
                global::System.Runtime.InteropServices.DllImportResolver dllImportResolver = new GodotDllImportResolver(godotDllHandle).OnResolveDllImport;
                // Must run before any native call so the engine's bindings resolve against the
                // already-loaded engine library.
                global::System.Runtime.InteropServices.NativeLibrary.SetDllImportResolver(typeof(global::Godot.GodotObject).Assembly, dllImportResolver);

                // Interop function pointers come next; the callbacks and script lookup that follow
                // depend on them.
                global::Godot.NativeInterop.NativeFuncs.Initialize(unmanagedCallbacks, unmanagedCallbacksSize);

                global::Godot.Bridge.ManagedCallbacks.Create(outManagedCallbacks);

                // Registers this assembly's script classes with the engine.
                global::Godot.Bridge.ScriptManagerBridge.LookupScriptsInAssembly(typeof(global::GodotPlugins.Game.Main).Assembly);
                return godot_bool.True;
            }
            catch (global::System.Exception e)
            {
                // Failures are written to stderr and reported as false, leaving the engine to
                // abort scripting.
                global::System.Console.Error.WriteLine(e);
                return false.ToGodotBool();
            }
        }
    }
}
