using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Presentation.Notifications
{
    /// <summary>The troll's own words, wherever the game puts them. While one of our trolls handles a
    /// command, an interaction or its taming, the game's messages are moved to the left-hand stack and
    /// painted green; the game's own tame line is dropped, since ours is shown. Our own messages
    /// (<see cref="Passing"/>) go through untouched.</summary>
    internal static class TrollMessages
    {
        /// <summary>
        /// Counts troll handlers running right now, so nested ones keep it above zero until the
        /// outermost one leaves.
        /// </summary>
        private static int _scope;
        internal static bool Passing;       // our own messages ride through while they go out

        private static void Enter(Tameable t) { if (TrollTaming.IsTroll(t)) _scope++; }
        /// <summary>
        /// Leave checks the same IsTroll as Enter so each pair balances, and never takes the count
        /// below zero.
        /// </summary>
        private static void Leave(Tameable t) { if (TrollTaming.IsTroll(t) && _scope > 0) _scope--; }

        /// <summary>Tameable.RPC_Command — a command line's half: the item's refusals, the command reply.</summary>
        internal static class Command
        {
            internal static void Prefix(Tameable __instance) { Enter(__instance); }
            /// <summary>
            /// A finalizer runs even when the method throws, so the scope is never left open.
            /// </summary>
            internal static void Finalizer(Tameable __instance) { Leave(__instance); }
        }

        /// <summary>Tameable.Interact — the small-talk, and "not enough {wanted}" when petting costs.</summary>
        internal static class Interact
        {
            internal static void Prefix(Tameable __instance) { Enter(__instance); }
            internal static void Finalizer(Tameable __instance) { Leave(__instance); }
        }

        /// <summary>Tameable.RPC_Tame — the tame line itself.</summary>
        internal static class Tame
        {
            internal static void Prefix(Tameable __instance) { Enter(__instance); }
            internal static void Finalizer(Tameable __instance) { Leave(__instance); }
        }

        internal static class ToLeft
        {
            /// <summary>While one of our trolls speaks, drops the game's tame line and turns any other
            /// game message into a green line in the left-hand stack.</summary>
            internal static bool Prefix(ref MessageHud.MessageType type, ref string msg)
            {
                // Outside every troll scope, or for our own messages, the game message goes
                // through as it is.
                if (Passing || _scope <= 0) return true;
                string was = msg;

                // Returning false skips the game's message entirely.
                if (msg != null && msg.Contains("$hud_tamedone"))
                {
                    ModLog.Verbose("TrollMessages: game message '" + was + "' dropped (ours is shown)");
                    return false;
                }

                // Through the ref arguments, the game shows the painted text in the left-hand
                // stack.
                msg = Notify.Paint(msg, Notify.Kind.Good);
                type = MessageHud.MessageType.TopLeft;
                ModLog.Verbose("TrollMessages: game message '" + was + "' -> left, green");
                return true;
            }
        }
    }
}
