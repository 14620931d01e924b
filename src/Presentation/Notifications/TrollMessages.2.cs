using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Presentation.Notifications
{
    // While a troll's Command / Interact / Tame runs, the game's own
    // messages are moved to the left side and shown in green;
    // "$hud_tamedone" is dropped. Messages sent by Notify itself pass
    // unchanged.
    internal static class TrollMessages
    {
        /// <summary>
        /// Counts nested troll actions; a counter rather than a flag keeps the scope open when one
        /// troll action calls another.
        /// </summary>
        private static int _scope;
        internal static bool Passing;

        private static void Enter(Tameable t)
        {
            if (TrollTaming.IsTroll(t))
            {
                _scope++;
            }
        }

        private static void Leave(Tameable t)
        {
            // The guard keeps the count from going negative if a Finalizer runs without its
            // matching Prefix having counted.
            if (TrollTaming.IsTroll(t) && _scope > 0)
            {
                _scope--;
            }
        }

        // Troll work commands (Tameable.Command) => green.
        [HarmonyPatch(typeof(Tameable), "Command")]
        internal static class Command
        {
            internal static void Prefix(Tameable __instance)
            {
                Enter(__instance);
            }

            /// <summary>
            /// A Finalizer runs even when the patched method throws, so the scope is always closed
            /// again.
            /// </summary>
            internal static void Finalizer(Tameable __instance)
            {
                Leave(__instance);
            }
        }

        // Interaction messages (Tameable.Interact) => green.
        [HarmonyPatch(typeof(Tameable), "Interact")]
        internal static class Interact
        {
            internal static void Prefix(Tameable __instance)
            {
                Enter(__instance);
            }

            internal static void Finalizer(Tameable __instance)
            {
                Leave(__instance);
            }
        }

        // Tamed (Tameable.Tame) => green.
        [HarmonyPatch(typeof(Tameable), "Tame")]
        internal static class Tame
        {
            internal static void Prefix(Tameable __instance)
            {
                Enter(__instance);
            }

            internal static void Finalizer(Tameable __instance)
            {
                Leave(__instance);
            }
        }

        // Every message those triggers produce is shown in the left-side
        // place (Toast) and green. "$hud_tamedone" duplicates the mod's own
        // message - dropped.
        [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
        internal static class ToLeft
        {
            internal static bool Prefix(ref MessageHud.MessageType type, ref string msg)
            {
                // Messages outside a troll action, or sent by Notify, keep their game type and
                // text.
                if (Passing || _scope <= 0)
                {
                    return true;
                }
                string original = msg;

                if (msg != null && msg.Contains("$hud_tamedone"))
                {
                    ModLog.Verbose("TrollMessages: game message '" + original
                        + "' dropped (ours is shown)");
                    // Returning false skips the game's own ShowMessage, so the message never
                    // appears.
                    return false;
                }
                // A null message is still wrapped, becoming an empty coloured string.
                msg = Notify.Paint(msg, Notify.Kind.Good);
                type = MessageHud.MessageType.TopLeft;
                ModLog.Verbose("TrollMessages: game message '" + original
                    + "' -> left, green");
                return true;
            }
        }
    }
}
