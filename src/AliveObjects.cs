using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace PortalGun
{
    // The Dimension looks' table of the players and items in the world, kept up to date
    // instead of searched for: each one is registered right after its own Awake, and the
    // accessors return those whose objects are active. Patch failures are logged.
    internal static class AliveObjects
    {
        /// <summary>
        /// The returned list is reused on every call, so it changes under a caller that keeps it;
        /// copy it to hold on to the entries.
        /// </summary>
        public static List<FirstPersonController> Players()
        {
            return Active<FirstPersonController>(AllPlayers, ActivePlayers);
        }
        public static List<ItemBehaviour> Items()
        {
            return Active<ItemBehaviour>(AllItems, ActiveItems);
        }
        private static List<T> Active<T>(List<T> all, List<T> active) where T : UnityEngine.Behaviour
        {
            active.Clear();
            // Walking backwards lets RemoveAt drop destroyed entries (a destroyed Unity object
            // compares equal to null) without skipping the entry after it.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                T entry = all[i];
                if (entry == null)
                    all.RemoveAt(i);
                else if (entry.gameObject.activeInHierarchy)
                    active.Add(entry);
            }
            // Oldest registration first.
            active.Reverse();
            return active;
        }
        public static void ApplyPatches(Harmony harmony)
        {
            Patch(harmony, typeof(FirstPersonController), "AfterPlayerAwake");
            Patch(harmony, typeof(ItemBehaviour), "AfterItemAwake");
        }
        // Awake is declared ON the type, so an inherited Awake is never patched twice for one
        // type (and an inherited Awake patch would follow a subclass's own Awake anyway).
        private static void Patch(Harmony harmony, System.Type type, string postfix)
        {
            MethodInfo original = type.GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
            if (original == null)
            {
                Plugin.Log.LogWarning("Alive objects: NOT patched " + type.Name + ".Awake (method not found; the game has changed): Dimension looks miss them");
                return;
            }
            try
            {
                harmony.Patch(original, postfix: new HarmonyMethod(typeof(AliveObjects), postfix));
            }
            catch (System.Exception exc)
            {
                Plugin.Log.LogWarning("Alive objects: NOT patched " + type.Name + ".Awake: " + exc.Message);
            }
        }
        /// <summary>
        /// Harmony fills __instance by its name, and this method is found only through the name
        /// string in ApplyPatches, so renaming either one breaks the patch.
        /// </summary>
        private static void AfterPlayerAwake(FirstPersonController __instance)
        {
            if (__instance != null)
                AllPlayers.Add(__instance);
        }
        private static void AfterItemAwake(ItemBehaviour __instance)
        {
            if (__instance != null)
                AllItems.Add(__instance);
        }
        /// <summary>
        /// Entries leave only when Active finds them destroyed; an inactive object stays registered
        /// and is returned again once it is active.
        /// </summary>
        private static readonly List<FirstPersonController> AllPlayers = new List<FirstPersonController>();
        private static readonly List<ItemBehaviour> AllItems = new List<ItemBehaviour>();
        private static readonly List<FirstPersonController> ActivePlayers = new List<FirstPersonController>();
        private static readonly List<ItemBehaviour> ActiveItems = new List<ItemBehaviour>();
    }
}
