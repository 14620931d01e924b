/*
 * Console command stt_coming that previews the big green first-tame announcement through
 * Notify.Big and tells the console whether a local player saw it.
 */
using KydlCore.Common;
using SteveTheTroll.Presentation.Notifications;

namespace SteveTheTroll.Testing.Commands
{
    /// <summary>Preview of the big "X is coming!" message the first time a troll is tamed.</summary>
    internal sealed class ComingPreviewCommand : SttCommand
    {
        public override string Name => "stt_coming";

        public override string Help =>
            "SteveTheTroll: show the big 'X is coming!' message of the first tamed troll (preview only)";

        protected override void Execute(string[] args)
        {
            // Falls back to Spencer when there are no arguments or the first is empty; otherwise
            // all arguments are joined, so "stt_coming Big Al" names "Big Al".
            string name = args != null && args.Length > 0 && args[0].Length > 0 ? string.Join(" ", args) : "Spencer";
            bool shown = Notify.Big(Loc.T("stevethetroll_troll_coming", name), Notify.Kind.Good);
            ModLog.Info($"ComingPreviewCommand: '{name} is coming!' preview shown {shown}");
            Console.instance.Print("stt_coming: " + (shown ? "shown" : "no player in the world"));
        }
    }
}
