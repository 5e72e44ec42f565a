// Stand-in for the White Knuckle game's denizens (Denizen and its DEN_ kinds: roach, drone, basic walkers and
// fliers, navigators, swarms) with their movement and attack modules. Each AI step looks for its target with
// raycasts and moves toward it; the bodies do only that much.
using System.Collections;
using System.Collections.Generic;
using DarkMachine.AI;
using UnityEngine;

public class Denizen : AIGameEntity
{
    public DenizenMovementModule movementModule;
    public DenizenMovementModule GetMovementModule() => movementModule != null ? movementModule : GetComponent<DenizenMovementModule>();
}

public class DenizenMovementModule : MonoBehaviour
{
    public bool preventFalling = true;
    public Vector3 targetPosition, currentPosition, lastPosition;
    private GameEntity ent;

    private void Awake() => ent = GetComponentInParent<GameEntity>();
}

// Walks toward the target along the ground: a step is taken only where a floor is found ahead.
public class DenizenMovement_SimpleWalker : DenizenMovementModule
{
    public float speed = 2f, stepCheck = 1.5f;
    public LayerMask groundMask = ~(1 << 2);

    private void Update() => MoveToTargetPosition();

    public void MoveToTargetPosition()
    {
        Vector3 to = targetPosition - transform.position;
        to.y = 0f;
        if (to.sqrMagnitude < 0.01f) return;
        Vector3 ahead = transform.position + to.normalized * 0.5f + Vector3.up * 0.5f;
        if (preventFalling && !Physics.Raycast(ahead, Vector3.down, out RaycastHit floor, stepCheck, groundMask)) return;
        lastPosition = transform.position;
        transform.position += to.normalized * speed * Time.deltaTime;
        currentPosition = transform.position;
    }
}

public class DenizenAttackModule : MonoBehaviour
{
    private Denizen denizen;
    private void Awake() => denizen = GetComponentInParent<Denizen>();
    protected Denizen Owner => denizen;
}

public class DenizenAttackModule_Basic : DenizenAttackModule
{
    public Vector3 GetCurrentTargetPosition() => Owner != null && Owner.target != null ? Owner.target.position : transform.position;
}

public class DEN_BasicDenizen : Denizen
{
    public Vector3 overrideTargetPosition, overrideOverrideTargetPosition, lookVector, overrideLookVector;

    protected virtual void Update()
    {
        if (target == null) return;
        lookVector = (target.position - transform.position).normalized;
        DenizenMovementModule m = GetMovementModule();
        if (m != null) m.targetPosition = target.position;
    }
}

// Flies at its target and fires at it from range.
public class DEN_BasicFlier : DEN_BasicDenizen
{
    public Projectile projectile;
    public float fireRange = 15f;

    protected override void Update()
    {
        base.Update();
        if (target != null && projectile != null && Vector3.Distance(target.position, transform.position) < fireRange) ShootProjectile();
    }

    public void ShootProjectile()
    {
        StartCoroutine(Shoot());

        IEnumerator Shoot()
        {
            yield return null;
            if (target == null) yield break;
            Vector3 dir = (target.position - transform.position).normalized;
            Instantiate(projectile, transform.position + dir, Quaternion.LookRotation(dir));
        }
    }
}

public class DEN_BasicNavigator : DEN_BasicDenizen
{
    public void UpdateTarget()
    {
        if (target != null) overrideTargetPosition = target.position;
    }

    public Vector3 GetLookDirection() => target != null ? (target.position - transform.position).normalized : transform.forward;
}

public class DEN_BasicDenizen_Flier_Swarm : DEN_BasicDenizen
{
    protected override void FixedUpdate()
    {
        if (target != null) transform.position = Vector3.MoveTowards(transform.position, target.position, moveSpeed * Time.fixedDeltaTime);
    }
}

// Scuttles along floors and walls toward its target; falls when nothing is under it, and is despawned once it has
// fallen 10 m below where it started.
public class DEN_Roach : GameEntity
{
    public float speed = 3f;
    public LayerMask groundMask = ~(1 << 2);
    public Transform target;
    private Vector3 moveVel, velocity, targetMoveVelocity, startPos;
    private List<Vector3> flockPositions = new List<Vector3>();
    private bool onFloor;

    private void Start() => startPos = transform.position;

    private void Update() => AI();

    public void AI()
    {
        onFloor = Physics.Raycast(transform.position, Vector3.down, out RaycastHit floor, 0.3f, groundMask, QueryTriggerInteraction.Ignore);
        if (target != null && !Physics.Linecast(transform.position, target.position, groundMask, QueryTriggerInteraction.Ignore))
            targetMoveVelocity = (target.position - transform.position).normalized * speed;
        velocity = onFloor ? Vector3.zero : velocity + Physics.gravity * Time.deltaTime;
        moveVel = Vector3.Lerp(moveVel, targetMoveVelocity, Time.deltaTime * 4f);
        transform.position += (velocity + moveVel) * Time.deltaTime;
        if (startPos.y - transform.position.y > 10f) Destroy(gameObject);
    }
}

// Hovers, finds its target by tag in sight, and flies toward it.
public class DEN_Drone : AIGameEntity
{
    public enum AIState { idle, hunting }

    public class Target
    {
        public Transform transform;
        public ObjectTagger tagger;
        public GameEntity entity;
        public bool isVisible;
        public Vector3 lastSighted;
    }

    public Vector3 lookVector, landDir, facingDir, wallNormal, targetMoveVector;
    private Target droneTarget = new Target();
    private string[] targetTags = { "Player" };
    private AIState aiState;

    private void Update() { FindTarget(); AI(); Fly(); }

    public void FindTarget()
    {
        ENT_Player p = ENT_Player.playerObject;
        if (p == null || sight == null) return;
        droneTarget.isVisible = sight.CanSeeTarget(p.transform, true);
        if (!droneTarget.isVisible) return;
        droneTarget.transform = p.transform;
        droneTarget.entity = p;
        droneTarget.lastSighted = p.transform.position;
        aiState = AIState.hunting;
    }

    public void AI()
    {
        if (aiState == AIState.hunting && droneTarget.transform != null)
            targetMoveVector = droneTarget.transform.position - transform.position;
    }

    public void Fly()
    {
        if (aiState != AIState.hunting || droneTarget.transform == null) return;
        lookVector = (droneTarget.transform.position - transform.position).normalized;
        transform.position += lookVector * moveSpeed * Time.deltaTime;
    }
}

namespace DarkMachine.AI
{
    // The hunt: where a simple creature runs to chase its target.
    public class AIC_SimpleCreature_Hunt : MonoBehaviour
    {
        public Vector3 GetHuntChasePosition(AIGameEntity e)
        {
            if (e.sight != null && e.target != null && e.sight.CanSeeTarget(e.target, true)) return e.target.position;
            return e.transform.position;
        }
    }
}
