/*
 * Keeps a case-insensitive set of permanently bought planet names and uses it to make routing to
 * an owned moon free. On ship load the roster is cleared, then the host reads it from the save
 * file with ES3 and answers client requests, while each client registers a handler and asks the
 * host for it. OnRouted adds a moon once a route succeeds, RefundIfOwned cancels the charge on the
 * server, and Save, ResetRun and DeleteSave persist or clear it. Each change to the roster calls
 * TerminalControl.ApplyPrices so shown prices follow ownership.
 */
using HarmonyLib;
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace MoonTiers
{
    // Permanent moon purchases: a moon whose Purchase Mode is (default-resolved) Permanent
    // is bought once with the route price, then stays owned for the rest of the run and
    // routing there again is free. The roster is a set of planet names.
    // Multiplayer: the host loads the per-save list, each client asks for it on joining.
    // The host refunds the credits when an owned moon is routed to again.
    internal static class PurchaseTracker
    {
        const string SaveKey = "MoonTiers_PurchasedMoons";     // newline separated planet names
        const string MsgSync = "MoonTiers_PurchasedSync";      // host -> clients, one string
        const string MsgRequest = "MoonTiers_PurchasedRequest";// client -> host

        /// <summary>
        /// Shared by every method here; the ignore-case comparer makes "Titan" and "titan" one
        /// entry.
        /// </summary>
        internal static readonly HashSet<string> Purchased = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal static bool IsPermanent(SelectableLevel level)
        {
            // Moons MoonManager leaves alone, or a disabled plugin, are never permanent, so they
            // are never owned or refunded.
            if (level == null || !Plugin.ConfigEnabled.Value || MoonManager.LeftAlone(level)) return false;
            // A per-moon Purchase Mode other than Default wins; otherwise the global
            // PurchaseModeSetting decides, so a Default moon is Permanent only when the global
            // setting is Permanent.
            if (MoonManager.Entries.TryGetValue(level, out var e) && e.Enabled.Value
                && e.PurchaseMode.Value != MoonPurchaseMode.Default)
                return e.PurchaseMode.Value == MoonPurchaseMode.Permanent;
            return Plugin.PurchaseModeSetting.Value == PurchaseMode.Permanent;
        }
        internal static bool IsOwned(SelectableLevel level)
            => level != null && IsPermanent(level) && Purchased.Contains(level.PlanetName);

        // --- save / session ---
        internal static void OnShipLoaded()
        {
            // Cleared first so a roster from an earlier save or session does not carry over, even
            // when the later steps return early.
            Purchased.Clear();
            var net = NetworkManager.Singleton;
            if (net == null || net.CustomMessagingManager == null) return;
            if (net.IsServer)
            {
                Load();
                net.CustomMessagingManager.RegisterNamedMessageHandler(MsgRequest,
                    (sender, reader) => SendTo(sender));
            }
            else
            {
                // The sync handler is registered before the request goes out, so the host's reply
                // has somewhere to land.
                net.CustomMessagingManager.RegisterNamedMessageHandler(MsgSync, OnSyncReceived);
                using (var w = new FastBufferWriter(4, Unity.Collections.Allocator.Temp))
                {
                    // The single byte is only a payload; the host's handler ignores the content
                    // and just replies to the sender.
                    byte one = 1; w.WriteValueSafe(in one);
                    net.CustomMessagingManager.SendNamedMessage(MsgRequest, NetworkManager.ServerClientId, w);
                }
            }
            // On a client the roster is still empty at this point; prices are applied again once
            // OnSyncReceived fills it.
            TerminalControl.ApplyPrices();
        }

        // --- the purchase itself ---
        // Called once a route goes through.
        internal static void OnRouted(int levelID)
        {
            var level = StartOfRound.Instance?.levels?.FirstOrDefault(l => l != null && l.levelID == levelID);
            if (level == null || !IsPermanent(level)) return;
            if (TerminalControl.BasePrice(level) <= 0) return; // free moons need no record
            // Add returns false for a moon already in the set, so routing there again neither logs
            // nor reapplies prices.
            if (Purchased.Add(level.PlanetName))
            {
                Plugin.Log.LogInfo(level.PlanetName + " purchased permanently for this run.");
                TerminalControl.ApplyPrices();
            }
        }

        // Called on the server while a route is being authorized, before the credit deduction:
        // owned moons cost nothing.
        internal static void RefundIfOwned(int levelID, ref int newGroupCredits)
        {
            var net = NetworkManager.Singleton;
            if (net == null || !net.IsServer) return;
            var level = StartOfRound.Instance?.levels?.FirstOrDefault(l => l != null && l.levelID == levelID);
            // IsOwned also returns false for a null level, covering a levelID with no matching
            // moon.
            if (!IsOwned(level)) return;
            var term = UnityEngine.Object.FindObjectOfType<Terminal>();
            // Example: with 500 credits and a 300 price, newGroupCredits arrives as 200; it is set
            // back to 500, logging 300 refunded. A route that does not lower credits is left
            // unchanged.
            if (term != null && newGroupCredits < term.groupCredits)
            {
                Plugin.Log.LogInfo($"{level.PlanetName} is already owned; refunding {term.groupCredits - newGroupCredits} credits.");
                newGroupCredits = term.groupCredits;
            }
        }

        internal static void ResetRun()
        {
            if (Purchased.Count > 0) Plugin.Log.LogInfo("Run over, permanent moon purchases cleared.");
            Purchased.Clear();
            TerminalControl.ApplyPrices();
        }

        static string SaveFile => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;

        static void Load()
        {
            try
            {
                // With no save name or no stored key, the roster stays as OnShipLoaded left it,
                // empty.
                string f = SaveFile; if (string.IsNullOrEmpty(f) || !ES3.KeyExists(SaveKey, f)) return;
                foreach (var p in ES3.Load<string>(SaveKey, f, "").Split('\n'))
                    if (!string.IsNullOrWhiteSpace(p)) Purchased.Add(p.Trim());
                Plugin.Log.LogInfo($"Loaded {Purchased.Count} permanently purchased moon(s) from the save.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't load purchased moons: " + e.Message); }
        }

        // Called by the save hook (see PurchasePatches.cs): persist the roster.
        internal static void Save()
        {
            var net = NetworkManager.Singleton;
            // Only the server writes, matching Load, which runs only on the server.
            if (net == null || !net.IsServer) return;
            string f = SaveFile; if (string.IsNullOrEmpty(f)) return;
            try { ES3.Save(SaveKey, string.Join("\n", Purchased), f); }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't save purchased moons: " + e.Message); }
        }

        internal static void DeleteSave()
        {
            try { string f = SaveFile; if (!string.IsNullOrEmpty(f)) ES3.DeleteKey(SaveKey, f); }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't clear purchased moons: " + e.Message); }
        }

        // --- wire ---
        static void SendTo(ulong clientId)
        {
            var net = NetworkManager.Singleton;
            if (net == null || net.CustomMessagingManager == null) return;
            string data = string.Join("\n", Purchased);
            // The buffer starts at 8 bytes plus two per character and may grow to 65536;
            // fragmented delivery lets a long roster span packets.
            using (var w = new FastBufferWriter(8 + data.Length * 2, Unity.Collections.Allocator.Temp, 65536))
            {
                w.WriteValueSafe(data);
                net.CustomMessagingManager.SendNamedMessage(MsgSync, clientId, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }
        static void OnSyncReceived(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string data);
            // The received list replaces the local roster wholly rather than merging into it.
            Purchased.Clear();
            foreach (var p in (data ?? "").Split('\n'))
                if (!string.IsNullOrWhiteSpace(p)) Purchased.Add(p.Trim());
            TerminalControl.ApplyPrices();
            Plugin.Log.LogInfo($"Received {Purchased.Count} permanently purchased moon(s) from the host.");
        }
    }
}
