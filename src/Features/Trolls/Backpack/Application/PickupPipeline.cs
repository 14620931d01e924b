using System;
using KydlCore.Core;
using SteveTheTroll.Features.Trolls.Backpack.Domain;

namespace SteveTheTroll.Features.Trolls.Backpack.Application {
    // Guards a pickup: rejected when another client owns the troll, ignored while a chest is open,
    // the backpack is full or the tick's budget is used; otherwise the drop rule decides.
    internal sealed class PickupPipeline {
        /// <summary>
        /// These texts are the reasons the pipeline returns, so callers or tests comparing them
        /// depend on the wording.
        /// </summary>
        internal const string NotOwner = "another client owns the troll";
        internal const string ChestOpen = "a backpack chest is open";
        internal const string Full = "the backpack is full";
        internal const string Budget = "the tick's time budget is used";

        private readonly OperationPipeline<PickupInput, PickupAction> _pipeline;

        internal PickupPipeline(Action<string> trace = null) {
            // The guards are checks on ownership, an open chest, a full backpack and the budget;
            // the drop rule runs only when all of them pass.
            _pipeline = new OperationPipeline<PickupInput, PickupAction>("PickupPipeline",
                    i => OperationResponse<PickupAction>.Success(PickupRules.ForDrop(i.DropValid, i.DropOwned), ""))
                .Validate("troll owner", i => ValidationResult.RejectUnless(i.TrollOwner, NotOwner))
                .Validate("chest open", i => ValidationResult.IgnoreUnless(!i.ChestOpen, ChestOpen))
                .Validate("full", i => ValidationResult.IgnoreUnless(!i.Full, Full))
                .Validate("budget", i => ValidationResult.IgnoreUnless(!i.BudgetUsed, Budget));
            // A null trace is passed on as it stands.
            _pipeline.Trace = trace;
        }

        internal OperationResponse<PickupAction> Evaluate(PickupInput input) {
            return _pipeline.Run(input);
        }
    }
}
