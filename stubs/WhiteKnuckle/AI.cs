// Stand-in for the White Knuckle game's creature sight and targeting (DarkMachine.AI).
using System.Collections.Generic;
using UnityEngine;

namespace DarkMachine.AI
{
    public class AISightComponent : MonoBehaviour
    {
        public bool active = true, useVisionCone, useMemory, seeBackface;
        public float spotTime, visibilityBlend, rememberVisibilityBlendMult = 1f, memoryLength = 2f;
        public float sightDistance = 30f, visionConeAngle = 90f;
        public LayerMask sightMask = ~(1 << 2);
        public Transform eyeObject;

        private float memoryTime;
        private Vector3 lastSeenPosition;
        private Dictionary<Transform, SightTarget> sightHistory = new Dictionary<Transform, SightTarget>();

        public bool IsPositionInVisionCone(Vector3 pos)
        {
            Transform eye = eyeObject != null ? eyeObject : transform;
            return Vector3.Angle(eye.forward, pos - eye.position) <= visionConeAngle * 0.5f;
        }

        public bool CanRemember() => Time.time < memoryTime;

        public bool CanSeeTarget(Transform target, bool checkMemory)
        {
            Transform eye = eyeObject != null ? eyeObject : transform;
            return CanSeeTarget(eye.position, target, sightDistance, null, checkMemory, false);
        }

        // A clear line from the eye to the target within reach.
        public bool CanSeeTarget(Vector3 origin, Transform target, float dist, Transform customAimTarget, bool checkMemory, bool ignoreCone)
        {
            if (target == null || !active) return false;
            if (useVisionCone && !ignoreCone && !IsPositionInVisionCone(target.position))
                return checkMemory && useMemory && CanRemember();
            SightTarget h = GetSightTarget(target);
            Vector3 aim = (customAimTarget != null ? customAimTarget : target).position;
            Vector3 d = aim - origin;
            bool see = d.magnitude <= dist
                       && (!Physics.Raycast(origin, d, out RaycastHit hit, d.magnitude, sightMask, QueryTriggerInteraction.Ignore)
                           || hit.collider.transform.IsChildOf(target) || target.IsChildOf(hit.collider.transform));
            if (see)
            {
                lastSeenPosition = aim;
                memoryTime = Time.time + memoryLength;
            }
            else see = useMemory && checkMemory && CanRemember();
            h.UpdateTarget(see);
            return see;
        }

        private SightTarget GetSightTarget(Transform t)
        {
            if (!sightHistory.TryGetValue(t, out SightTarget h)) sightHistory[t] = h = new SightTarget();
            return h;
        }

        public class SightTarget
        {
            private float firstSeen = -1f, lastSeen = -1000f;

            public float GetTimeSinceFirstSeen() => firstSeen < 0f ? 0f : Time.time - firstSeen;
            public float GetTimeSinceLastSeen() => Time.time - lastSeen;

            public void UpdateTarget(bool seen)
            {
                if (!seen) { firstSeen = -1f; return; }
                if (firstSeen < 0f) firstSeen = Time.time;
                lastSeen = Time.time;
            }
        }
    }

    public class AITargetComponent : MonoBehaviour
    {
        public AITarget target = new AITarget();
        public List<string> targetScanTags = new List<string>();
        public List<string> targetIgnoreTags = new List<string>();
        public LayerMask targetScanMask = ~(1 << 2);
        public UnityEngine.Events.UnityEvent _OnTargetFound = new UnityEngine.Events.UnityEvent();
        private GameEntity defendTarget;

        public bool HasTarget() => target != null && target.targetTransform != null;

        // Looks for a tagged object within the radius that the sight can see; the first one found becomes the target.
        public bool CheckForTarget(Vector3 pos, float scanRadius, AISightComponent sightComponent, Transform customAimTarget)
        {
            foreach (Collider c in Physics.OverlapSphere(pos, scanRadius, targetScanMask))
            {
                ObjectTagger tagger = c.GetComponentInParent<ObjectTagger>();
                if (tagger == null || !targetScanTags.Exists(tagger.HasTag) || targetIgnoreTags.Exists(tagger.HasTag)) continue;
                if (sightComponent != null && !sightComponent.CanSeeTarget(pos, tagger.transform, scanRadius, customAimTarget, false, false)) continue;
                SetTarget(tagger.transform);
                target.targetTagger = tagger;
                target.targetEntity = tagger.GetComponentInParent<GameEntity>();
                _OnTargetFound?.Invoke();
                return true;
            }
            return false;
        }

        public void SetTarget(Transform t)
        {
            target = new AITarget { targetTransform = t };
        }

        public class AITarget
        {
            public Transform targetTransform;
            public GameEntity targetEntity;
            public ObjectTagger targetTagger;
        }
    }
}
