/*
 * Adapts a MonsterAI and its Character to ITrollMovement. MoveTo and LookAt go through delegates
 * that are bound once, when the type is first used, to BaseAI methods found by name through
 * Harmony's AccessTools. SelfCheck reports whether both delegates were found. Position and Forward
 * read the body's transform directly, so they need a non-null body.
 */
using System;
using HarmonyLib;
using SteveTheTroll.Features.Trolls.Contracts;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Movement.Infrastructure
{
    /// <summary>
    /// Passthrough to BaseAI.MoveTo / LookAt.
    /// </summary>
    internal sealed class ValheimTrollMovement : ITrollMovement
    {
        internal static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveToFn =
            AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
                AccessTools.Method(typeof(BaseAI), "MoveTo"));

        internal static readonly Action<BaseAI, Vector3> LookAtFn =
            AccessTools.MethodDelegate<Action<BaseAI, Vector3>>(
                AccessTools.Method(typeof(BaseAI), "LookAt"));

        /// <summary>
        /// Speed threshold in metres per second above which the body counts as moving; a null body
        /// always counts as still.
        /// </summary>
        private const float MovingSpeed = 0.3f;

        private readonly MonsterAI _ai;
        private readonly Character _body;

        internal ValheimTrollMovement(Character body, MonsterAI ai)
        {
            _body = body;
            _ai = ai;
        }

        public bool IsMoving
        {
            get
            {
                return _body != null && _body.GetVelocity().magnitude > MovingSpeed;
            }
        }

        public Vector3 Position { get { return _body.transform.position; } }
        public Vector3 Forward { get { return _body.transform.forward; } }

        /// <summary>
        /// Passes the step time, destination, stop distance and run flag straight to BaseAI.MoveTo
        /// and returns its result unchanged.
        /// </summary>
        public bool MoveTo(float dt, Vector3 destination, float arriveMetres, bool run)
        {
            return MoveToFn((BaseAI)_ai, dt, destination, arriveMetres, run);
        }

        public void LookAt(Vector3 point)
        {
            LookAtFn((BaseAI)_ai, point);
        }

        public bool IsLookingAt(Vector3 point, float maxDegrees)
        {
            return ((BaseAI)_ai).IsLookingAt(point, maxDegrees, false);
        }

        public void Stop()
        {
            ((BaseAI)_ai).StopMoving();
        }

        internal static bool SelfCheck()
        {
            return MoveToFn != null && LookAtFn != null;
        }
    }
}
