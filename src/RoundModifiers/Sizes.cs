/*
 * Makes players giants (×1.5) or tiny (×0.62) in local matches. Start shuffles the players, makes
 * the first a giant and the second tiny, and decides the rest by coin flip. Resize scales each
 * root and restores the captured joint anchors and inertia. Movement force is scaled by 0.85 for
 * giants and 1.3 for tiny players. SizeOf and DamageFactor let other code read a player's size.
 * After the round, Stop keeps the sizes until Linger sees a map change, the menu or a new fight,
 * and then RevertNow undoes everything. StandSizePatch and PrefabPose support the resize.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace RoundModifiers
{
    internal static class Sizes
    {
        public const float Giant = 1.5f;
        public const float Tiny = 0.62f;

        /// <summary>
        /// Per-player originals captured on the first Resize: base scale, joint anchors, inertia
        /// tensors, All rigidbodies, and the non-weapon Parts with their prefab rest pose. Size and
        /// Force record what was applied, so that revert can undo it.
        /// </summary>
        private sealed class State
        {
            public Controller C;
            public Vector3 BaseScale;
            public Joint[] Joints;
            public Vector3[] Anchors;
            public Vector3[] Connected;
            public Rigidbody[] Parts;
            public Rigidbody[] All;
            public Vector3[] RestPos;
            public Vector3[] Inertia;
            public Quaternion[] RestRot;
            public Quaternion[] InertiaRot;
            public Movement Move;
            public float Size = 1f;
            public float Force = 1f;
        }

        private static readonly Dictionary<Controller, State> states = new Dictionary<Controller, State>();
        private static bool lingering;
        private static MapInfo endedOn;

        public static float SizeOf(Component c)
        {
            if (c == null || states.Count == 0) return 1f;
            var ctrl = c.GetComponent<Controller>();
            State s;
            return ctrl != null && states.TryGetValue(ctrl, out s) ? s.Size : 1f;
        }

        public static float DamageFactor(HealthHandler h)
        {
            float s = SizeOf(h);
            // Anything above 1.01 counts as a giant and takes half damage. Anything below 0.99
            // counts as tiny and takes 1.5× damage.
            return s > 1.01f ? 0.5f : s < 0.99f ? 1.5f : 1f;
        }

        public static void Start()
        {
            RevertNow();
            if (MatchmakingHandler.IsNetworkMatch) return;

            List<Controller> players = Players.List();
            for (int i = 0; i < players.Count; i++)
            {
                // A Fisher–Yates shuffle, so any player can land in the fixed giant and tiny
                // slots.
                int j = Random.Range(i, players.Count);
                Controller tmp = players[i]; players[i] = players[j]; players[j] = tmp;
            }
            for (int i = 0; i < players.Count; i++)
            {
                // Slot 0 is always a giant and slot 1 always tiny, so two players always get one
                // of each.
                bool g = i == 0 || (i != 1 && Random.value < 0.5f);
                var s = new State { C = players[i] };
                states[players[i]] = s;
                // A failed Resize is only logged. The player stays registered and still gets the
                // force change, which RevertNow later divides back out.
                try { Resize(s, g ? Giant : Tiny); }
                catch (Exception e) { Plugin.Log.LogWarning("Giants & Tiny: " + e); }
                s.Move = players[i].GetComponent<Movement>();
                s.Force = g ? 0.85f : 1.3f;
                if (s.Move != null)
                {
                    s.Move.forceMultiplier *= s.Force;
                    if (s.Move.rigsToMove != null)
                        foreach (var r in s.Move.rigsToMove) r.forceMultiplier *= s.Force;
                }
            }
        }

        public static void Stop()
        {
            if (states.Count == 0) return;
            var gm = GameManager.Instance;
            if (gm == null || GameManager.stillInMenu || MatchmakingHandler.IsNetworkMatch)
            {
                RevertNow();
                return;
            }
            // The sizes are kept after the round ends. The map is recorded so that Linger can spot
            // a change.
            lingering = true;
            endedOn = gm.currentMapInfo;
        }

        public static void Linger()
        {
            if (!lingering) return;
            var gm = GameManager.Instance;
            if (gm == null || gm.currentMapInfo != endedOn || GameManager.stillInMenu
                || MatchmakingHandler.IsNetworkMatch || GameManager.inFight)
            {
                RevertNow();
                return;
            }
            // While lingering, interpolation stays off exactly as it does during the round.
            FixedTick();
        }

        public static void RevertNow()
        {
            lingering = false;
            endedOn = null;
            foreach (var s in states.Values)
            {
                // Entries whose controller is gone are skipped, but the whole dictionary is still
                // cleared.
                if (s.C == null) continue;
                try { Resize(s, 1f); }
                catch (Exception e) { Plugin.Log.LogWarning("Giants & Tiny revert: " + e); }
                if (s.Move != null)
                {
                    s.Move.forceMultiplier /= s.Force;
                    if (s.Move.rigsToMove != null)
                        foreach (var r in s.Move.rigsToMove) r.forceMultiplier /= s.Force;
                }
            }
            states.Clear();
        }

        public static void FixedTick()
        {
            // Every rigidbody of a player whose size differs from 1 by at least 0.005 is forced to
            // no interpolation on every fixed step.
            foreach (var s in states.Values)
                if (s.All != null && Mathf.Abs(s.Size - 1f) >= 0.005f)
                    foreach (var r in s.All)
                        if (r != null && r.interpolation != RigidbodyInterpolation.None)
                            r.interpolation = RigidbodyInterpolation.None;
        }

        private static void Resize(State s, float k)
        {
            var c = s.C;
            var root = c.transform;
            // The first call captures the originals before any scaling, so a later Resize(s, 1f)
            // restores them exactly.
            if (s.Joints == null)
            {
                s.BaseScale = root.localScale;
                s.Joints = c.GetComponentsInChildren<Joint>(true);
                s.Anchors = new Vector3[s.Joints.Length];
                s.Connected = new Vector3[s.Joints.Length];
                for (int i = 0; i < s.Joints.Length; i++)
                {
                    s.Anchors[i] = s.Joints[i].anchor;
                    s.Connected[i] = s.Joints[i].connectedAnchor;
                }
                s.All = c.GetComponentsInChildren<Rigidbody>(true);
                s.Inertia = new Vector3[s.All.Length];
                s.InertiaRot = new Quaternion[s.All.Length];
                for (int i = 0; i < s.All.Length; i++)
                {
                    s.Inertia[i] = s.All[i].inertiaTensor;
                    s.InertiaRot[i] = s.All[i].inertiaTensorRotation;
                }
                var ps = new List<Rigidbody>();
                // Parts leaves out bodies under a Weapons component, so held weapons are not moved
                // into a rest pose.
                foreach (var r in s.All)
                    if (r.GetComponentInParent<Weapons>() == null) ps.Add(r);
                s.Parts = ps.ToArray();
                RestPose(s);
            }
            // Nothing happens when the size is already within 0.005 of k.
            if (Mathf.Abs(k - s.Size) < 0.005f) return;

            Transform fixP = Players.Torso(c) ?? root;
            Vector3 waist = fixP.position;
            root.localScale = s.BaseScale * k;
            // The root is shifted so the torso, or the root itself if there is no torso, keeps its
            // world position. Otherwise, scaling around the pivot would move the torso: at 1.5, a
            // torso 1 unit above the pivot would end up 1.5 units above it.
            root.position += waist - fixP.position;
            s.Size = k;

            var parts = s.Parts;
            var savedPos = new Vector3[parts.Length];
            var savedRot = new Quaternion[parts.Length];
            // If a rest pose exists, the live pose is saved and the parts are laid out in the
            // prefab pose relative to the scaled root.
            bool pose = s.RestPos != null;
            if (pose)
            {
                for (int i = 0; i < parts.Length; i++)
                {
                    savedPos[i] = parts[i].transform.position;
                    savedRot[i] = parts[i].transform.rotation;
                }
                for (int i = 0; i < parts.Length; i++)
                {
                    parts[i].transform.position = root.TransformPoint(s.RestPos[i]);
                    parts[i].transform.rotation = root.rotation * s.RestRot[i];
                }
            }
            var bodies = new HashSet<Rigidbody>(parts);
            // Pass 0 handles joints with both ends in Parts, or with no connected body, while the
            // rest pose is in place, and then restores the live pose. Pass 1 handles every other
            // joint in the live pose. Weapon joints are skipped. Turning off autoConfigure stops
            // Unity from recomputing the connected anchor, so the captured values stay. Without a
            // rest pose, no anchors are changed.
            for (int pass = 0; pass < 2 && pose; pass++)
            {
                for (int i = 0; i < s.Joints.Length; i++)
                {
                    var j = s.Joints[i];
                    if (j == null || j.GetComponent<Weapon>() != null) continue;
                    if ((bodies.Contains(j.GetComponent<Rigidbody>())
                        && (j.connectedBody == null || bodies.Contains(j.connectedBody))) == (pass == 1)) continue;
                    j.autoConfigureConnectedAnchor = false;
                    j.anchor = s.Anchors[i];
                    j.connectedAnchor = s.Connected[i];
                }
                if (pass == 0)
                    for (int i = 0; i < parts.Length; i++)
                    {
                        parts[i].transform.position = savedPos[i];
                        parts[i].transform.rotation = savedRot[i];
                    }
            }

            for (int i = 0; i < s.All.Length; i++)
            {
                var r = s.All[i]; var it = s.Inertia[i];
                // Saved tensors with any non-positive component are not written back.
                if (r == null || it.x <= 0f || it.y <= 0f || it.z <= 0f) continue;
                r.inertiaTensor = it;
                r.inertiaTensorRotation = s.InertiaRot[i];
            }
        }

        /// <summary>
        /// Only parts with a match in the player prefab are kept. If none match, Parts is left as
        /// it was and RestPos stays null, so Resize skips the pose and anchor steps.
        /// </summary>
        private static void RestPose(State s)
        {
            var found = new List<Rigidbody>();
            var pos = new List<Vector3>();
            var rot = new List<Quaternion>();
            foreach (var r in s.Parts)
            {
                Vector3 p;
                Quaternion q;
                if (!PrefabPose.Find(s.C, r.transform, out p, out q))
                {
                    Plugin.Log.LogInfo("Giants & Tiny: " + r.name + " isn't part of the player prefab; left as it is.");
                    continue;
                }
                found.Add(r); pos.Add(p); rot.Add(q);
            }
            if (found.Count == 0) { Plugin.Log.LogWarning("Giants & Tiny: no standing pose found."); return; }
            s.Parts = found.ToArray();
            s.RestPos = pos.ToArray();
            s.RestRot = rot.ToArray();
        }
    }

    internal static class PrefabPose
    {
        /// <summary>
        /// Builds the slash-separated path from t up to the controller, leaving the controller out,
        /// and looks up the same path in the prefab. For Arm/Hand this returns Hand's pose relative
        /// to the prefab root. It fails for the controller itself, for transforms outside it, and
        /// when there is no prefab.
        /// </summary>
        public static bool Find(Controller c, Transform t, out Vector3 pos, out Quaternion rot)
        {
            pos = Vector3.zero; rot = Quaternion.identity;
            var prefab = ControllerHandler.Instance != null ? ControllerHandler.Instance.playerPrefab : null;
            if (prefab == null || c == null || t == null || !t.IsChildOf(c.transform) || t == c.transform) return false;
            string path = t.name;
            for (var p = t.parent; p != null && p != c.transform; p = p.parent) path = p.name + "/" + path;
            var match = prefab.transform.Find(path);
            if (match == null) return false;
            pos = prefab.transform.InverseTransformPoint(match.position);
            rot = Quaternion.Inverse(prefab.transform.rotation) * match.rotation;
            return true;
        }

        public static bool PlaceNextTo(Controller c, Transform part, Transform other)
        {
            Vector3 pp, po; Quaternion pr, qr;
            if (!Find(c, part, out pp, out pr) || !Find(c, other, out po, out qr)) return false;
            // prefab is how far other has rotated away from its prefab orientation in the
            // controller's frame. Applying it to part's prefab rotation and offset keeps part
            // placed next to other as in the prefab.
            Quaternion prefab = other.rotation * Quaternion.Inverse(c.transform.rotation * qr);
            part.rotation = prefab * (c.transform.rotation * pr);
            // TransformVector applies the controller's scale to the offset, so the spacing follows
            // the player's size.
            part.position = other.position + prefab * c.transform.TransformVector(pp - po);
            return true;
        }
    }

    [HarmonyPatch(typeof(Standing), "Stand")]
    internal static class StandSizePatch
    {
        /// <summary>
        /// For a resized player, shortestDistanceFromHeadToGround is divided by the size during
        /// Stand, and the postfix restores it afterwards. A __state of −1 means nothing was
        /// changed. With 2 as the distance, a 1.5 giant sees 1.33 and a 0.62 tiny player sees about
        /// 3.23.
        /// </summary>
        static void Prefix(Standing __instance, out float __state)
        {
            __state = -1f;
            float k = Sizes.SizeOf(__instance);
            if (Mathf.Abs(k - 1f) < 0.005f) return;
            var ci = __instance.GetComponent<CharacterInformation>();
            if (ci == null) return;
            __state = ci.shortestDistanceFromHeadToGround;
            ci.shortestDistanceFromHeadToGround = __state / k;
        }

        static void Postfix(Standing __instance, float __state)
        {
            if (__state < 0f) return;
            var ci = __instance.GetComponent<CharacterInformation>();
            if (ci != null) ci.shortestDistanceFromHeadToGround = __state;
        }
    }
}
