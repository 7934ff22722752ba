using HarmonyLib;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace MoonTiers
{
    // Hooks for PurchaseTracker and the per-save roster (registered in Hooks.ApplyAll).
    internal static class PurchasePatches
    {
        // Ship loaded: the host loads the roster, a client asks the host for it.
        static void StartOfRound_Start() => PurchaseTracker.OnShipLoaded();

        // A route went through: record a permanent purchase.
        static void ChangeLevelClientRpc(object[] __args)
        {
            // The first RPC argument is the level ID.
            if (__args != null && __args.Length >= 1 && __args[0] is int levelID)
                PurchaseTracker.OnRouted(levelID);
        }
        // Route being authorized: don't charge for a moon that's already owned.
        static void ChangeLevelServerRpc(object[] __args)
        {
            // The second argument is the new group credit total; writing it back into __args
            // changes what the RPC receives.
            if (__args != null && __args.Length >= 2 && __args[0] is int levelID && __args[1] is int credits)
            {
                int refunded = credits;
                PurchaseTracker.RefundIfOwned(levelID, ref refunded);
                __args[1] = refunded;
            }
        }

        static void ResetShip() => PurchaseTracker.ResetRun();
        /// <summary>
        /// Only the roster key is deleted from the save, not the whole file.
        /// </summary>
        static void ResetSavedGameValues() => PurchaseTracker.DeleteSave();

        // Save hook: persist the roster with the save file.
        static void SaveGame() => PurchaseTracker.Save();
    }
}
