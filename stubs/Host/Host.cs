// Stand-in for the game and its BepInEx plugin loader: loads the plugin DLLs, starts each plugin as
// the engine does (Awake), and on quit stops each one (OnDestroy). Nothing more.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;

public static class Host
{
    public static void Main(string[] args)
    {
        Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        string[] dlls = args;
        if (dlls.Length == 0)
        {
            // With none named: the fix DLL, then the two target stand-ins, all built beside the host.
            string folder = AppContext.BaseDirectory;
            dlls = new[] { Path.Combine(folder, "CaldebexFix.dll"), Path.Combine(folder, "Plantations.dll"), Path.Combine(folder, "Producers.dll") };
        }

        Stop(Start(dlls));
    }

    // Loads each DLL in order and, for each, creates and wakes every [BepInPlugin] class it holds.
    public static List<BaseUnityPlugin> Start(IEnumerable<string> dllPaths)
    {
        List<BaseUnityPlugin> plugins = new List<BaseUnityPlugin>();
        foreach (string path in dllPaths)
        {
            Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(path));
            foreach (Type type in assembly.GetTypes())
            {
                if (!type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.IsDefined(typeof(BepInPlugin), false))
                {
                    BaseUnityPlugin plugin = (BaseUnityPlugin)Activator.CreateInstance(type, true);
                    plugins.Add(plugin);
                    Call(plugin, "Awake");
                }
            }
        }

        return plugins;
    }

    public static void Stop(List<BaseUnityPlugin> plugins)
    {
        foreach (BaseUnityPlugin plugin in plugins)
        {
            Call(plugin, "OnDestroy");
        }
    }

    // The engine calls these messages by name, whatever their access.
    private static void Call(BaseUnityPlugin plugin, string message)
    {
        MethodInfo method = plugin.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (method != null)
        {
            method.Invoke(plugin, null);
        }
    }
}
