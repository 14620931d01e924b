using System.Collections.Generic;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Contracts;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Testing.TestHooks;

/// <summary>
/// Measures how close every tamed troll comes to the player, and logs any that gets inside
/// <see cref="ContactMetres"/>, without touching its AI.
/// </summary>
internal sealed class TestProximityWatch : MonoBehaviour
{
    /// <summary>
    /// Horizontal radius in metres. A troll nearer than this is logged and counted, and only these
    /// distances can lower Closest.
    /// </summary>
    internal const float ContactMetres = 4f;

    private float _next;
    internal static int Contacts { get; private set; }

    internal static float Closest { get; private set; } = float.MaxValue;

    /// <summary>Clears the record before a run, so the result is that run's alone.</summary>
    internal static void ResetCounts()
    {
        Contacts = 0;
        Closest = float.MaxValue;
        LastLog.Clear();
    }

    /// <summary>
    /// Last log time per troll instance ID. Entries stay until ResetCounts, so the 5 s spacing also
    /// holds across watcher instances.
    /// </summary>
    private static readonly Dictionary<int, float> LastLog = new();

    private void Update()
    {
        if (Time.time < _next)
        {
            return;
        }

        // Samples four times a second rather than every frame.
        _next = Time.time + 0.25f;
        Vector3 player = transform.position;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null || character.IsDead() || !character.IsTamed()
                || !TrollTaming.IsTroll(character) || TrollRiding.Is(character))
            {
                continue;
            }

            Vector3 delta = character.transform.position - player;
            // Height is ignored, so a troll on a ledge just above the player still counts as
            // contact.
            delta.y = 0f;
            float distance = delta.magnitude;
            if (distance >= ContactMetres)
            {
                continue;
            }

            // Closest is updated before the 5 s throttle, so throttled sightings still lower it.
            // Contacts counts only logged sightings.
            Closest = Mathf.Min(Closest, distance);
            int id = character.GetInstanceID();
            if (LastLog.TryGetValue(id, out float last) && Time.time - last < 5f)
            {
                continue; // once per 5s per troll, so a run stays readable
            }

            LastLog[id] = Time.time;
            Contacts++;
            ModLog.Warn($"TestProximityWatch: {TrollTaming.Tag(character)} is {distance:F1} m from the "
                        + $"player (contact {Contacts} since stt.reset) at "
                        + $"{character.transform.position:F0}");
        }
    }
}
