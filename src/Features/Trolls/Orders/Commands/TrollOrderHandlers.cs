/*
 * Command handlers that turn order commands into changes on the troll and answer with `Success` or
 * `Rejected` plus a reason. `FarmFocus`, `SendHome` and `Unload` first pass `Steerable`. They then
 * go through `Farmer`, which removes any `TrollArrival` and returns the troll's single
 * `TrollFarmer`, adding one if needed, before configuring it. `AttackTarget` and `BreakWall` hand
 * the order to `TrollGuard.Order` and `TrollWalls.Order` and map their bool onto the response.
 * `BreakSource` chains: it runs a `FarmFocus` first and only then forces the chosen source.
 */
using KydlCore.Core;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Combat.Infrastructure;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
using SteveTheTroll.Features.Trolls.Home.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Orders.Commands
{
    /// <summary>
    /// D-139: the steering transitions themselves as command handlers (pure C#) - the seam is
    /// drawn here (TS-Q2): the PRESS is a presentation act on a GameObject with a ray (the
    /// Unity edge), the TRANSITION is a command. Every farming handler first checks that the
    /// TROLL is steerable from this client (D-093/D-136): it has an AI and this client owns
    /// its network object.
    /// </summary>
    internal static class TrollOrderHandlers
    {
        /// <summary>
        /// The shared rejection reason for every handler that fails `Steerable`.
        /// </summary>
        internal const string NotSteerable = "no AI / not the owner of the troll's network object";

        /// <summary>
        /// A null troll gives false with ai null. The AI and a valid, owned `ZNetView` are all
        /// required. `ai` is filled even on failure so callers can log which half was missing.
        /// </summary>
        private static bool Steerable(Character troll, out MonsterAI ai)
        {
            ZNetView view = troll != null ? troll.GetComponent<ZNetView>() : null;
            ai = troll != null ? troll.GetComponent<MonsterAI>() : null;
            return ai != null && view != null && view.IsValid() && view.IsOwner();
        }

        /// <summary>
        /// Callers reach this only after `Steerable` passed, so `troll` is non-null here.
        /// `Object.Destroy` takes effect after the current update, not at once.
        /// </summary>
        private static TrollFarmer Farmer(Character troll)
        {
            // Every transition supersedes every other - so they all go through here
            // (one place where "only one hold at a time" holds; TrollArrival's note).
            TrollArrival arrival = troll.GetComponent<TrollArrival>();
            if (arrival != null)
            {
                Object.Destroy(arrival);
            }

            TrollFarmer farmer = troll.GetComponent<TrollFarmer>();
            // Reusing an existing farmer means repeated orders reconfigure one component rather
            // than stacking several.
            return farmer != null ? farmer : troll.gameObject.AddComponent<TrollFarmer>();
        }

        internal sealed class AttackTarget : ICommandHandler<AttackTargetCommand, bool>
        {
            public OperationResponse<bool> Handle(AttackTargetCommand c)
            {
                // D-120's own defence path: the combat AI takes the target.
                bool taken = TrollGuard.Order(c.Troll, c.Target);
                ModLog.Verbose("TrollOrderHandlers: " + TrollTaming.Tag(c.Troll) +
                    " attack order on " + (c.Target != null ? c.Target.name : "?") + " - TrollGuard took it " + taken);
                // Any false from `TrollGuard.Order` becomes one rejection; the caller cannot tell
                // which cause applied.
                if (!taken)
                {
                    return OperationResponse<bool>.Rejected(
                        "the troll's AI did not take the target (no AI / not the owner / target refused)");
                }

                return OperationResponse<bool>.Success(true);
            }
        }

        internal sealed class BreakWall : ICommandHandler<BreakWallCommand, bool>
        {
            public OperationResponse<bool> Handle(BreakWallCommand c)
            {
                bool taken = TrollWalls.Order(c.Troll, c.Wall, c.Focus);
                // A false from `TrollWalls.Order` is rejected; true is reported as
                // `Success(true)`.
                if (!taken)
                {
                    return OperationResponse<bool>.Rejected(
                        "the troll does not go for that wall (D-124: 2-star trolls only)");
                }

                return OperationResponse<bool>.Success(true);
            }
        }

        internal sealed class BreakSource : ICommandHandler<BreakSourceCommand, bool>
        {
            /// <summary>
            /// `FarmFocus` holds no state, so one instance per handler is enough. It gives
            /// `BreakSource` the same steerability check, follow stop and farmer setup.
            /// </summary>
            private readonly FarmFocus _farm = new FarmFocus();

            public OperationResponse<bool> Handle(BreakSourceCommand c)
            {
                // Built without `announce`, so no spot walk is resumed before the source is
                // forced.
                OperationResponse<bool> farming = _farm.Handle(new FarmFocusCommand(c.Troll, c.Focus));
                // Both a rejection and a `Success(false)` (no farmer after setup) are passed back
                // unchanged.
                if (!farming.IsSuccess || !farming.Value)
                {
                    return farming;
                }

                // Looked up again because the farming response only reports whether a farmer
                // exists; `Farmer` created it during the `FarmFocus` call.
                TrollFarmer farmer = c.Troll.GetComponent<TrollFarmer>();
                bool forced = farmer != null && farmer.Force(c.Source);
                // No farmer, or `Force` refusing, gives a rejection that names the source, or
                // "that" when it is null.
                if (!forced)
                {
                    return OperationResponse<bool>.Rejected(
                        "the troll cannot break " + (c.Source != null ? c.Source.name : "that"));
                }

                return OperationResponse<bool>.Success(forced);
            }
        }

        internal sealed class FarmFocus : ICommandHandler<FarmFocusCommand, bool>
        {
            public OperationResponse<bool> Handle(FarmFocusCommand c)
            {
                MonsterAI ai;
                if (!Steerable(c.Troll, out ai))
                {
                    // The view is fetched again only for the warning. For example, a troll with an
                    // AI whose object another client owns logs "ai True, owner False".
                    ZNetView v = c.Troll != null ? c.Troll.GetComponent<ZNetView>() : null;
                    ModLog.Warn("TrollFarming: cannot send " + (c.Troll != null ? TrollTaming.Tag(c.Troll) : "?") +
                        " (ai " + (ai != null) + ", owner " + (v != null && v.IsOwner()) + ")");
                    return OperationResponse<bool>.Rejected(NotSteerable);
                }

                // A live follow is superseded.
                TrollTaming.StopFollow(ai);
                ai.SetPatrolPoint();

                // One hold at a time.
                TrollFarmer farmer = Farmer(c.Troll);
                // The troll's current position is handed to `Setup` as the place it farms around.
                farmer.Setup(c.Focus, c.Troll.transform.position, c.Announce);
                if (c.Announce)
                {
                    farmer.ResumeSpotWalk();
                }

                // An empty focus is logged as "default priority".
                ModLog.Info("TrollFarming: " + TrollTaming.Tag(c.Troll) + " farms '" +
                    (c.Focus.Length > 0 ? c.Focus : "default priority") +
                    (c.Announce ? " (no orders for a while)" : "") + "' around " + c.Troll.transform.position.ToString("F0"));
                // The value reports whether a `TrollFarmer` is on the troll after setup.
                return OperationResponse<bool>.Success(c.Troll.GetComponent<TrollFarmer>() != null);
            }
        }

        internal sealed class SendHome : ICommandHandler<SendHomeCommand, bool>
        {
            public OperationResponse<bool> Handle(SendHomeCommand c)
            {
                MonsterAI ai;
                if (!Steerable(c.Troll, out ai))
                {
                    return OperationResponse<bool>.Rejected(NotSteerable);
                }

                // Going through `Farmer` clears any arrival hold first and keeps one farmer per
                // troll.
                Farmer(c.Troll).SetupHome();
                ModLog.Info("TrollFarming: " + TrollTaming.Tag(c.Troll) + " walks to the owner's bed and waits");
                return OperationResponse<bool>.Success(c.Troll.GetComponent<TrollFarmer>() != null);
            }
        }

        internal sealed class Unload : ICommandHandler<UnloadCommand, bool>
        {
            public OperationResponse<bool> Handle(UnloadCommand c)
            {
                MonsterAI ai;
                if (!Steerable(c.Troll, out ai))
                {
                    return OperationResponse<bool>.Rejected(NotSteerable);
                }

                // The same path as `SendHome`, ending in the unload setup instead of the home
                // setup.
                Farmer(c.Troll).SetupUnload();
                ModLog.Info("TrollFarming: " + TrollTaming.Tag(c.Troll) + " goes to empty its backpack at the depot");
                return OperationResponse<bool>.Success(c.Troll.GetComponent<TrollFarmer>() != null);
            }
        }
    }
}
