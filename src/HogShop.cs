/*
 * Sells the bike through the ship terminal. A prefix on the sentence parser catches the order
 * words, asks for confirmation on the next sentence, then charges group credits and counts a
 * pending delivery. A postfix on text processing copies the Cruiser line of the store listing as a
 * Company Hog line with the bike's price. Both patches act only while TerminalShop is set, and
 * awaitingConfirm carries state between two parse calls.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Animations.Rigging;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using GameNetcodeStuff;
using Object = UnityEngine.Object;
namespace ZaldaFen.CompanyHog
{
    public static class HogShop
    {
        /// <summary>
        /// Paid orders still waiting; an order is refused while this is above zero.
        /// </summary>
        internal static int PendingDeliveries;

        /// <summary>
        /// A paid Hog is still waiting or being flown in by the dropship.
        /// </summary>
        internal static bool HogOnItsWay => PendingDeliveries > 0 || HogDelivery.Busy;

        internal static bool TerminalShop = true;

        /// <summary>
        /// Set by an order word and cleared by whatever sentence is parsed next.
        /// </summary>
        internal static bool awaitingConfirm;

        /// <summary>
        /// Zero in test mode; otherwise the configured price, with negative values raised to 0.
        /// </summary>
        internal static int Price => FreeForTesting ? 0 : Mathf.Max(0, Plugin.BikePrice.Value);

        internal static TerminalNode Node(string text)
        {
            // A new node is created on every call; it only shows the text and clears the screen
            // first.
            TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
            node.displayText = text;
            node.clearPreviousText = true;
            node.maxCharactersToType = 25;
            node.buyItemIndex = -1;
            node.buyRerouteToMoon = -1;
            node.buyVehicleIndex = -1;
            node.shipUnlockableID = -1;
            node.displayPlanetInfo = -1;
            return node;
        }

        public static bool FreeForTesting = false;
    }
    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    internal static class HogShopParse
    {
        private static bool Prefix(Terminal __instance, ref TerminalNode __result)
        {
            if (!HogShop.TerminalShop)
            {
                return true;
            }
            string input = string.Empty;
            try
            {
                // The last textAdded characters of the screen are the player's input; if that
                // fails, the game's own parser runs.
                string screen = __instance.screenText.text;
                int inputLength = Mathf.Clamp(__instance.textAdded, 0, screen.Length);
                input = screen.Substring(screen.Length - inputLength);
            }
            catch
            {
                return true;
            }
            // Lower-cases the input and strips everything but letters and spaces, so "Hog!"
            // becomes "hog".
            string command = Regex.Replace(input.ToLowerInvariant(), "[^a-z ]", string.Empty).Trim();
            if (HogShop.awaitingConfirm)
            {
                // Cleared first, so any reply ends the confirmation; a reply that is neither
                // confirm nor deny goes to the game's parser.
                HogShop.awaitingConfirm = false;
                // Any input starting with c confirms, e.g. "c" or "confirm"; starting with d
                // denies.
                if (command.StartsWith("c"))
                {
                    int price = HogShop.Price;
                    if (HogBike.Owns(false) || HogShop.HogOnItsWay)
                    {
                        __result = HogShop.Node("Ihr habt schon einen Company Hog. Mehr als einen gibt es nicht.\n\n");
                        return false;
                    }
                    if (__instance.groupCredits < price)
                    {
                        __result = HogShop.Node($"Du hast nicht genug Credits fuer den Company Hog (${price}).\n\n");
                        return false;
                    }
                    // Credits are deducted locally first; if the sync or sound call fails, the
                    // error is swallowed and the order still stands.
                    __instance.groupCredits -= price;
                    try
                    {
                        __instance.SyncGroupCreditsServerRpc(__instance.groupCredits, __instance.numberOfItemsInDropship);
                    }
                    catch
                    {
                    }
                    try
                    {
                        __instance.PlayTerminalAudioServerRpc(0);
                    }
                    catch
                    {
                    }
                    HogShop.PendingDeliveries++;
                    StartOfRound instance = StartOfRound.Instance;
                    // The message depends on whether the ship has landed and is not leaving.
                    string shipNote = ((instance != null && instance.shipHasLanded && !instance.shipIsLeaving) ? "Das Lieferschiff ist schon unterwegs." : "Das Lieferschiff bringt es, sobald ihr auf einem Mond gelandet seid.");
                    __result = HogShop.Node($"Bestellt: 1x Company Hog.\nDein Guthaben: ${__instance.groupCredits}.\n\n{shipNote}\n\n");
                    return false;
                }
                if (command.StartsWith("d"))
                {
                    __result = HogShop.Node("Bestellung abgebrochen.\n\n");
                    return false;
                }
                return true;
            }
            // Only these exact phrases, after clean-up, start an order.
            if (command == "hog" || command == "company hog" || command == "motorrad" || command == "bike" || command == "the company hog")
            {
                HogShop.awaitingConfirm = true;
                __result = HogShop.Node($"Du bestellst einen Company Hog (Motorrad).\nGesamtpreis: ${HogShop.Price}.\n\nBitte CONFIRM oder DENY eingeben.\n\n");
                return false;
            }
            return true;
        }
    }
    [HarmonyPatch(typeof(Terminal), "TextPostProcess")]
    internal static class HogShopList
    {
        private static void Postfix(ref string __result)
        {
            // Skips output that already contains "Company Hog", so the line is never added twice.
            if (!HogShop.TerminalShop || string.IsNullOrEmpty(__result) || __result.Contains("Company Hog"))
            {
                return;
            }
            // Takes the line around the first "Cruiser" and copies it only if it shows a "$"
            // price.
            int cruiserPos = __result.IndexOf("Cruiser");
            if (cruiserPos >= 0)
            {
                int lineEnd = __result.IndexOf('\n', cruiserPos);
                if (lineEnd < 0)
                {
                    lineEnd = __result.Length;
                }
                int lineStart = __result.LastIndexOf('\n', cruiserPos) + 1;
                string line = __result.Substring(lineStart, lineEnd - lineStart);
                if (line.Contains("$"))
                {
                    // Swaps the Cruiser name for Company Hog, sets the price from Price, and
                    // inserts the copy right after the Cruiser line.
                    string hogLine = Regex.Replace(line.Replace("Company Cruiser", "Company Hog").Replace("Cruiser", "Company Hog"), "\\$\\s*\\d+", "$$" + HogShop.Price);
                    __result = __result.Insert(lineEnd, "\n" + hogLine);
                }
            }
        }
    }
}
