/*
 * Decides the step for one stack during an unload. UnloadInput carries what the caller knows about
 * the troll and the chests, and UnloadPipeline passes it to an OperationPipeline. That pipeline's
 * two checks can turn the request away, and its final step maps ChestWithRoom, Built and MaxNew
 * through UnloadRules.ForStack.
 */
using System;
using KydlCore.Core;
using SteveTheTroll.Features.Trolls.Backpack.Domain;

namespace SteveTheTroll.Features.Trolls.Backpack.Application {
    internal readonly struct UnloadInput {
        internal bool TrollOwner { get; }
        internal bool HasBackpackData { get; }
        internal bool ChestWithRoom { get; }
        /// <summary>
        /// Built and MaxNew only matter when no chest has room: ForStack leaves the stack once
        /// Built reaches MaxNew. For example, Built 2 with MaxNew 2 gives Leave, while Built 1 with
        /// MaxNew 2 gives BuildDepot.
        /// </summary>
        internal int Built { get; }
        internal int MaxNew { get; }
        internal UnloadInput(bool trollOwner, bool hasBackpackData, bool chestWithRoom, int built, int maxNew) {
            TrollOwner = trollOwner;
            HasBackpackData = hasBackpackData;
            ChestWithRoom = chestWithRoom;
            Built = built;
            MaxNew = maxNew;
        }
    }

    // Guards an unload: rejected when another client owns the troll, ignored without backpack
    // data; otherwise the stack rule decides.
    internal sealed class UnloadPipeline {
        internal const string NotOwner = "another client owns the troll";
        internal const string NoData = "the troll has no backpack data";

        private readonly OperationPipeline<UnloadInput, UnloadStep> _pipeline;

        internal UnloadPipeline(Action<string> trace = null) {
            _pipeline = new OperationPipeline<UnloadInput, UnloadStep>("UnloadPipeline",
                    i => OperationResponse<UnloadStep>.Success(UnloadRules.ForStack(i.ChestWithRoom, i.Built, i.MaxNew), ""))
                .Validate("troll owner", i => ValidationResult.RejectUnless(i.TrollOwner, NotOwner))
                .Validate("backpack data", i => ValidationResult.IgnoreUnless(i.HasBackpackData, NoData));
            // The trace callback is null unless one is passed, and it is set only after all checks
            // are attached.
            _pipeline.Trace = trace;
        }

        internal OperationResponse<UnloadStep> Evaluate(UnloadInput input) {
            return _pipeline.Run(input);
        }
    }
}
