/*
 * Looks up a type by name at runtime and, when it and its Update method exist, puts a Harmony
 * prefix on that Update so the method is skipped while the tick spawner holds the keyboard. Before
 * skipping, the prefix calls the type's CancelHold and closes whatever object is in its picker
 * field. Remove undoes the patch using the same Harmony instance.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace TickSpawner
{
    internal static class HuntKeyboardCompatibility
    {
        private static Harmony harmony;
        private static MethodInfo cancel;
        private static FieldInfo picker;
        internal static void Install(ManualLogSource log)
        {
            // Any reflection or patching exception is logged as a warning and not rethrown, so
            // plugin startup carries on.
            try
            {
                Type type = AccessTools.TypeByName("HuntMod.Runtime.NativeCardInput");
                if (type == null) return;
                MethodInfo target = AccessTools.Method(type, "Update");
                if (target == null) return;
                cancel = AccessTools.Method(type, "CancelHold");
                picker = AccessTools.Field(type, "picker");
                harmony = new Harmony("local.peak.tickspawner.keyboard");
                harmony.Patch(target, prefix: new HarmonyMethod(typeof(HuntKeyboardCompatibility), nameof(Prefix)));
                log.LogInfo("[tick-spawner] Hunt optional keyboard compatibility active; no files modified.");
            }
            catch (Exception exception)
            {
                log.LogWarning("[tick-spawner] optional Hunt keyboard compatibility unavailable: " + exception.Message);
            }
        }
        /// <summary>
        /// Returning false makes Harmony skip the patched Update for this call; returning true lets
        /// it run unchanged.
        /// </summary>
        private static bool Prefix(object __instance)
        {
            if (!TickSpawnerPlugin.KeyboardReserved) return true;
            if (cancel != null) cancel.Invoke(__instance, null);
            object value = picker == null ? null : picker.GetValue(__instance);
            if (value != null)
            {
                MethodInfo close = AccessTools.Method(value.GetType(), "Close");
                if (close != null) close.Invoke(value, null);
            }
            return false;
        }
        internal static void Remove()
        {
            if (harmony != null) harmony.UnpatchSelf();
            harmony = null;
        }
    }
}
