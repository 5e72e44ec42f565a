// Stand-in for the White Knuckle game's projectiles: each step moves by its velocity and sweeps from its last
// position with Physics; the first hit stops it, reports the hit and makes the hit effect.
using System.Collections.Generic;
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public Vector3 lastPos;
    public float hitRadius = 0.05f;
    public LayerMask hitMask = ~(1 << 2);
    public bool faceVelocity = true;
    public bool parentUnderActiveLevel;
    public float gravity;
    public HitEffect surfaceHit = new HitEffect();
    private bool hasHitSurface, stopped;
    private List<GameObject> ignoreObjects = new List<GameObject>();
    private Vector3 velocity, startPos;
    private Item hitItem;

    protected Vector3 Vel { get => velocity; set => velocity = value; }

    [System.Serializable]
    public class HitEffect
    {
        public GameObject hitEffect;
    }

    public void Launch(Vector3 v)
    {
        velocity = v;
        lastPos = startPos = transform.position;
        if (ENT_Player.playerObject != null) ignoreObjects.Add(ENT_Player.playerObject.gameObject);
    }

    protected virtual void FixedUpdate()
    {
        if (stopped || hasHitSurface) return;
        velocity += Vector3.down * gravity * Time.fixedDeltaTime;
        lastPos = transform.position;
        transform.position += velocity * Time.fixedDeltaTime;
        if (faceVelocity && velocity != Vector3.zero) transform.rotation = Quaternion.LookRotation(velocity);
        CollisionCheck();
    }

    // The sweep over the last step: the nearest hit that isn't ignored ends the flight.
    private void CollisionCheck()
    {
        if (stopped || hasHitSurface) return;
        Vector3 step = transform.position - lastPos;
        if (step.magnitude < 0.0001f) return;
        // The nearest hit first; only when that one is ignored are all hits sorted through.
        if (!Physics.SphereCast(lastPos, hitRadius, step.normalized, out RaycastHit best, step.magnitude, hitMask, QueryTriggerInteraction.Ignore)) return;
        bool got = !Ignored(best.collider);
        if (!got)
            foreach (RaycastHit h in Physics.SphereCastAll(lastPos, hitRadius, step.normalized, step.magnitude, hitMask, QueryTriggerInteraction.Ignore))
            {
                if (Ignored(h.collider)) continue;
                if (!got || h.distance < best.distance) { best = h; got = true; }
            }
        if (!got) return;
        hasHitSurface = true;
        transform.position = best.point;
        OnCollisionHit(best, best.collider.GetComponentInParent<ObjectTagger>());
        CreateHitEffect(surfaceHit, best.point, best.normal);
    }

    private bool Ignored(Collider c)
    {
        foreach (GameObject g in ignoreObjects)
            if (g != null && c.transform.IsChildOf(g.transform)) return true;
        return false;
    }

    private void OnCollisionHit(RaycastHit hit, ObjectTagger tagger)
    {
        stopped = true;
        stuck = true;
    }

    protected bool stuck;

    private void CreateHitEffect(HitEffect effect, Vector3 point, Vector3 normal)
    {
        if (effect == null || effect.hitEffect == null) return;
        Instantiate(effect.hitEffect, point, Quaternion.LookRotation(normal));
    }
}

public class Projectile_Grapple : Projectile
{
    public GameObject hookMesh;

    public bool Latched => stuck;
}

// Rebar that flies back to the player once it has struck.
public class Projectile_ReturnRebar : Projectile
{
    public bool returning;
    public float returnRotate = 5f;

    protected override void FixedUpdate()
    {
        ReturnUpdate();
        base.FixedUpdate();
    }

    private void StartReturn() => returning = true;

    // On its way back it turns towards the player.
    private void ReturnUpdate()
    {
        ENT_Player p = ENT_Player.playerObject;
        if (!returning || p == null) return;
        Vector3 v = Vel;
        Vector3 to = (p.transform.position - transform.position).normalized;
        Vel = Vector3.Lerp(v.normalized, to, Time.deltaTime * returnRotate).normalized * v.magnitude;
    }
}
