// Stand-in for the White Knuckle game's entities: GameEntity and the creatures (AIGameEntity and its DEN_ kinds),
// hitboxes and damage info.
using System.Collections.Generic;
using DarkMachine.AI;
using UnityEngine;

/// <summary>
/// Entities add themselves to the shared static entities list when enabled and leave it when
/// disabled; AddForce and SetForce change only an attached Rigidbody's velocity, and Damage just
/// lowers health. An AIGameEntity with a positive moveSpeed walks along the ground plane toward its
/// target while its sight sees it, and within one metre it deals one damage each physics step
/// instead of moving. DEN_Bloodbug flies straight at the player once seen, as long as the line to
/// them is unblocked. DEN_Turret replaces the walk with a ten-damage raycast at the target's last
/// seen position every reload seconds. Hitbox falls back to the parent entity when none is
/// assigned.
/// </summary>
public class GameEntity : MonoBehaviour
{
    public float health = 100f, maxHealth = 100f;
    public List<object> grapplers = new List<object>();

    public static List<GameEntity> entities = new List<GameEntity>();
    private Vector3 lastUpdatePosition;

    protected virtual void OnEnable() { if (!entities.Contains(this)) entities.Add(this); }
    protected virtual void OnDisable() => entities.Remove(this);
    protected virtual void LateUpdate() => lastUpdatePosition = transform.position;

    public ObjectTagger GetTagger() => GetComponent<ObjectTagger>();

    public virtual void AddForce(Vector3 force, string source)
    {
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null) rb.linearVelocity += force;
    }

    public virtual void SetForce(Vector3 force)
    {
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null) rb.linearVelocity = force;
    }

    public virtual void Teleport(Vector3 pos, Quaternion rot, bool keepVelocity) => transform.SetPositionAndRotation(pos, rot);

    public virtual void Damage(Damageable.DamageInfo info)
    {
        health -= info.amount;
    }
}

// A creature: looks for its target with its sight and moves towards it.
public class AIGameEntity : GameEntity
{
    public bool dead;
    public AISightComponent sight;
    public Transform target;
    public AITargetComponent targetComponent;
    public float moveSpeed;
    private Vector3 targetPosition;
    public AIState currentState = new AIState { name = "idle" };

    public class AIState { public string name; }
    public AIState GetCurrentState() => currentState;

    private GameEntity GetTargetEntity()
    {
        return target == null ? null : target.GetComponentInParent<GameEntity>();
    }

    // Chase: a kinematic walk towards the target while it is seen; within reach, it bites.
    protected virtual void FixedUpdate()
    {
        if (dead || target == null || moveSpeed <= 0f || sight == null) return;
        if (!sight.CanSeeTarget(target, true)) return;
        targetPosition = target.position;
        Vector3 to = target.position - transform.position;
        to.y = 0f;
        if (to.magnitude < 1f) { GetTargetEntity()?.Damage(Damageable.DamageInfo.CreateDamageInfo(1f, name)); return; }
        transform.position += to.normalized * moveSpeed * Time.fixedDeltaTime;
    }
}

public class DEN_Bloodbug : AIGameEntity
{
    public enum AIState { resting, wandering, hunting }

    public float sightDistance = 30f, flySpeed = 6f, crawlSpeed = 2f;
    public LayerMask worldMask = ~(1 << 2);
    private Target bloodbugTarget = new Target();
    private string[] targetTags = { "Player" };
    private AIState aiState;
    private Vector3 positionErrorSum, lastPositionError, home, landDir = Vector3.down, facingDir = Vector3.forward, wallNormal = Vector3.up;

    private void Start() => home = transform.position;

    private void Update() { FindTarget(); AI(); }

    public void FindTarget()
    {
        ENT_Player p = ENT_Player.playerObject;
        if (p == null || !CanSeeTarget(p.transform, sightDistance)) { bloodbugTarget.isVisible = false; return; }
        bloodbugTarget.transform = p.transform;
        bloodbugTarget.entity = p;
        bloodbugTarget.isVisible = true;
        bloodbugTarget.lastSighted = p.transform.position;
        aiState = AIState.hunting;
    }

    public void AI()
    {
        if (aiState == AIState.hunting && bloodbugTarget.transform != null
            && !Physics.Linecast(transform.position, bloodbugTarget.transform.position, worldMask, QueryTriggerInteraction.Ignore)) Fly();
        else if (aiState == AIState.wandering) Crawl();
        else FindRestSpot();
    }

    public void Fly()
    {
        Vector3 to = bloodbugTarget.transform.position - transform.position;
        positionErrorSum += to * Time.deltaTime;
        lastPositionError = to;
        facingDir = to.normalized;
        transform.position += facingDir * flySpeed * Time.deltaTime;
    }

    // Along the wall it sits on; a missing wall ahead turns it to wandering elsewhere.
    public void Crawl()
    {
        if (!Physics.Raycast(transform.position, -wallNormal, out RaycastHit wall, 0.5f, worldMask, QueryTriggerInteraction.Ignore)) { FindWanderSpot(); return; }
        wallNormal = wall.normal;
        transform.position += Vector3.ProjectOnPlane(facingDir, wallNormal).normalized * crawlSpeed * Time.deltaTime;
    }

    public void FindRestSpot()
    {
        if (Physics.Raycast(transform.position, landDir, out RaycastHit spot, 10f, worldMask, QueryTriggerInteraction.Ignore)) home = spot.point;
    }

    public void FindWanderSpot()
    {
        Vector3 dir = Quaternion.Euler(0f, 90f, 0f) * facingDir;
        if (Physics.Raycast(transform.position, dir, out RaycastHit spot, 10f, worldMask, QueryTriggerInteraction.Ignore)) { home = spot.point; wallNormal = spot.normal; }
        facingDir = dir;
    }

    public bool CanSeeTarget(Transform t, float distance) => sight != null && sight.CanSeeTarget(transform.position, t, distance, null, true, false);

    public class Target
    {
        public Transform transform;
        public GameEntity entity;
        public ObjectTagger tagger;
        public bool isVisible;
        public Vector3 lastSighted;
    }
}

public class DEN_Barnacle : AIGameEntity
{
    public ClipHandler clipHandler = new ClipHandler();
    public int grabs;

    public void OnGrab() => grabs++;

    public class ClipHandler
    {
        public List<string> played = new List<string>();
        public void PlaySound(string key) => played.Add(key);
    }
}

public class DEN_Barnacle_Zombie : DEN_Barnacle { }

// A turret: aims at its target and fires a hitscan shot with a tracer every reload.
public class DEN_Turret : AIGameEntity
{
    public float range = 40f, reload = 1f;
    public LayerMask shotMask = ~(1 << 2);
    private Vector3 targetLastPos;
    private ParticleSystem hitParticles;
    private float nextShot;

    protected override void FixedUpdate()
    {
        if (target == null || sight == null || !sight.CanSeeTarget(target, true)) return;
        targetLastPos = target.position;
        if (Time.time >= nextShot) { nextShot = Time.time + reload; Shoot(); }
    }

    public void Shoot()
    {
        Vector3 from = transform.position;
        Vector3 dir = (targetLastPos - from).normalized;
        if (Physics.Raycast(from, dir, out RaycastHit hit, range, shotMask, QueryTriggerInteraction.Ignore))
        {
            PlayTracer(from, hit.point, hit.distance, true);
            hit.collider.GetComponentInParent<GameEntity>()?.Damage(Damageable.DamageInfo.CreateDamageInfo(10f, name));
        }
    }

    public void PlayTracer(Vector3 from, Vector3 to, float distance, bool hitSomething)
    {
        if (hitSomething && hitParticles != null) hitParticles.transform.position = to;
    }
}

public class DEN_GantryTurret : AIGameEntity
{
    private void Update()
    {
        if (target != null) transform.rotation = Quaternion.LookRotation(target.position - transform.position);
    }
}

// The mass rising from below.
public class DEN_DeathFloor : MonoBehaviour
{
    public static DEN_DeathFloor instance;

    private void Awake() => instance = this;

    public void SetHeight(float h) { }
}

public class Hitbox : MonoBehaviour
{
    public GameEntity entity;
    public GameEntity GetGameEntity() => entity != null ? entity : GetComponentInParent<GameEntity>();
}

public class Damageable : MonoBehaviour
{
    public class DamageInfo
    {
        public float intensity;
        public float amount;
        public Vector3 position;
        public GameEntity sourceEntity;

        public static DamageInfo CreateDamageInfo(float dmg, string source)
            => new DamageInfo { amount = dmg, intensity = dmg };
    }
}
