/*
 * Stops PieceManager.PiecePrefabManager.GetCustomTag(string) in the Producers assembly from
 * running when it is asked for "Crafting", using a Harmony prefix. Awake reads an on/off switch
 * from a shared config file. It then looks for an already loaded Producers assembly and, if that
 * is absent, waits on AppDomain.AssemblyLoad. TryPatch scans the assembly's IL and patches only
 * when exactly one GetCustomTag overload holds exactly one direct call to
 * RegisterCustomCategory(string); otherwise it logs and leaves the game untouched. The static
 * _finished flag marks any final outcome, and each failure path unpatches this plugin's Harmony
 * id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class ProducersFix : BaseUnityPlugin
{
    private const string PluginGuid = "local.alrilix.producers";
    private const string PluginName = "ProducersFix";
    private const string PluginVersion = "1.0.0";
    private const string HarmonyId = "local.alrilix.producers.harmony";
    private const string TargetAssemblyName = "Producers";
    private const string TargetTypeName = "PieceManager.PiecePrefabManager";
    private const string BadCategory = "Crafting";
    /// <summary>
    /// Required number of matching RegisterCustomCategory calls, checked per method in
    /// CountTargetPattern and again for the total across the assembly in TryPatch.
    /// </summary>
    private const int ExpectedCallCount = 1;

    private static Harmony _harmony;
    private static ManualLogSource _log;
    /// <summary>
    /// Set once an outcome is reached: disabled, patched, skipped or rolled back. Every entry point
    /// checks it first, so the patch is attempted at most once per process.
    /// </summary>
    private static bool _finished;

    private ConfigFile _sharedConfig;

    private void Awake()
    {
        _log = Logger;
        try
        {
            if (!LoadEnabledFromSharedConfig())
            {
                LogInfo("DISABLED BY CONFIG.");
                _finished = true;
                return;
            }

            // Created before the first attempt because TryPatch calls _harmony.Patch. If Producers
            // is not loaded yet, _finished stays false and the load event below takes over.
            _harmony = new Harmony(HarmonyId);
            TryPatchLoadedProducers();

            if (!_finished)
            {
                AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
                LogInfo("Target assembly is not loaded yet; waiting for Producers.");
            }
        }
        catch (Exception ex)
        {
            RollbackQuietly();
            _finished = true;
            LogWarn("SAFEGUARD ERROR/ROLLBACK: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private bool LoadEnabledFromSharedConfig()
    {
        // The file is opened with saveOnInit false and saved explicitly after binding, so missing
        // entries are written with their defaults; a missing entry leaves this fix enabled.
        string sharedConfigPath = Path.Combine(Paths.ConfigPath, "CaldebexFix.cfg");
        _sharedConfig = new ConfigFile(sharedConfigPath, false);
        _sharedConfig.Bind("Plantations", "Enabled", true, "Enable the SafeGuard fix for the unwanted Silvestres hammer tab from Plantations.");
        ConfigEntry<bool> enabled = _sharedConfig.Bind(TargetAssemblyName, "Enabled", true, "Enable the SafeGuard fix for the duplicate Crafting hammer tab from Producers.");
        _sharedConfig.Save();
        return enabled.Value;
    }

    private void OnAssemblyLoad(object sender, AssemblyLoadEventArgs e)
    {
        if (_finished || e == null || e.LoadedAssembly == null)
        {
            return;
        }

        try
        {
            // Assembly names compare case-insensitively, the same way as in the startup scan.
            if (!string.Equals(e.LoadedAssembly.GetName().Name, TargetAssemblyName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            TryPatch(e.LoadedAssembly);
        }
        catch (Exception ex)
        {
            RollbackQuietly();
            _finished = true;
            LogWarn("SAFEGUARD ERROR/ROLLBACK: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static void TryPatchLoadedProducers()
    {
        if (_finished)
        {
            return;
        }

        Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
        for (int i = 0; i < assemblies.Length; i++)
        {
            Assembly assembly = assemblies[i];
            if (assembly == null)
            {
                continue;
            }

            if (string.Equals(assembly.GetName().Name, TargetAssemblyName, StringComparison.OrdinalIgnoreCase))
            {
                TryPatch(assembly);
                return;
            }
        }
    }

    private static void TryPatch(Assembly target)
    {
        if (_finished)
        {
            return;
        }

        try
        {
            List<MethodInfo> matchingMethods = new List<MethodInfo>();
            int regCallCount = 0;
            Type[] types;
            try
            {
                // A partly loadable assembly still yields the types that did load; the failed
                // slots are null and are skipped below.
                types = target.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types;
            }

            for (int i = 0; i < types.Length; i++)
            {
                Type type = types[i];
                if (type == null)
                {
                    continue;
                }

                MethodInfo[] methods;
                try
                {
                    // Types whose methods cannot be listed are skipped rather than aborting the
                    // whole scan.
                    methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                }
                catch
                {
                    continue;
                }

                for (int j = 0; j < methods.Length; j++)
                {
                    int count = CountTargetPattern(methods[j]);
                    if (count > 0)
                    {
                        matchingMethods.Add(methods[j]);
                        regCallCount += count;
                    }
                }
            }

            // Example: two GetCustomTag overloads with one call each give matchingMethods.Count 2
            // and regCallCount 2, so nothing is patched.
            if (matchingMethods.Count != 1 || regCallCount != ExpectedCallCount)
            {
                _finished = true;
                LogInfo("SAFEGUARD SKIPPED");
                return;
            }

            // Only the single match is patched, and Prefix runs before each call to it.
            _harmony.Patch(matchingMethods[0], prefix: new HarmonyMethod(typeof(ProducersFix), nameof(Prefix)));
            _finished = true;
            LogInfo("SAFEGUARD OK");
        }
        catch (Exception ex)
        {
            RollbackQuietly();
            _finished = true;
            LogWarn("SAFEGUARD ERROR/ROLLBACK: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the number of direct calls from a target GetCustomTag to RegisterCustomCategory. It
    /// returns 0 when the method is not the target, has no IL body, or its count differs from
    /// ExpectedCallCount.
    /// </summary>
    private static int CountTargetPattern(MethodInfo method)
    {
        if (!IsGetCustomTag(method))
        {
            return 0;
        }

        int matches = 0;
        MethodBody body = method.GetMethodBody();
        if (body == null)
        {
            return 0;
        }

        byte[] il = body.GetILAsByteArray();
        if (il == null)
        {
            return 0;
        }

        // Slides over the raw IL bytes looking for the call opcode followed by a four-byte token.
        // Only tokens whose last byte is 0x06 are resolved, and the bound i + 4 < Length keeps the
        // token inside the array.
        for (int i = 0; i + 4 < il.Length; i++)
        {
            if (il[i] != OpCodes.Call.Value || il[i + 4] != 0x06)
            {
                continue;
            }

            int token = BitConverter.ToInt32(il, i + 1);
            // The token is resolved in the caller's module; a constructor is not a MethodInfo, so
            // it becomes null, which ResolveRegCall rejects.
            MethodInfo called = method.Module.ResolveMethod(token) as MethodInfo;
            if (ResolveRegCall(called) != null)
            {
                matches++;
            }
        }

        // One GetCustomTag with two calls returns 0 here, so TryPatch sees no match and skips.
        if (matches != ExpectedCallCount)
        {
            return 0;
        }

        return matches;
    }

    /// <summary>
    /// Matches on the name, the exact full name of the declaring type and a single string
    /// parameter, so copies inherited by other types are ignored.
    /// </summary>
    private static bool IsGetCustomTag(MethodInfo method)
    {
        if (method == null)
        {
            return false;
        }

        if (!string.Equals(method.Name, "GetCustomTag", StringComparison.Ordinal))
        {
            return false;
        }

        if (method.DeclaringType == null || !string.Equals(method.DeclaringType.FullName, TargetTypeName, StringComparison.Ordinal))
        {
            return false;
        }

        ParameterInfo[] parameters = method.GetParameters();
        return parameters.Length == 1 && parameters[0].ParameterType == typeof(string);
    }

    /// <summary>
    /// Returns the method itself when it is RegisterCustomCategory(string) on the target type, and
    /// null otherwise.
    /// </summary>
    private static MethodInfo ResolveRegCall(MethodInfo method)
    {
        if (method == null)
        {
            return null;
        }

        if (!string.Equals(method.Name, "RegisterCustomCategory", StringComparison.Ordinal))
        {
            return null;
        }

        if (method.DeclaringType == null || !string.Equals(method.DeclaringType.FullName, TargetTypeName, StringComparison.Ordinal))
        {
            return null;
        }

        ParameterInfo[] parameters = method.GetParameters();
        if (parameters.Length != 1 || parameters[0].ParameterType != typeof(string))
        {
            return null;
        }

        return method;
    }

    /// <summary>
    /// Harmony binds this argument by parameter name. Returning false for exactly "Crafting"
    /// (case-sensitive) skips GetCustomTag and leaves the caller the default of its return type;
    /// any other name lets it run normally.
    /// </summary>
    private static bool Prefix(string name)
    {
        return !string.Equals(name, BadCategory, StringComparison.Ordinal);
    }

    /// <summary>
    /// Removes only the patches registered under this plugin's Harmony id and swallows any error,
    /// so every failure path and OnDestroy can call it.
    /// </summary>
    private static void RollbackQuietly()
    {
        try
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Logging never throws, and it does nothing before Awake has stored the logger.
    /// </summary>
    private static void LogInfo(string message)
    {
        try
        {
            if (_log != null)
            {
                _log.LogInfo("[AlriLix/ProducersFix] " + message);
            }
        }
        catch
        {
        }
    }

    private static void LogWarn(string message)
    {
        try
        {
            if (_log != null)
            {
                _log.LogWarning("[AlriLix/ProducersFix] " + message);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Unsubscribes the load handler and removes the patch when the plugin object is destroyed.
    /// </summary>
    private void OnDestroy()
    {
        try
        {
            AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
        }
        catch
        {
        }

        RollbackQuietly();
    }
}
