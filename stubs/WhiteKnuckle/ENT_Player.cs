// Stand-in for the White Knuckle game's player (ENT_Player) and its hands: moves by its CharacterController
// in Movement() each fixed step, looks by MouseLook() each frame, grabs holds and uses its hand items.
using System.Collections.Generic;
using UnityEngine;

public class ENT_Player : GameEntity
{
    // What a hand is doing; 4 is holding on to a handhold.
    public enum InteractType { None, Item, Prop, Clickable, Handhold }

    public static ENT_Player playerObject;
    public static ENT_Player GetPlayer() => playerObject;

    public CharacterController cCon;
    public Camera cam;
    public Transform camTransform;
    public float camMinY = -89f, camMaxY = 89f;
    public Hand[] hands;
    public float interactDistance = 3f;
    public LayerMask interactMask = ~0;
    public float gravity = 20f, friction = 8f, airFriction = 0.5f, speed = 6f, jumpSpeed = 7f;
    // The level's masks name the level's layers: not Ignore Raycast, not the player's own layer (6), no unnamed layer.
    public LayerMask jumpMask = 0xFF & ~(1 << 2 | 1 << 6), stepMask = 0xFF & ~(1 << 2 | 1 << 6), parentMask = 0xFF & ~(1 << 2 | 1 << 6), inventoryItemMask = 1 << 5;
    public Transform camRoot;
    public Camera overlayCam, inventoryCam;
    public GameObject aimCircle;
    public List<Perk> perks = new List<Perk>();
    public Buffs curBuffs = new Buffs();
    private Vector3 lastVel, correctedVelocity, lastPlayerPosition, lastFixedPlayerPosition;
    private Vector3 previousFixedCameraPosition, currentFixedCameraPosition;
    private Quaternion cameraRotation = Quaternion.identity;
    private Coroutine currentMoveCoroutine;
    private bool moveToLocked;
    private Vector3 quickRotation;

    // Timed modifiers by name (e.g. "addRecoil"); 0 when absent.
    public class Buffs
    {
        public Dictionary<string, float> values = new Dictionary<string, float>();
        public float GetBuff(string id) => id != null && values.TryGetValue(id, out float v) ? v : 0f;
    }

    private Vector3 vel;                // times 175 gives metres a second
    private bool falling;
    private float fallStartHeight, curFallDistance, ignoreFallDamageTime;
    private float tempFrictionMult = 1f;
    private float pitch, yaw, roll;

    private void Awake()
    {
        playerObject = this;
        if (cCon == null) cCon = GetComponent<CharacterController>();
        hands = new[] { new Hand(this, 0), new Hand(this, 1) };
    }

    private void OnDestroy()
    {
        if (playerObject == this) playerObject = null;
    }

    // The camera root is a body of its own that follows the body's eye point (where it sat at the first step).
    private Vector3? eyeOffset;

    private void Update()
    {
        for (int i = 0; i < hands.Length; i++)
        {
            string button = i == 0 ? "Mouse0" : "Mouse1";
            if (Input.GetKeyDown(button)) hands[i].Use(true);
            if (Input.GetKeyUp(button)) hands[i].Use(false);
            if (hands[i].grabTarget != null) GrabPropUpdate(i);
        }
        if (Input.GetKeyDown("E")) for (int i = 0; i < hands.Length; i++) if (!hands[i].IsHanging()) { StartInteraction(i); break; }
        MouseLook();
    }

    private void FixedUpdate()
    {
        lastFixedPlayerPosition = transform.position;
        previousFixedCameraPosition = currentFixedCameraPosition;
        if (camRoot != null && eyeOffset == null) eyeOffset = transform.InverseTransformPoint(camRoot.position);
        Movement();
        currentFixedCameraPosition = camRoot != null ? transform.TransformPoint(eyeOffset.Value) : camTransform != null ? camTransform.position : transform.position;
    }

    public ControllerColliderHit lastHit;

    private void OnControllerColliderHit(ControllerColliderHit hit) => lastHit = hit;

    public void StartInteraction(int hand)
    {
        hands[hand].EnqueueInteractCast();
        hands[hand].ResolveQueuedHits();
    }

    public void StopInteraction(int hand, string reason, bool silent)
    {
        Hand h = hands[hand];
        h.grabTarget = null;
        h.DropHand(silent);
        h.interactState = InteractType.None;
    }

    // A held prop floats in front of the camera; its weight pulls back on the player.
    private void GrabPropUpdate(int hand)
    {
        CL_Prop prop = hands[hand].grabTarget;
        if (prop == null || camTransform == null) return;
        Vector3 hold = camTransform.position + camTransform.forward * 1.5f;
        Vector3 pull = hold - prop.transform.position;
        Rigidbody rb = prop.GetComponent<Rigidbody>();
        if (rb == null) { prop.transform.position = hold; return; }
        rb.linearVelocity = pull * 10f;
        AddForce(-pull * rb.mass * 0.01f, "prop");
    }

    // The hand sprite's pose while holding on: at the grip, turned along the hold.
    private void HandAnimation(Hand hand, bool hanging, bool instant)
    {
        if (hand.holdTarget == null) return;
        Vector3 grip = hand.holdTarget.TransformPoint(hand.holdPosition);
        Vector3 up = hand.holdTarget.TransformPoint(hand.holdPosition + Vector3.up * 0.1f) - grip;
        Vector3 fwd = hand.holdTarget.TransformPoint(hand.holdPosition + Vector3.forward * 0.1f) - grip;
        Vector3 reach = hand.holdTarget.TransformPoint(hand.holdPosition) - transform.position;
        hand.handPosition = instant || reach.magnitude > 2f ? grip : Vector3.Lerp(hand.handPosition, grip, 0.5f);
        if (fwd.sqrMagnitude > 1e-8f) hand.handRotation = Quaternion.LookRotation(fwd, up);
    }

    // Hanging: the body is drawn toward the grip (the pull is the velocity the movement moves it by); strain grows
    // with the distance.
    private void Hang(ref Vector3 v, ref float strain, ref float pullMult)
    {
        foreach (Hand h in hands)
        {
            if (!h.IsHanging() || h.holdTarget == null) continue;
            Vector3 toGrip = h.holdTarget.TransformPoint(h.holdPosition) - (camTransform != null ? camTransform.position : transform.position);
            strain = toGrip.magnitude;
            v += toGrip * pullMult;
        }
    }

    public void AddForce(Vector3 force, float time, string source, float mult) => AddForce(force * mult, source);
    public void AddQuickRotationVelocity(Vector3 v) => quickRotation += v;
    public bool IsDead() => health <= 0f;
    public static bool IsNullOrDestroyed(object o) => o == null || o is Object u && u == null;

    // The view: yaw turns the body, pitch the camera.
    private void MouseLook()
    {
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        if (camRoot != null) camRoot.SetPositionAndRotation(currentFixedCameraPosition, transform.rotation);
        if (camTransform != null) camTransform.localRotation = Quaternion.Euler(pitch, 0f, roll);
    }

    // One step of walking, falling, friction and hanging.
    private void Movement()
    {
        float dt = Time.fixedDeltaTime;
        bool grounded = IsGrounded(false);
        Vector3 v = vel * 175f;
        if (IsHanging())
        {
            v = Vector3.zero;
            falling = false;
            float strain = 0f, pullMult = 1f;
            Hang(ref v, ref strain, ref pullMult);
            foreach (Hand h in hands) { h.UpdateHandPosition(false); HandAnimation(h, true, false); }
        }
        else
        {
            Vector3 wish = Vector3.zero;
            if (Input.GetKey("W")) wish += transform.forward;
            if (Input.GetKey("S")) wish -= transform.forward;
            if (Input.GetKey("D")) wish += transform.right;
            if (Input.GetKey("A")) wish -= transform.right;
            if (grounded)
            {
                float keep = Mathf.Max(0f, 1f - friction * tempFrictionMult * dt);
                v.x *= keep; v.z *= keep;
                if (wish != Vector3.zero) { v.x = wish.normalized.x * speed; v.z = wish.normalized.z * speed; }
                if (v.y < 0f) v.y = 0f;
                if (Input.GetKey("Space")) v.y = jumpSpeed;
            }
            else v *= Mathf.Max(0f, 1f - airFriction * tempFrictionMult * dt);
            v.y -= gravity * dt;
        }
        tempFrictionMult = 1f;
        // A held prop that ends up beyond reach is let go; one close by steadies the player.
        foreach (Hand h in hands)
        {
            if (h.grabTarget == null) continue;
            if (Vector3.Distance(h.grabTarget.transform.position, transform.position) > interactDistance * 2f) StopInteraction(h.id, "out of reach", true);
            else if (grounded && Vector3.Distance(h.grabTarget.transform.position, transform.position) < 0.5f) tempFrictionMult = 2f;
        }
        lastVel = vel;
        vel = v / 175f;
        correctedVelocity = vel;
        lastPlayerPosition = transform.position;
        cCon.Move(v * dt);

        if (IsGrounded(false) || IsHanging())
        {
            falling = false;
            curFallDistance = 0f;
        }
        else
        {
            if (!falling) { falling = true; fallStartHeight = transform.position.y; }
            curFallDistance = Mathf.Max(0f, fallStartHeight - transform.position.y);
        }
    }

    public bool IsGrounded(bool strict) => cCon != null && cCon.isGrounded;

    public bool IsHanging()
    {
        foreach (Hand h in hands) if (h.IsHanging()) return true;
        return false;
    }

    public float GetInteractDistance(int hand) => interactDistance;
    public float InteractSphereRadius() => 0.1f;
    public float GetVisibility() => 1f;
    public Vector3 GetControllerPosition() => transform.position;

    public void Teleport(Vector3 pos) => Teleport(pos, transform.rotation, true);

    // Lets go of the holds and takes the camera along to the new eye point.
    public override void Teleport(Vector3 pos, Quaternion rot, bool keepVelocity)
    {
        DropHang(0f, 1f, false, "teleport", false);
        if (camRoot != null && eyeOffset == null) eyeOffset = transform.InverseTransformPoint(camRoot.position);
        transform.SetPositionAndRotation(pos, rot);
        if (camRoot != null) camRoot.position = previousFixedCameraPosition = currentFixedCameraPosition = transform.TransformPoint(eyeOffset.Value);
        yaw = rot.eulerAngles.y;
        if (!keepVelocity) vel = Vector3.zero;
        falling = false;
        grapplers.Clear();
        Physics.SyncTransforms();
    }

    public void SetPlayerRotation(Vector3 pitchYawRoll)
    {
        pitch = pitchYawRoll.x;
        yaw = pitchYawRoll.y;
        roll = pitchYawRoll.z;
        MouseLook();
    }

    public Vector3 GetCurrentPlayerRotation() => new Vector3(pitch, yaw, roll);

    public void ClearGrapple() { }

    public void MoveTo(Vector3 target, float dt, float speed)
    {
        transform.position = Vector3.MoveTowards(transform.position, target, speed * dt);
        vel = Vector3.zero;
    }

    public void SetGrappled(bool on, GameEntity by) { }

    public void TonguePull(Vector3 pull)
    {
        cCon.Move(pull);
    }

    public void DropHang(float time, float mult, bool b, string why, bool c)
    {
        foreach (Hand h in hands) h.DropHand(false);
    }

    // A hand: what it holds on to and what item it carries.
    public class Hand
    {
        public int id;
        public CL_Handhold handhold;
        public HandItem handItem;
        public InventoryHand inventoryHand = new InventoryHand();
        public CL_Prop grabTarget;
        public InteractType interactState;
        public Clickable currentInteract;
        public CL_Handhold holdMemory;
        public Transform holdTarget;
        public Vector3 holdPosition, handPosition;
        public Quaternion handRotation = Quaternion.identity;
        public bool lockHand;
        private ENT_Player player;
        private Vector3 holdLocal;
        private Vector3 lastHoldPosition;

        // The inventory slot the hand shows.
        public class InventoryHand
        {
            public Item currentItem;
        }

        // The hand's world velocity from its grip's last move.
        public Vector3 GetVelocity() => Time.fixedDeltaTime > 0f ? (handPosition - lastHoldPosition) / Time.fixedDeltaTime : Vector3.zero;

        public void UpdateHandPosition(bool instant)
        {
            lastHoldPosition = handPosition;
            if (holdTarget != null) handPosition = holdTarget.TransformPoint(holdPosition);
        }

        public Hand(ENT_Player player, int id)
        {
            this.player = player;
            this.id = id;
        }

        public bool IsHanging() => handhold != null && handhold.active;

        public Vector3 GetHoldWorldPosition() => handhold == null ? player.transform.position : handhold.transform.TransformPoint(holdLocal);

        public HandItem GetHandItem() => handItem;

        // Whether the hand may take the item: every perk of the player must allow it.
        public bool CanHoldItem(Item item)
        {
            foreach (Perk perk in player.perks) if (perk != null && !perk.AllowItemInHand(item, this)) return false;
            return true;
        }

        public void GrabHold(Transform target, Vector3 worldspacePos, Clickable.InteractionInfo info)
        {
            CL_Handhold hold = target == null ? null : target.GetComponent<CL_Handhold>();
            if (hold == null) return;
            handhold = hold;
            holdLocal = target.InverseTransformPoint(worldspacePos);
            holdTarget = target;
            holdPosition = holdLocal;
            currentInteract = hold;
            interactState = InteractType.Handhold;
        }

        public void DropHand(bool silent)
        {
            handhold = null;
            holdTarget = null;
            if (interactState == InteractType.Handhold) { interactState = InteractType.None; currentInteract = null; }
        }

        // Using the hand: its item if it has one.
        public void Use(bool down)
        {
            if (handItem == null) return;
            if (down) handItem.Use(); else handItem.StopUse();
        }

        public List<HandPhysicsHits> queuedHits = new List<HandPhysicsHits>();

        public class HandPhysicsHits
        {
            public Vector3 position, direction;
            public RaycastHit directHit, sphereCastHit;
            public int lineHitCount, sphereCheckCount;
            public Collider[] sphereCheck = new Collider[8];
        }

        // The interact cast: a ray from the camera, queued for ResolveQueuedHits. It meets triggers too (handholds).
        public void EnqueueInteractCast()
        {
            Transform c = player.cam.transform;
            var hits = new HandPhysicsHits { position = c.position, direction = c.forward };
            if (Physics.Raycast(c.position, c.forward, out hits.directHit, player.interactDistance, player.interactMask, QueryTriggerInteraction.Collide))
                hits.lineHitCount = 1;
            queuedHits.Add(hits);
        }

        // The queued casts grab the first hold or prop they hit within reach; a prop is interacted with.
        public void ResolveQueuedHits()
        {
            foreach (HandPhysicsHits hits in queuedHits)
            {
                if (hits.directHit.collider == null) continue;
                CL_Prop prop = hits.directHit.collider.GetComponentInParent<CL_Prop>();
                if (prop != null)
                {
                    grabTarget = prop;
                    interactState = InteractType.Prop;
                    prop.Interact(new Clickable.InteractionInfo { hand = this });
                    break;
                }
                GrabHold(hits.directHit.collider.transform, hits.directHit.point, null);
                break;
            }
            queuedHits.Clear();
        }
    }

    // What the player carries from one scene to the next.
    public class SaveData
    {
        public float health;

        public void SaveDataIntoClass(ENT_Player p)
        {
            health = p.health;
        }

        public void LoadDataIntoPlayer(ENT_Player p, bool a, bool b, bool c, string reason)
        {
            p.health = health;
        }
    }
}

// Stand-in for the game's Clickable: only its interaction info type is named.
public class Clickable : MonoBehaviour
{
    public GameObject GetGameObject() => gameObject;

    public class InteractionInfo
    {
        public ENT_Player.Hand hand;
    }
}
