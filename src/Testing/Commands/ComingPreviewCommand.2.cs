using KydlCore.Common;
using SteveTheTroll.Presentation.Notifications;
using UnityEngine;

namespace SteveTheTroll.Testing.Commands;

/// <summary>
/// <c>stt_coming [name]</c> – previews the big "X is coming!" message of the first tamed troll's notification
/// (localized <c>stevethetroll_troll_coming</c>) without needing a spawn.
/// </summary>
internal sealed class ComingPreviewCommand : Jotunn.Entities.ConsoleCommand
{
  /// <inheritdoc />
  public override string Name => "stt_coming";

  /// <inheritdoc />
  public override string Help => "SteveTheTroll: show the big 'X is coming!' message of the first tamed troll (preview only)";

  /// <inheritdoc />
  public override void Run(string[] args)
  {
    // Every argument is joined, so a name with spaces works without quotes.
    string who = args != null && args.Length > 0 && args[0].Length > 0 ? string.Join(" ", args) : "Spencer";

    bool shown = Notify.Big(Loc.T("stevethetroll_troll_coming", who), Notify.Kind.Good);
    ModLog.Info("ComingPreviewCommand: '" + who + " is coming!' preview shown " + shown);
    // A false result from Notify.Big is reported as no player in the world.
    Console.instance.Print("stt_coming: " + (shown ? "shown" : "no player in the world"));
  }
}
