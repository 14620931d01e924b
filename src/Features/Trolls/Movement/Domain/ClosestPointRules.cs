namespace SteveTheTroll.Features.Trolls.Movement.Domain;

/// <summary>The kind of a collider, as the closest-point query sees it.</summary>
internal enum ColliderShape { Box, Sphere, Capsule, ConvexMesh, ConcaveMesh, Other }

/// <summary>
/// Which collider shapes the closest-point query can answer exactly. Plain data in, plain answer
/// out, so this is the testable half (does-it-qualify).
/// </summary>
internal static class ClosestPointRules
{
    /// <summary>
    /// True for the shapes the query answers directly. A mesh counts only when it is convex: the
    /// closest point of a concave mesh can sit on its far side.
    /// </summary>
    internal static bool ExactSupported(ColliderShape shape) =>
        shape == ColliderShape.Box || shape == ColliderShape.Sphere || shape == ColliderShape.Capsule
        || shape == ColliderShape.ConvexMesh;
}
