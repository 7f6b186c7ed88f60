/*
 * Carries the current wager through game saves. On write, a prefix attaches it to the game-save
 * text through Checkpoint.Attach. On load, a header read from the raw game file is combined with
 * the loaded run data to rebuild Plugin.Current. Each world or tavern load is bracketed by Begin
 * and End from a prefix and a finalizer, so the raw-read and data hooks act only inside a load,
 * and the header never outlives it, even when loading throws.
 */
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Tavern;
using System;
using System.Reflection;

namespace HoldTheLine
{
    internal static class SaveHooks
    {
        private static bool reading;
        private static Checkpoint.Header candidate;

        /// <summary>
        /// Clearing Current at the start means a failed or data-less load leaves no wager behind.
        /// </summary>
        private static void Begin() { reading = true; candidate = null; Plugin.Current = null; }
        private static void End() { reading = false; candidate = null; }
        private static void Restore(GameData data)
            => Plugin.Current = data == null ? null
                : Checkpoint.Restore(candidate, data.runID, data.hash);
        /// <summary>
        /// Only paths ending in "_game" carry the wager, and a null path never matches.
        /// </summary>
        private static bool IsGame(string path) => path?.EndsWith("_game", StringComparison.Ordinal) == true;

        [HarmonyPatch(typeof(GameDataManager), nameof(GameDataManager.PositionWorldBuildings))]
        internal static class WorldRead
        {
            private static void Prefix() => Begin();
            private static void Postfix(GameData ___m_GameData) => Restore(___m_GameData);
            private static void Finalizer() => End();
        }

        [HarmonyPatch(typeof(TavernSaveManager), nameof(TavernSaveManager.Load))]
        internal static class TavernRead
        {
            private static void Prefix() => Begin();
            private static void Finalizer() => End();
        }

        [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.LoadGameData))]
        internal static class TavernData
        {
            private static void Postfix(GameData __result) { if (reading) Restore(__result); }
        }

        [HarmonyPatch]
        internal static class RawRead
        {
            /// <summary>
            /// Picks the non-generic Load overload that returns the file's text.
            /// </summary>
            private static MethodBase TargetMethod() => AccessTools.FirstMethod(typeof(SaveManager),
                m => m.Name == nameof(SaveManager.Load) && !m.IsGenericMethod && m.ReturnType == typeof(string));
            private static void Postfix(string __0, string __result)
                { if (reading && IsGame(__0)) candidate = Checkpoint.Read(__result); }
        }

        [HarmonyPatch]
        internal static class Write
        {
            private static MethodBase TargetMethod()
            {
                var type = typeof(SaveManager);
                const string name = nameof(SaveManager.Save);
                // Prefers the three-argument Save and falls back to two. If neither exists, the
                // exception fails PatchAll, and the plugin then disables itself.
                var method = type.GetMethod(name, BindingFlags.Public | BindingFlags.Instance |
                        BindingFlags.DeclaredOnly, null, new[] { typeof(string), typeof(string), typeof(bool) }, null) ??
                    type.GetMethod(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, null,
                        new[] { typeof(string), typeof(string) }, null);
                if (method == null || method.ReturnType != typeof(void)) throw new MissingMethodException(type.FullName, name);
                return method;
            }
            private static void Prefix(string __0, ref string __1)
                { if (IsGame(__0)) __1 = Checkpoint.Attach(__1, Plugin.Current); }
        }
    }
}
