/*
 * Rewrites, at run time, code in the Plantations assembly that passes the string "Silvestres" to
 * the category type's one-string Set method, so that it calls another Set overload instead. Awake
 * reads an enable flag from a shared config file. It then handles a Plantations assembly that is
 * already loaded, or waits for one through the AppDomain load event. TryHandle counts matches by
 * scanning raw IL, resolves the replacement overload and applies a Harmony transpiler, which
 * rewrites the same pattern and counts its rewrites in static fields. If the counts differ or
 * anything throws, the patches are removed, and every outcome sets _finished.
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

/// <summary>
/// All state except the config handle is static because Harmony calls the static Transpiler, and
/// that method must see _safeSet and the counters that TryHandle prepares.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class PlantationsFix : BaseUnityPlugin
{
    private const string PluginGuid = "local.caldebexfix.plantations";
    private const string PluginName = "PlantationsFix";
    private const string PluginVersion = "1.0.0";
    private const string HarmonyId = "local.caldebexfix.plantations.harmony";

    /// <summary>
    /// Assembly names are compared case-insensitively, while the type full name and the string
    /// literal are compared ordinally.
    /// </summary>
    private const string TargetAssemblyName = "Plantations";
    private const string CategoryTypeName = "PieceManager.BuildingPieceCategory";
    private const string BadCategory = "Silvestres";
    /// <summary>
    /// Resolved as a method token in the module that declares the matched Set(string). The result
    /// is used only after its name, declaring type and parameter shape pass the checks in
    /// ResolveSafeSet.
    /// </summary>
    private const int KnownSafeSetToken = 0x060000A2;

    private static Harmony _harmony;
    private static ManualLogSource _log;
    /// <summary>
    /// Once true, TryHandle and OnAssemblyLoad do nothing, so the target is processed at most once.
    /// </summary>
    private static bool _finished;
    /// <summary>
    /// Read by Transpiler; while it is null, the transpiler returns the instructions unchanged.
    /// </summary>
    private static MethodInfo _safeSet;
    /// <summary>
    /// Filled by the raw IL scan, then compared with the number of rewrites the transpiler actually
    /// made.
    /// </summary>
    private static int _expectedMatches;
    private static int _changedMatches;
    private ConfigFile _sharedConfig;

    private void Awake()
    {
        // Assigned first so that the log helpers work inside the guard below.
        _log = Logger;
        try
        {
            if (!LoadEnabledFromSharedConfig())
            {
                LogInfo("DISABLED BY CONFIG.");
                _finished = true;
                return;
            }

            // Created before the assembly check, because TryHandle patches and rolls back through
            // this instance.
            _harmony = new Harmony(HarmonyId);
            TryHandleLoadedPlantations();

            // TryHandle sets _finished on every path, so this is still false only when Plantations
            // was not among the loaded assemblies.
            if (!_finished)
            {
                AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
                LogInfo("Target assembly is not loaded yet; waiting for Plantations.");
            }
        }
        catch (Exception ex)
        {
            RollbackQuietly();
            LogWarn("Startup guard caught an exception; fix disabled safely. " + ex.GetType().Name + ": " + ex.Message);
            _finished = true;
        }
    }

    private bool LoadEnabledFromSharedConfig()
    {
        string path = Path.Combine(Paths.ConfigPath, "CaldebexFix.cfg");
        // With false, nothing is written on construction; the Save below writes both bound
        // entries, with their defaults when absent.
        _sharedConfig = new ConfigFile(path, false);

        ConfigEntry<bool> plantationsEnabled = _sharedConfig.Bind<bool>(
            TargetAssemblyName,
            "Enabled",
            true,
            "Enable the SafeGuard fix for the unwanted Silvestres hammer tab from Plantations.");

        _sharedConfig.Bind<bool>(
            "Producers",
            "Enabled",
            true,
            "Enable the SafeGuard fix for the duplicate Crafting hammer tab from Producers.");

        _sharedConfig.Save();
        // Returns the stored value, which may have been edited in the file, not just the default.
        return plantationsEnabled.Value;
    }

    private void OnAssemblyLoad(object sender, AssemblyLoadEventArgs e)
    {
        if (_finished || e == null || e.LoadedAssembly == null)
        {
            return;
        }

        try
        {
            // Every other assembly load is ignored, and the handler stays subscribed until a match
            // or OnDestroy.
            if (!string.Equals(e.LoadedAssembly.GetName().Name, TargetAssemblyName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            TryHandle(e.LoadedAssembly);
        }
        catch (Exception ex)
        {
            LogWarn("Assembly-load guard caught an exception; fix disabled safely. " + ex.GetType().Name + ": " + ex.Message);
            RollbackQuietly();
            Finish();
        }
    }

    /// <summary>
    /// Only the first loaded assembly with the target name is handled.
    /// </summary>
    private static void TryHandleLoadedPlantations()
    {
        Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
        for (int i = 0; i < loaded.Length; i++)
        {
            Assembly assembly = loaded[i];
            if (assembly != null && string.Equals(assembly.GetName().Name, TargetAssemblyName, StringComparison.OrdinalIgnoreCase))
            {
                TryHandle(assembly);
                break;
            }
        }
    }

    private static void TryHandle(Assembly target)
    {
        if (_finished)
        {
            return;
        }

        try
        {
            List<MethodInfo> patchTargets = new List<MethodInfo>();
            int expectedMatches = 0;
            MethodInfo brokenSet = null;
            Type[] types;

            try
            {
                types = target.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // The partial array holds null for types that failed to load; those are skipped
                // below.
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
                    methods = type.GetMethods(
                        BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                }
                catch
                {
                    // A type whose methods cannot be enumerated is not a safe compatibility target.
                    continue;
                }

                for (int j = 0; j < methods.Length; j++)
                {
                    MethodInfo method = methods[j];
                    MethodInfo possibleBrokenSet;
                    // Only the first method that yields a Set(string) is kept; it supplies the
                    // module used to resolve the replacement overload.
                    int count = CountTargetPattern(method, out possibleBrokenSet);
                    if (count > 0)
                    {
                        patchTargets.Add(method);
                        expectedMatches += count;
                        if (brokenSet == null)
                        {
                            brokenSet = possibleBrokenSet;
                        }
                    }
                }
            }

            // Zero matches finishes without patching anything.
            if (expectedMatches == 0)
            {
                LogInfo("No vulnerable 'Silvestres' Set(string) pattern found. Nothing was patched. Plantations may already be fixed by its author; this DLL is safe to remove if the tab is correct.");
                Finish();
                return;
            }

            _safeSet = ResolveSafeSet(brokenSet);
            if (_safeSet == null)
            {
                LogWarn("Vulnerable pattern was found, but the known-safe Set target cannot be proven. Plantations/PieceManager has changed. FAIL-CLOSED: no methods were patched.");
                Finish();
                return;
            }

            // Harmony runs the transpiler inside each Patch call, so after the loop
            // _changedMatches holds the total rewrites. For example, with one match in one method
            // and two in another, the expected total is 3, and any other count rolls everything
            // back.
            _expectedMatches = expectedMatches;
            _changedMatches = 0;
            for (int i = 0; i < patchTargets.Count; i++)
            {
                _harmony.Patch(patchTargets[i], transpiler: new HarmonyMethod(typeof(PlantationsFix), "Transpiler"));
            }

            if (_changedMatches != _expectedMatches)
            {
                LogWarn("Safety verification failed after patching: expected " + _expectedMatches + " replacement(s), got " + _changedMatches + ". Rolling back this fix completely.");
                RollbackQuietly();
                Finish();
                return;
            }

            LogInfo("SAFEGUARD OK: patched methods=" + patchTargets.Count + "; replacements=" + _changedMatches + "/" + _expectedMatches + ".");
            Finish();
        }
        catch (Exception ex)
        {
            RollbackQuietly();
            LogWarn("Compatibility guard caught an exception. FAIL-CLOSED: fix rolled back/disabled. " + ex.GetType().Name + ": " + ex.Message);
            Finish();
        }
    }

    private static int CountTargetPattern(MethodInfo method, out MethodInfo brokenSet)
    {
        brokenSet = null;
        int count = 0;
        try
        {
            // Abstract and extern methods have no body and count as zero.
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

            // Pattern: ldstr "Silvestres"; callvirt PieceManager.BuildingPieceCategory::Set(string).
            for (int i = 0; i + 9 < il.Length; i++)
            {
                // The one-byte ldstr opcode is followed by a 4-byte string token, so a callvirt
                // directly after it sits at i + 5, with its method token in bytes i + 6 to i + 9.
                // The loop bound i + 9 < il.Length keeps that last token byte in range. For
                // example, a match at i = 0 spans bytes 0 through 9.
                if (il[i] != OpCodes.Ldstr.Value || il[i + 5] != OpCodes.Callvirt.Value)
                {
                    continue;
                }

                // Bytes i + 1 to i + 4 are the ldstr string token; a match needs the exact ordinal
                // text.
                string loaded = method.Module.ResolveString(BitConverter.ToInt32(il, i + 1));
                if (!string.Equals(loaded, BadCategory, StringComparison.Ordinal))
                {
                    continue;
                }

                // Bytes i + 6 to i + 9 are the callvirt method token. Only calls that
                // IsBrokenSetString accepts are counted.
                MethodInfo resolved = method.Module.ResolveMethod(BitConverter.ToInt32(il, i + 6)) as MethodInfo;
                if (IsBrokenSetString(resolved))
                {
                    if (brokenSet == null)
                    {
                        brokenSet = resolved;
                    }

                    count++;
                }
            }
        }
        catch
        {
            // Unknown implementation or unresolved metadata: do not patch this method.
            return 0;
        }

        return count;
    }

    /// <summary>
    /// True only for a method named Set, declared on the exact category type, with exactly one
    /// string parameter. The scanner and the transpiler both use it, so their counts follow the
    /// same rule.
    /// </summary>
    private static bool IsBrokenSetString(MethodInfo method)
    {
        if (method == null || !string.Equals(method.Name, "Set", StringComparison.Ordinal))
        {
            return false;
        }

        if (method.DeclaringType == null || !string.Equals(method.DeclaringType.FullName, CategoryTypeName, StringComparison.Ordinal))
        {
            return false;
        }

        ParameterInfo[] parameters = method.GetParameters();
        return parameters.Length == 1 && parameters[0].ParameterType == typeof(string);
    }

    private static MethodInfo ResolveSafeSet(MethodInfo brokenSet)
    {
        // Resolve the known Set overload by its metadata token and verify its shape.
        Module module = brokenSet != null ? brokenSet.Module : null;
        if (module == null)
        {
            return null;
        }

        try
        {
            MethodInfo safe = module.ResolveMethod(KnownSafeSetToken) as MethodInfo;
            // Rejecting the Set(string) method itself stops the rewrite from swapping a call for
            // the same call.
            if (safe == null || safe == brokenSet)
            {
                return null;
            }

            if (!string.Equals(safe.Name, "Set", StringComparison.Ordinal))
            {
                return null;
            }

            if (safe.DeclaringType == null || !string.Equals(safe.DeclaringType.FullName, CategoryTypeName, StringComparison.Ordinal))
            {
                return null;
            }

            ParameterInfo[] parameters = safe.GetParameters();
            if (parameters.Length != 1)
            {
                return null;
            }

            // Do not accept Set(string), or anything with the wrong shape.
            if (parameters[0].ParameterType == typeof(string))
            {
                return null;
            }

            return safe;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Works on Harmony's decoded instructions, where the ldstr operand is the string and the call
    /// operand is a MethodInfo, so no token parsing is needed. Only an ldstr immediately followed
    /// by the matching call is rewritten.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> list = new List<CodeInstruction>(instructions);
        if (_safeSet == null)
        {
            return list;
        }

        for (int i = 0; i + 1 < list.Count; i++)
        {
            if (list[i].opcode != OpCodes.Ldstr || !string.Equals(list[i].operand as string, BadCategory, StringComparison.Ordinal))
            {
                continue;
            }

            MethodInfo call = list[i + 1].operand as MethodInfo;
            if (!IsBrokenSetString(call))
            {
                continue;
            }

            // Replace the string argument with value 0 and call the typed overload instead.
            CodeInstruction category = new CodeInstruction(OpCodes.Ldc_I4_0);
            // Copying the labels and exception blocks means that branches and try regions which
            // started at the ldstr still start at the new load.
            category.labels.AddRange(list[i].labels);
            category.blocks.AddRange(list[i].blocks);
            list[i] = category;
            // The opcode stays callvirt; only the target changes, and the integer 0 now on the
            // stack becomes its single argument.
            list[i + 1].operand = _safeSet;
            _changedMatches++;
            // Skips the call just rewritten so that the next check starts after the pair.
            i++;
        }

        return list;
    }

    private static void Finish()
    {
        _finished = true;
    }

    /// <summary>
    /// UnpatchSelf removes every patch made under this Harmony id. Any failure is swallowed so that
    /// rollback never throws into its callers.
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
            // Nothing safer remains to do.
        }
    }

    /// <summary>
    /// Prefixes messages so that they can be told apart in the shared BepInEx log.
    /// </summary>
    private static void LogInfo(string message)
    {
        try
        {
            if (_log != null)
            {
                _log.LogInfo("[CaldebexFix/PlantationsFix] " + message);
            }
        }
        catch
        {
            // Logging must never destabilize startup.
        }
    }

    private static void LogWarn(string message)
    {
        try
        {
            if (_log != null)
            {
                _log.LogWarning("[CaldebexFix/PlantationsFix] " + message);
            }
        }
        catch
        {
            // Logging must never destabilize startup.
        }
    }

    /// <summary>
    /// Unsubscribes from the load event and removes the patches when the plugin object is
    /// destroyed.
    /// </summary>
    private void OnDestroy()
    {
        try
        {
            AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
        }
        catch
        {
            // Ignore lifecycle cleanup failures.
        }
        RollbackQuietly();
    }
}
