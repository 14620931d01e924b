using System.Collections.Generic;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Testing.TestHooks;

/// <summary>
/// Sits on the player and, four times a second, looks for living tamed trolls closer than <see cref="ContactMetres"/> (horizontally).
/// Each contact is counted and warned about, at most once every 5 seconds per troll.
/// </summary>
internal sealed class TestProximityWatch : MonoBehaviour
{
  /// <summary>
  /// Horizontal distance, in metres, below which a troll counts as a contact.
  /// </summary>
  internal const float ContactMetres = 4f;

  /// <summary>
  /// Keyed by Unity instance ID, so an entry lives only as long as that object; static, so it is
  /// shared by every watch instance and cleared only by ResetCounts.
  /// </summary>
  private static readonly Dictionary<int, float> LastLog = new Dictionary<int, float>();

  private float _next;

  /// <summary>
  /// Contacts logged since the last <see cref="ResetCounts"/>.
  /// </summary>
  internal static int Contacts { get; private set; }

  /// <summary>
  /// The closest horizontal distance of a troll seen since the last <see cref="ResetCounts"/>.
  /// </summary>
  internal static float Closest { get; private set; } = float.MaxValue;

  /// <summary>
  /// Starts the counts afresh.
  /// </summary>
  internal static void ResetCounts()
  {
    Contacts = 0;
    // MaxValue means "no troll seen yet"; any real distance replaces it through Mathf.Min.
    Closest = float.MaxValue;
    LastLog.Clear();
  }

  private void Update()
  {
    if (Time.time < _next)
    {
      return;
    }

    // Throttles the scan to once every 0.25 s, four times a second, rather than every frame.
    _next = Time.time + 0.25f;
    Vector3 position = transform.position;

    foreach (Character character in Character.GetAllCharacters())
    {
      if (character == null || character.IsDead() || !character.IsTamed() || !TrollTaming.IsTroll(character))
      {
        continue;
      }

      Vector3 offset = character.transform.position - position;
      // Height is dropped so a troll on a ledge above or below still counts as close.
      offset.y = 0f;
      float distance = offset.magnitude;

      if (distance >= ContactMetres)
      {
        continue;
      }

      // Closest is updated even while the 5 s log cooldown below suppresses the warning.
      Closest = Mathf.Min(Closest, distance);
      int id = character.GetInstanceID();

      // Within 5 s of the last warning for this troll, the contact is neither counted nor logged.
      if (LastLog.TryGetValue(id, out float last) && Time.time - last < 5f)
      {
        continue;
      }

      LastLog[id] = Time.time;
      Contacts++;
      ModLog.Warn("TestProximityWatch: " + TrollTaming.Tag(character) + " is " + distance.ToString("F1") + " m from the player (contact " + Contacts +
        " since stt.reset) at " + character.transform.position.ToString("F0"));
    }
  }
}
