/*
 * Joins the game's petting (Tameable.Interact) to SharedPetMessages.TryShare; hold and alt are other
 * actions. When TryShare takes the petting, Interact gives true and the game's display is held.
 */
using HarmonyLib;

namespace GetondabarMod
{
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
    internal static class PettingPatch
    {
        static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            if (hold || alt ||
                !Plugin.Instance.SharedMessages.TryShare(__instance, user, () => Interact(__instance, user, hold, alt)))
                return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// The game's own Interact, which shows the game's display.
        /// </summary>
        [HarmonyReversePatch]
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
        static bool Interact(Tameable pet, Humanoid user, bool hold, bool alt) =>
            throw new System.NotImplementedException();
    }
}
