using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Testing.TestHooks
{
    // Holds a dropped body kinematic until a terrain collider is under it, then
    // sets it on the ground. If the ground never comes, a timeout lets the body
    // go rather than holding it forever.
    internal sealed class SpawnHold : MonoBehaviour
    {
        const float MaxSeconds = 15f;

        Rigidbody _body;
        float _since;

        // True when a terrain collider lies under the point.
        internal static bool GroundReady(Vector3 at)
        {
            // Cast from 5 m above the point, down to 75 m below it, against the terrain layer
            // only.
            return Physics.Raycast(at + Vector3.up * 5f, Vector3.down, 80f, LayerMask.GetMask("terrain"));
        }

        void Awake()
        {
            _body = GetComponent<Rigidbody>();
            _since = Time.time;
            if (_body != null)
            {
                // Kinematic so the body cannot fall through ground whose collider has not loaded
                // yet.
                _body.isKinematic = true;
            }
        }

        void FixedUpdate()
        {
            RaycastHit hit;
            bool onGround = Physics.Raycast(transform.position + Vector3.up * 5f, Vector3.down, out hit, 80f,
                                            LayerMask.GetMask("terrain"));
            // Once 15 s pass the body is let go even with no terrain under it.
            bool timedOut = Time.time - _since > MaxSeconds;
            if (!onGround && !timedOut)
            {
                return;
            }
            if (onGround)
            {
                // Lifted 0.3 m above the hit so the body does not start inside the collider.
                transform.position = hit.point + Vector3.up * 0.3f;
            }
            if (_body != null)
            {
                _body.isKinematic = false;
                // Velocity is zeroed so the body does not carry speed from before the hold.
                _body.linearVelocity = Vector3.zero;
            }
            ModLog.Info($"SpawnHold: {name}" + (onGround ? $" set down on the terrain collider at {transform.position:F0}" : " released WITHOUT a terrain collider under it") + $" after {Time.time - _since:F1} s");
            // Only this component is removed; the body stays.
            Destroy(this);
        }
    }
}
