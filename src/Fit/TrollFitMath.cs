using UnityEngine;

namespace SteveTheTroll.Fit
{
    // The little bits of maths behind fitting the armour, kept apart from Valheim.
    public static class TrollFitMath
    {
        /// <summary>
        /// Upper limit, in degrees, on how far the figure may turn away from the foot direction.
        /// </summary>
        public const float MaxFootTurnDeg = 75f;

        // "Rig:LeftFoot" -> "Rig:LeftToeBase"
        public static string ToeOf(string footBone)
        {
            return footBone.Replace("Foot", "ToeBase");
        }

        public static Vector3 Flat(Vector3 dir, Vector3 fallback) { return FitGeometry.Flat(dir, fallback); }

        public static Vector3 FootForward(Transform foot, Transform toe, Vector3 playerForward)
        {
            // Without both bones there is no foot direction, so the player's facing, flattened, is
            // used; Vector3.forward covers a facing that points straight up or down.
            if (foot == null || toe == null) { return Flat(playerForward, Vector3.forward); }
            // A foot with no parent gets a straight-down shin, so the result still has a shin to
            // measure against.
            Vector3 shin = foot.parent != null ? (foot.position - foot.parent.position) : Vector3.down;
            return FitGeometry.FootForward(toe.position - foot.position, shin, playerForward);
        }

        public static void Place(Vector3 footPos, Vector3 footForward, bool leftFoot,
            float forward, float side, float up, float yawDeg, float bottomBelowPivot,
            out Vector3 position, out Quaternion rotation)
        {
            position = FitGeometry.FootFramePosition(footPos, footForward, leftFoot, forward, side, up, bottomBelowPivot);
            // Only yaw is applied, so the figure stays upright on a sloping foot.
            rotation = Quaternion.Euler(0, FitGeometry.FigureYawDeg(footForward, yawDeg), 0);
        }


        // The pose: bone i gets rest.i * delta.i. Returns
        // how many bones it actually moved, so a broken armour shows up instead of hides.
        public static int ApplyPose(Transform[] bones, Quaternion[] rest, Quaternion[] delta, Quaternion[] extra)
        {
            int moved = 0;
            for (int i = 0; i < bones.Length; i++)
            {
                // A missing bone is skipped and not counted, which is how a rig without a bone
                // shows up in the return value.
                if (bones[i] == null) { continue; }
                Quaternion q = rest[i] * delta[i];
                if (extra != null && i < extra.Length) { q *= extra[i]; }
                bones[i].localRotation = q;
                moved++;
            }
            return moved;
        }

        // The lowest point of the armour in world space, found by baking it - a SkinnedMeshRenderer
        // without updateWhenOffscreen keeps its bounds at the rest pose, so read the baked mesh.
        // "scratch" is the scratch Mesh to bake into.
        // Logging goes nowhere unless someone points it elsewhere.
        public static System.Action<string> Log = (s => { });
        public static System.Action<string> Warn = (s => { });

        public static bool MeasureY(SkinnedMeshRenderer body, Mesh scratch, out float minY, out float maxY)
        {
            // These stay MaxValue/MinValue on an empty mesh; callers must check the return value
            // before using them.
            minY = float.MaxValue; maxY = float.MinValue;
            if (body == null || scratch == null) { Warn("TrollFitMath: MeasureY without " + (body == null ? "body" : "scratch mesh")); return false; }
            body.BakeMesh(scratch);
            // Scale is left out on purpose: BakeMesh already bakes the renderer's scale into the
            // vertices, and applying it again would scale them twice.
            Matrix4x4 toWorld = Matrix4x4.TRS(body.transform.position, body.transform.rotation, Vector3.one);
            var verts = scratch.vertices;
            for (int i = 0; i < verts.Length; i++)
            {
                float y = toWorld.MultiplyPoint3x4(verts[i]).y;
                if (y < minY) { minY = y; }
                if (y > maxY) { maxY = y; }
            }
            Log("TrollFitMath: MeasureY " + body.name + " " + verts.Length + " verts, y " + minY.ToString("F3") + " .. " + maxY.ToString("F3") + " m");
            // Returns false for a mesh with no vertices even after a bake.
            return verts.Length > 0;
        }

        // Lay the club: turn it with the figure, scale the log so its longest side is
        // "lengthRatio" model-heights, and centre it on the hand, with "offset" (model-heights,
        // figure space) to push the whole thing.
        // Returns its length, so the lab can tell you whether the footprint is right.
        public static float PlaceLog(Transform logRoot, MeshFilter logMesh,
            Transform figure, Transform hand, float height, float lengthRatio,
            Vector3 offsetRatio, Vector3 euler)
        {
            return PlaceLog(logRoot, logMesh, figure, hand, height, lengthRatio, offsetRatio, euler, Vector3.zero, Quaternion.identity);
        }

        public static float PlaceLog(Transform logRoot, MeshFilter logMesh,
            Transform figure, Transform hand, float height, float lengthRatio,
            Vector3 offsetRatio, Vector3 euler, Vector3 extraOffset, Quaternion extraTurn)
        {
            // Any missing part returns a length of 0, which callers can tell apart from a real
            // length.
            if (logRoot == null || logMesh == null || logMesh.sharedMesh == null || figure == null || hand == null)
            {
                Warn("TrollFitMath: PlaceLog missing a part");
                return 0;
            }
            offsetRatio = FitGeometry.LogOffsetRatio(offsetRatio, extraOffset, height);
            // Rotation is set absolutely, but scale is multiplied into the existing localScale, so
            // calling this twice on the same root scales it twice.
            logRoot.rotation = figure.rotation * extraTurn * Quaternion.Euler(euler);
            Vector3 size = logMesh.sharedMesh.bounds.size;
            float longest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            logRoot.localScale *= FitGeometry.LogScaleFactor(size, logMesh.transform.lossyScale.x, lengthRatio, height);
            // where the stick now sits, and where the figure needs it
            Vector3 centre = logMesh.transform.TransformPoint(logMesh.sharedMesh.bounds.center);
            Vector3 wantMid = hand.position + figure.rotation * (offsetRatio * height);
            logRoot.position += wantMid - centre;
            // Uses lossyScale.x alone, which assumes the log is scaled evenly; the bounds are
            // local, so this is world length only along that axis.
            float len = longest * logMesh.transform.lossyScale.x;
            Log("TrollFitMath: PlaceLog length " + len.ToString("F3") + " m (want "
                + (lengthRatio * height).ToString("F3") + "), lossy " + logMesh.transform.lossyScale.ToString("F4"));
            return len;
        }

        // the turn part of the log placement, on its own so it can be tested too
        public static Quaternion LogTurn(float yawDeg, float pitchDeg, float rollDeg)
        {
            // Applied yaw, then pitch, then roll in the parent frame: roll turns about the
            // already-pitched forward axis.
            return Quaternion.AngleAxis(yawDeg, Vector3.up) * Quaternion.AngleAxis(pitchDeg, Vector3.right)
                * Quaternion.AngleAxis(rollDeg, Vector3.forward);
        }

        // "The knuckles of the right hand in a line", as a direction the tuner sees.
        public static Vector3 KnuckleLine(Transform figure)
        {
            Transform a = FindDeep(figure, "RightHandIndex1");
            Transform b = FindDeep(figure, "RightHandRing1");
            if (a == null || b == null) { return Vector3.zero; }
            return (b.position - a.position).normalized;
        }

        // The body is the skinned mesh with the most vertices.
        public static SkinnedMeshRenderer FindBody(Transform root)
        {
            SkinnedMeshRenderer best = null;
            // Passing true includes inactive children, so a hidden body can still be found.
            foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.sharedMesh == null) { continue; }
                // A tie keeps the first renderer found; renderers without a mesh are ignored.
                if (best == null || smr.sharedMesh.vertexCount > best.sharedMesh.vertexCount) { best = smr; }
            }
            return best;
        }

        /// <summary>
        /// Depth-first, so with duplicate names the first match in child order wins; the root
        /// itself is checked first.
        /// </summary>
        public static Transform FindDeep(Transform root, string name)
        {
            if (root.name == name) { return root; }
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindDeep(root.GetChild(i), name);
                if (found != null) { return found; }
            }
            return null;
        }

        // Every bone the figure can move.
        public static readonly string[] PosedBones = new string[] { "Root", "Spine0", "Spine1", "Spine2", "Head", "LeftUpLeg", "LeftLeg", "LeftFoot", "RightUpLeg", "RightLeg", "RightFoot", "LeftShoulder", "LeftArm", "LeftForeArm", "LeftHand", "RightShoulder", "RightArm", "RightForeArm", "RightHand", "RightHandIndex1", "RightHandIndex2", "RightHandIndex3", "RightHandMiddle1", "RightHandMiddle2", "RightHandMiddle3", "RightHandRing1", "RightHandRing2", "RightHandRing3", "RightHandThumb1", "RightHandThumb2", "RightHandThumb3", "LeftHandIndex1", "LeftHandIndex2", "LeftHandIndex3", "LeftHandMiddle1", "LeftHandMiddle2", "LeftHandMiddle3", "LeftHandRing1", "LeftHandRing2", "LeftHandRing3", "LeftHandThumb1", "LeftHandThumb2", "LeftHandThumb3" };
    }
}
