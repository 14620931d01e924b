using System;
using HarmonyLib;
using SteveTheTroll.Features.Trolls.Contracts;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Movement.Infrastructure;

/// <summary>
/// The troll's movement through the game's own AI and its body.
/// </summary>
internal sealed class ValheimTrollMovement : ITrollMovement
{
    /// <summary>A troll moving at regular walking/running speed - standing still shows zero.</summary>
    private const float MovingSpeed = 0.3f;

    // Valheim's protected BaseAI move/steer methods, reflected once.
    internal static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveToFn =
        AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
            AccessTools.Method(typeof(BaseAI), "MoveTo"), null, true);

    /// <summary>
    /// MoveTo and LookAt call these delegates directly, so SelfCheck must pass before either is
    /// used.
    /// </summary>
    internal static readonly Action<BaseAI, Vector3> LookAtFn =
        AccessTools.MethodDelegate<Action<BaseAI, Vector3>>(
            AccessTools.Method(typeof(BaseAI), "LookAt"), null, true);

    private readonly MonsterAI _ai;
    private readonly Character _body;

    internal ValheimTrollMovement(Character body, MonsterAI ai) { _body = body; _ai = ai; }

    /// <summary>
    /// A troll moving no faster than 0.3 m/s counts as standing still.
    /// </summary>
    public bool IsMoving => _body != null && _body.GetVelocity().magnitude > MovingSpeed;

    /// <summary>The body's own feet position.</summary>
    public Vector3 Position => _body.transform.position;

    /// <summary>The body's facing.</summary>
    public Vector3 Forward => _body.transform.forward;

    /// <summary>
    /// Returns the game's own MoveTo answer unchanged.
    /// </summary>
    public bool MoveTo(float dt, Vector3 destination, float arriveMetres, bool run) =>
        MoveToFn(_ai, dt, destination, arriveMetres, run);

    public void LookAt(Vector3 point) => LookAtFn(_ai, point);

    public bool IsLookingAt(Vector3 point, float maxDegrees) => _ai.IsLookingAt(point, maxDegrees);

    public void Stop()
    {
        // A ridden troll is left alone here.
        if (TrollRiding.Is(_body)) return;
        // The AI stop comes first. The body's move direction and run flag are then cleared as
        // well, so the body does not keep the last ones it was given.
        _ai.StopMoving();
        if (_body != null)
        {
            // Clear the body's move direction and run flag too:
            _body.SetMoveDir(Vector3.zero);
            _body.SetRun(false);
        }
    }

    /// <summary>
    /// Init self-check: the reflected BaseAI move/steer delegates resolve against this build of
    /// the game.
    /// </summary>
    internal static bool SelfCheck() => MoveToFn != null && LookAtFn != null;
}
