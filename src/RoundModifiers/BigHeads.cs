using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoundModifiers
{
    // Bigger heads, set on the `PrefabPose` the others here use.
    //
    // Scaling the head moves its joints away from where they held it. After the
    // scale, the head is set back to where the body's own standing pose puts it,
    // and each of the head's joints to the anchor it had under that pose. The
    // same happens for every joint elsewhere on the body that points at the head.
    internal static class BigHeads
    {
        private const float Scale = 2.1f;

        /// <summary>
        /// Holds one entry per scaled player until Stop restores them and clears the list.
        /// </summary>
        private static readonly List<Saved> saved = new List<Saved>();

        private sealed class Saved
        {
            public Controller C;
            public Transform Head;
            public Vector3 Scale;
            public Joint[] On;
            public Vector3[] Anchor;
            public Joint[] To;
            public Vector3[] Connected;
            public List<Transform> Sprites = new List<Transform>();
            public List<Vector3> SpriteScales = new List<Vector3>();
        }

        public static void Start()
        {
            // Network matches are left unchanged; only offline rounds scale heads.
            if (MatchmakingHandler.IsNetworkMatch) return;
            foreach (Controller c in Players.List())
            {
                Transform h = Players.Head(c);
                if (h == null) continue;
                Saved s = new Saved { C = c, Head = h, Scale = h.localScale };
                // The joints on the head, and those elsewhere on the character
                // that point at the head's body.
                Rigidbody body = h.GetComponent<Rigidbody>();
                s.On = h.GetComponents<Joint>();
                s.Anchor = Array.ConvertAll(s.On, j => j.anchor);
                List<Joint> to = new List<Joint>();
                // Without a Rigidbody on the head no joint can point at it, so the list stays
                // empty.
                if (body != null)
                    foreach (Joint j in c.GetComponentsInChildren<Joint>(true))
                        if (j.connectedBody == body) to.Add(j);
                s.To = to.ToArray();
                s.Connected = Array.ConvertAll(s.To, j => j.connectedAnchor);
                h.localScale = s.Scale * Scale;
                Reset(s);
                foreach (HeadRenderer r in c.GetComponentsInChildren<HeadRenderer>(true))
                {
                    s.Sprites.Add(r.transform);
                    s.SpriteScales.Add(r.transform.localScale);
                    r.transform.localScale *= Scale;
                }
                // A missing sprite is only logged; the head itself still grows.
                if (s.Sprites.Count == 0)
                    Plugin.Log.LogWarning("Big Heads: no head sprite on P" + (c.playerID + 1) + ".");
                saved.Add(s);
            }
        }

        public static void Stop()
        {
            foreach (Saved s in saved)
            {
                // A head destroyed during the round is skipped, along with its joints and sprites.
                if (s.Head == null) continue;
                // The original scale goes back before the joints are re-seated, so the saved
                // anchors line up with the size they were taken at.
                s.Head.localScale = s.Scale;
                Reset(s);
                for (int i = 0; i < s.Sprites.Count; i++)
                    if (s.Sprites[i] != null) s.Sprites[i].localScale = s.SpriteScales[i];
            }
            saved.Clear();
        }

        private static void Reset(Saved s)
        {
            // A joint's anchor is in its own `Rigidbody`'s space and its connected
            // anchor in the other's: re-seat the head against what it joins under
            // the standing pose, and each of those joints against where it
            // re-seats that one.
            for (int i = 0; i < s.On.Length; i++)
            {
                Joint j = s.On[i];
                if (j == null) continue;
                // The index is copied so each callback reads its own saved anchor, not the loop
                // variable.
                int n = i;
                Transform other = j.connectedBody != null ? j.connectedBody.transform : null;
                Posed(s.C, s.Head, other, () =>
                {
                    // Auto-configure is turned off first, or the engine would recompute the
                    // connected anchor from the present, moved positions.
                    j.autoConfigureConnectedAnchor = false;
                    j.anchor = s.Anchor[n];
                });
            }
            for (int i = 0; i < s.To.Length; i++)
            {
                Joint j = s.To[i];
                if (j == null) continue;
                int n = i;
                Posed(s.C, j.transform, s.Head, () =>
                {
                    j.autoConfigureConnectedAnchor = false;
                    j.connectedAnchor = s.Connected[n];
                });
            }
        }

        private static void Posed(Controller c, Transform part, Transform other, Action set)
        {
            if (part == null || other == null) return;
            Vector3 p = part.position;
            Quaternion r = part.rotation;
            // Without a standing pose the joint keeps its current, scaled anchors rather than
            // being set against a guess.
            if (!PrefabPose.PlaceNextTo(c, part, other))
            {
                Plugin.Log.LogWarning("Big Heads: no standing pose for " + part.name
                    + "; joint left as it was.");
                return;
            }
            set();
            // The part goes back to where it was before the pose, so only the joint values written
            // inside the pose change, not where the part sits now.
            part.position = p;
            part.rotation = r;
        }
    }
}
