// Stand-in for the White Knuckle game's items: the item data, the item lying in the world (Item_Object), the
// rewind device, and the held items (HandItem and its kinds) with the part of each that casts or shoots.
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class Item
{
    public string prefabName, itemName, itemTag;
    public Item_Object dropObject;
    public List<string> itemTags = new List<string>();
    public HandItem handItemAsset;
    public Item_Object itemAsset;
    public Vector3 upDirection = Vector3.up;
    public float inventoryScale = 1f;
    public List<ItemExecutionModule> executionModules = new List<ItemExecutionModule>();
    public List<(string type, string value)> data = new List<(string, string)>();

    public Item GetClone()
    {
        Item c = (Item)MemberwiseClone();
        c.itemTags = new List<string>(itemTags);
        c.executionModules = new List<ItemExecutionModule>(executionModules);
        c.data = new List<(string, string)>(data);
        c.dropObject = null;
        return c;
    }

    public string GetFirstDataStringByType(string type)
    {
        foreach (var d in data) if (d.type == type) return d.value;
        return null;
    }

    public void SetFirstDataStringsofType(string type, string value)
    {
        int i = data.FindIndex(d => d.type == type);
        if (i >= 0) data[i] = (type, value); else data.Add((type, value));
    }

    // The item's object in the world, made when first asked for.
    public Item_Object GetDropObject(bool create)
    {
        if (dropObject == null && create)
        {
            var go = new GameObject(prefabName);
            go.SetActive(false);
            dropObject = go.AddComponent<Item_Object>();
            dropObject.itemData = this;
        }
        return dropObject;
    }
}

public class Item_Object : MonoBehaviour
{
    public Item itemData;

    private void Start() { }
}

// Records the player's path and plays it back.
public class Item_Object_Rewind : MonoBehaviour
{
    public LayerMask rewindWorldMask = ~(1 << 2 | 1 << 6);     // the world: not Ignore Raycast, not the player
    private bool rewinding;
    private float cooldown, overcharge, curRewindTime;
    private List<PlayerTimestream> timestream = new List<PlayerTimestream>();

    private class PlayerTimestream
    {
        public Vector3 pos, lastPos;
        public Vector3 rotation;
    }

    public void StartRewind() => rewinding = true;

    private void FixedUpdate()
    {
        FixedExecute(null);
    }

    // Records a spot each step; in playback steps back to the last one.
    private void FixedExecute(Inventory inventory)
    {
        ENT_Player p = ENT_Player.playerObject;
        if (p == null) return;
        if (cooldown > 0f) { cooldown -= Time.fixedDeltaTime; return; }
        if (!rewinding)
        {
            timestream.Add(new PlayerTimestream { pos = p.transform.position + Vector3.up, rotation = p.GetCurrentPlayerRotation() });
            return;
        }
        if (timestream.Count == 0) { rewinding = false; return; }
        Vector3 target = timestream[timestream.Count - 1].pos - Vector3.up;
        // A wall between the player and the recorded spot holds the playback.
        Vector3 path = target - p.transform.position;
        if (path.sqrMagnitude > 1e-8f && Physics.SphereCast(p.GetControllerPosition(), p.cCon.radius * 0.5f, path.normalized, out RaycastHit wall, path.magnitude, rewindWorldMask)) return;
        p.MoveTo(target, Time.fixedDeltaTime, 14f / (1f + overcharge));
        curRewindTime += Time.fixedDeltaTime;
        if (Vector3.Distance(p.transform.position, target) < 0.01f) timestream.RemoveAt(timestream.Count - 1);
    }
}

// Stand-in for the game's inventory: the items the player carries.
public class Inventory : MonoBehaviour
{
    public static Inventory instance;
    public List<Item> items = new List<Item>();

    private void Awake() => instance = this;

    public void AddItemToInventoryCenter(Item item) => items.Add(item);
    public List<Item> GetItems(bool inHands, bool inBag, bool inPockets) => new List<Item>(items);

    // The number keys take the carried items into the left hand.
    private void Update()
    {
        for (int i = 0; i < items.Count && i < 9; i++)
            if (Input.GetKeyDown((i + 1).ToString())) TakeIntoHand(items[i], ENT_Player.playerObject.hands[0]);
    }

    // The hand shows the item and holds a copy of the item's hand item at the camera.
    public void TakeIntoHand(Item item, ENT_Player.Hand hand)
    {
        if (hand.handItem != null) Destroy(hand.handItem.gameObject);
        hand.inventoryHand.currentItem = item;
        hand.handItem = null;
        if (item == null || item.handItemAsset == null) return;
        GameObject go = Instantiate(item.handItemAsset.gameObject, ENT_Player.playerObject.camTransform, false);
        go.SetActive(true);
        hand.handItem = go.GetComponent<HandItem>();
        hand.handItem.item = item;
    }
}

public class HandItem : MonoBehaviour
{
    public Item item;
    public bool used;

    public virtual void Use() => used = true;
    public virtual void StopUse() => used = false;
    public virtual void Start() { }
}

// A gun: creates its projectile on use, charging first when it has charge levels.
public class HandItem_Shoot : HandItem
{
    public bool useChargeShot;
    public List<ChargeShot> chargeShots = new List<ChargeShot>();
    public LayerMask aimMask = ~(1 << 2);
    public float projectileSpeed = 40f;
    public GameObject projectilePrefab;
    public enum AttackType { PROJECTILE, Hitscan, Area }
    public AttackType attackType;
    public float shootStartShake, shootShake, recoil, maxRecoilMagnitude = 1f, attackAreaRadius = 2f, hitscanRange = 100f, damage = 10f;
    public Vector2 cameraRecoil;
    public string recoilBuff = "", useAnimationTriggerName = "Use", ammoAnimationIntegerName = "Ammo";
    public bool canUseWhileHanging;
    public int maxAmmo = 1;
    public UnityEngine.Events.UnityEvent useEvent = new UnityEngine.Events.UnityEvent(), shootEvent = new UnityEngine.Events.UnityEvent();
    public Component tracerParticle;
    private ChargeShot curChargeShot;
    private float charge;

    [System.Serializable]
    public class ChargeShot
    {
        public string chargeShotName;
        public float chargeShotTime;
        public int chargeShotAmmoUse;
    }

    public void Initialize() { }

    public override void Use()
    {
        base.Use();
        charge = 0f;
        curChargeShot = null;
        if (useChargeShot) return;
        if (attackType == AttackType.Hitscan) Shoot();
        else if (attackType == AttackType.Area) CreateAttack(transform.position, attackAreaRadius);
        else CreateProjectile();
    }

    public override void StopUse()
    {
        if (used && useChargeShot) CreateProjectile();
        base.StopUse();
    }

    protected virtual void Update()
    {
        if (!used || !useChargeShot) return;
        charge += Time.deltaTime;
        foreach (ChargeShot c in chargeShots)
            if (charge >= c.chargeShotTime && (curChargeShot == null || c.chargeShotTime > curChargeShot.chargeShotTime)) curChargeShot = c;
    }

    // The projectile leaves the camera along the crosshair.
    private Projectile CreateProjectile()
    {
        Transform aim = Camera.main != null ? Camera.main.transform : transform;
        Vector3 at = aim.position + aim.forward * 0.5f;
        // Aimed at what the crosshair meets.
        Quaternion look = aim.rotation;
        if (Physics.Raycast(aim.position, aim.forward, out RaycastHit target, 500f, aimMask) && target.distance > 1f)
            look = Quaternion.LookRotation(target.point - at);
        GameObject go = projectilePrefab != null ? Instantiate(projectilePrefab, at, aim.rotation) : new GameObject(item?.prefabName + "_Projectile");
        go.SetActive(true);
        go.transform.SetPositionAndRotation(at, look);
        Projectile pr = go.GetComponent<Projectile>() ?? go.AddComponent<Projectile>();
        pr.Launch(look * Vector3.forward * projectileSpeed);
        OnShot(pr);
        return pr;
    }

    protected virtual void OnShot(Projectile pr) { }

    // A hitscan shot along the crosshair: the first thing hit takes the damage.
    public void Shoot()
    {
        Transform aim = Camera.main != null ? Camera.main.transform : transform;
        if (Physics.Raycast(aim.position, aim.forward, out RaycastHit hit, hitscanRange, aimMask))
            hit.collider.GetComponentInParent<GameEntity>()?.Damage(Damageable.DamageInfo.CreateDamageInfo(damage, name));
        shootEvent.Invoke();
    }

    // An area attack: every entity within the radius takes the damage.
    public void CreateAttack(Vector3 position, float radius)
    {
        foreach (Collider c in Physics.OverlapSphere(position, radius, aimMask))
            c.GetComponentInParent<GameEntity>()?.Damage(Damageable.DamageInfo.CreateDamageInfo(damage, name));
    }
}

// The grapple gun: its hook flies out on a cable; once latched, the hook is a hold the hand takes.
public class HandItem_Shoot_Grapple : HandItem_Shoot
{
    public Transform tetherPosition;
    private Projectile_Grapple grappleProjectile;

    protected override void OnShot(Projectile pr) => grappleProjectile = pr as Projectile_Grapple;

    protected override void Update()
    {
        Projectile_Grapple g = grappleProjectile;
        if (g == null) return;
        if (g.Latched)
        {
            CL_Handhold hold = g.gameObject.AddComponent<CL_Handhold>();
            grappleProjectile = null;
            ENT_Player p = ENT_Player.GetPlayer();
            foreach (ENT_Player.Hand hand in p.hands)
                if (hand.GetHandItem() == this) hand.GrabHold(g.transform, g.transform.position - g.transform.forward * 0.15f, null);
            return;
        }
        // The cable runs from the hook back to the tether.
        if (g.hookMesh != null && tetherPosition != null)
        {
            Transform cable = g.hookMesh.transform;
            Vector3 to = tetherPosition.position - cable.position;
            if (to != Vector3.zero) cable.rotation = Quaternion.LookRotation(to);
            cable.localScale = new Vector3(1f, 1f, to.magnitude / Mathf.Max(g.transform.lossyScale.y, 0.0001f));
        }
    }
}

public class HandItem_Piton : HandItem
{
    public LayerMask hitMask = ~(1 << 2);
    public float placeDistance = 3f, placeOffset = 0.05f;
    public string[] placementTags, blockTags;
    private RaycastHit hit;
    private Vector3 hitLocal;

    public bool ShowAimCircle() => PitonRaycast();
    public RaycastHit GetAimCircleHit() => hit;

    // The strike: a piton goes in where the aim meets a surface within reach.
    private void PitonHit()
    {
        Transform cam = Camera.main.transform;
        if (!Physics.Raycast(cam.position, cam.forward, out hit, placeDistance, hitMask) || !PitonRaycast()) return;
        GameObject piton = new GameObject("Piton");
        piton.transform.SetParent(hit.collider.transform, true);
        piton.transform.SetPositionAndRotation(hit.collider.transform.TransformPoint(hitLocal), Quaternion.LookRotation(-hit.normal));
        piton.AddComponent<CL_Handhold>();
    }

    public override void Use()
    {
        base.Use();
        PitonHit();
    }

    private bool PitonRaycast()
    {
        Transform cam = Camera.main.transform;
        if (!Physics.Raycast(cam.position, cam.forward, out hit, placeDistance, hitMask)) return false;
        hitLocal = hit.collider.transform.InverseTransformPoint(hit.point + hit.normal * placeOffset);
        return true;
    }
}

public class HandItem_GrapplingHook : HandItem
{
    public float grappleDistance = 20f;
    public LayerMask grappleMask = ~(1 << 2);
    public Vector3 grapplePoint;
    private bool hasGrappledPoint;

    public override void Use()
    {
        base.Use();
        Grapple();
    }

    public override void StopUse()
    {
        base.StopUse();
        hasGrappledPoint = false;
    }

    // A ray from the camera: the first hit within reach is where the hook latches.
    private void Grapple()
    {
        Transform cam = Camera.main.transform;
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, grappleDistance, grappleMask, QueryTriggerInteraction.Ignore)) return;
        grapplePoint = hit.point;
        hasGrappledPoint = true;
        ScaleHookToPosition(grapplePoint);
    }

    public void ScaleHookToPosition(Vector3 p)
    {
        transform.localScale = new Vector3(1f, 1f, Mathf.Max(0.0001f, Vector3.Distance(transform.position, p)));
    }
}

public class HandItem_BlinkEye : HandItem
{
    public float blinkDistance = 10f;
    public LayerMask blinkMask = ~(1 << 2);
    public ParticleSystem blinkTargetEffect;
    private Vector3 blinkTargetPosition;

    // Where a blink along the aim would end, and what it would land against (the eye and the perk aim with it).
    public static (Vector3, Collider) TeleportCast(float distance, LayerMask mask)
    {
        Transform cam = Camera.main.transform;
        if (Physics.SphereCast(cam.position, 0.3f, cam.forward, out RaycastHit hit, distance, mask))
            return (hit.point + hit.normal * 0.5f, hit.collider);
        return (cam.position + cam.forward * distance, null);
    }

    // While held in use, the target is where the aim meets the world.
    private void LateUpdate()
    {
        if (!used) return;
        blinkTargetPosition = TeleportCast(blinkDistance, blinkMask).Item1;
        if (blinkTargetEffect != null) blinkTargetEffect.transform.position = blinkTargetPosition;
    }

    // Letting go blinks the player to the target.
    public override void StopUse()
    {
        if (used)
        {
            ENT_Player p = ENT_Player.GetPlayer();
            p.Teleport(blinkTargetPosition);
        }
        base.StopUse();
    }
}

public class HandItem_Melee : HandItem
{
    public float range = 2f, sphereCastSize = 0.2f;
    public LayerMask hitMask = ~(1 << 2);

    public GameEntity lastHit;
    private RaycastHit hit;
    private bool hasHit;

    // The swing: the cast, then the blow on what it found.
    public override void Use()
    {
        base.Use();
        HitCast();
        if (hasHit) ApplyHit(hit, 10f);
    }

    // A sphere swept from the camera: the first entity within range is what the swing strikes.
    private void HitCast()
    {
        Transform cam = Camera.main.transform;
        hasHit = Physics.SphereCast(cam.position, sphereCastSize, cam.forward, out hit, range, hitMask, QueryTriggerInteraction.Ignore);
    }

    // The struck entity takes the damage and is knocked along the swing.
    public void ApplyHit(RaycastHit curHit, float damage)
    {
        lastHit = curHit.collider.GetComponentInParent<GameEntity>();
        if (lastHit == null) return;
        lastHit.Damage(Damageable.DamageInfo.CreateDamageInfo(damage, name));
        lastHit.AddForce(transform.forward * damage * 0.1f, "melee");
    }
}

public class HandItem_Melee_Rapier : HandItem_Melee
{
    public float pogoDistance = 2f;
    public LayerMask pogoMask = ~(1 << 2);

    public bool pogoed;

    public override void Use()
    {
        base.Use();
        PogoCheck(Camera.main.transform.forward);
    }

    // A surface within pogo reach of the camera along the aim bounces the player.
    private void PogoCheck(Vector3 dir)
    {
        Transform cam = ENT_Player.GetPlayer().cam.transform;
        pogoed = Physics.SphereCast(cam.position, 0.1f, cam.forward, out RaycastHit hit, pogoDistance, pogoMask)
            || Physics.Raycast(cam.position, cam.forward, out hit, pogoDistance, pogoMask);
    }
}

public class HandItem_Crafter : HandItem
{
    public float pickupDistance = 3f, pickupRadius = 0.2f;
    public LayerMask pickupMask = ~(1 << 2);
    public Item_Object pickedUp;
    public float holdDistance = 1.5f, throwSpeed = 10f;
    private bool isPickingUp;
    private List<GameEntity> pickedupEntities = new List<GameEntity>();

    // Dropping throws what is held along the aim.
    public void OnTryDrop()
    {
        Transform cam = ENT_Player.GetPlayer().cam.transform;
        foreach (GameEntity e in pickedupEntities)
        {
            Rigidbody rb = e != null ? e.GetComponent<Rigidbody>() : null;
            if (rb != null) rb.linearVelocity = cam.forward * throwSpeed;
        }
        pickedupEntities.Clear();
    }

    public override void StopUse()
    {
        pickedupEntities.Clear();
        base.StopUse();
    }

    public override void Use()
    {
        base.Use();
        isPickingUp = true;
    }

    // While picking up, the first item within reach along the aim is taken.
    // Held entities float in front of the camera.
    private void Update()
    {
        Transform cam = ENT_Player.GetPlayer().cam.transform;
        if (isPickingUp)
        {
            isPickingUp = false;
            if (Physics.SphereCast(cam.position, pickupRadius, cam.forward, out RaycastHit hit, pickupDistance, pickupMask, QueryTriggerInteraction.Ignore))
                pickedUp = hit.collider.GetComponentInParent<Item_Object>();
            foreach (RaycastHit h in Physics.SphereCastAll(cam.position, pickupRadius, cam.forward, pickupDistance, pickupMask))
            {
                GameEntity e = h.collider.GetComponentInParent<GameEntity>();
                if (e != null && !(e is ENT_Player) && !pickedupEntities.Contains(e)) pickedupEntities.Add(e);
            }
        }
        Vector3 hold = cam.position + cam.forward * holdDistance;
        foreach (GameEntity e in pickedupEntities)
        {
            if (e == null) continue;
            Vector3 pull = hold - e.transform.position;
            Rigidbody rb = e.GetComponent<Rigidbody>();
            if (rb != null) rb.linearVelocity = pull * 10f;
            else e.SetForce(pull * 10f);
        }
    }
}

public class HandItem_Spawner : HandItem
{
    public float targetDistance = 10f;
    public LayerMask targetMask = ~(1 << 2);
    public GameObject targetEffect;
    private Vector3 holdTargetPosition;

    // While in use, the spawn spot is where the aim meets the world.
    private void LateUpdate()
    {
        if (!used) return;
        Transform cam = Camera.main.transform;
        holdTargetPosition = Physics.Raycast(cam.position, transform.forward, out RaycastHit hit, targetDistance, targetMask, QueryTriggerInteraction.Ignore)
            ? hit.point : cam.position + transform.forward * targetDistance;
        if (targetEffect != null) targetEffect.transform.position = holdTargetPosition;
    }
}
