/*
 * Maps each Photon actor number to the skeleton GameObject spawned for that player, and gives a
 * position to measure against. A Harmony postfix on Skelleton.SpawnSkelly fills the map, keyed by
 * the owner of the Character passed to the spawn. Other code reads entries by actor or enumerates
 * them all, and removes them by actor. The map is static and so outlives scenes and rooms until it
 * is explicitly unregistered.
 */
using UnityEngine;
using HarmonyLib;
using System.Collections.Generic;

namespace IxsaVel.Revive
{
    /// <summary>
    /// Tracks the skeleton object for each player actorNumber.
    /// </summary>
    public static class SkeletonTracker
    {
        // actorNumber -> skeleton GameObject.
        private static Dictionary<int, GameObject> _skeletonByActor
            = new Dictionary<int, GameObject>(16);

        // --------------------------------------------------
        // POSITION GETTER
        // --------------------------------------------------
        public static Vector3 GetSkeletonPosition(GameObject skeleton)
        {
            if (skeleton == null)
                return Vector3.zero;

            Skelleton skel = skeleton.GetComponent<Skelleton>();
            // The skeleton's hip transform is preferred when the Skelleton component and its hip
            // exist; otherwise the root transform's position is used, and a null skeleton gives
            // Vector3.zero.
            if (skel != null && skel.hip != null)
                return skel.hip.position;

            return skeleton.transform.position;
        }

        // --------------------------------------------------
        // REGISTER SKELETON
        // --------------------------------------------------
        public static void RegisterSkeleton(int actorNumber, GameObject skeleton)
        {
            // A later spawn for the same actor replaces the earlier entry, and null objects are
            // ignored.
            if (skeleton != null)
                _skeletonByActor[actorNumber] = skeleton;
        }

        // --------------------------------------------------
        // UNREGISTER SKELETON
        // --------------------------------------------------
        public static void UnregisterSkeleton(int actorNumber)
        {
            // Removing an actor that has no entry does nothing.
            _skeletonByActor.Remove(actorNumber);
        }

        // --------------------------------------------------
        // TRY GET
        // --------------------------------------------------
        public static bool TryGetSkeleton(int actor, out GameObject skeleton)
        {
            // The returned object may already be destroyed by Unity, so callers should check it
            // against null before using it.
            return _skeletonByActor.TryGetValue(actor, out skeleton);
        }

        // --------------------------------------------------
        // ENUMERATE ALL (diagnostics / cross-sync)
        // --------------------------------------------------
        public static IEnumerable<KeyValuePair<int, GameObject>> AllSkeletons
        {
            // This exposes the live dictionary, so skeletons must not be registered or
            // unregistered while a caller is enumerating it.
            get { return _skeletonByActor; }
        }
    }

    // --------------------------------------------------
    // HARMONY PATCH — Skelly Spawn
    // --------------------------------------------------
    [HarmonyPatch(typeof(Skelleton), "SpawnSkelly")]
    public static class Patch_Skelleton_SpawnSkelly
    {
        /// <summary>
        /// Runs after the original spawn; __0 is the spawn's first argument, and its PhotonView
        /// owner decides which actor the skeleton belongs to.
        /// </summary>
        static void Postfix(Skelleton __instance, Character __0)
        {
            int actorNumber = __0.photonView.OwnerActorNr;
            SkeletonTracker.RegisterSkeleton(actorNumber, __instance.gameObject);
        }
    }
}
