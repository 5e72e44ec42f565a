// Stand-in for the White Knuckle game's barnacle tongue: seeks, grabs and reels in what it finds.
using UnityEngine;

public class Barnacle_Tongue_Core : MonoBehaviour
{
    private Barnacle_Tongue_Interface_Module_Basic barnacleInterface;
    protected TongueState state = TongueState.SEEKING_TARGET;

    public enum TongueState { OFF, SEEKING_TARGET, DRAGGING }

    protected virtual void Awake()
    {
        barnacleInterface = GetComponent<Barnacle_Tongue_Interface_Module_Basic>();
    }
}

public class Barnacle_Tongue_Basic : Barnacle_Tongue_Core
{
    public Transform tongue, aimEye;
    public bool aimForPlayer = true, hardModeAdjustsDifficulty, grabOnHit = true, dropPlayerOnHit;
    public float hitDamage = 5f, hitIntensity = 1f;
    public string hitDamageSource = "barnacle";
    private Vector3 aimPoint, aimTarget, targetPoint, reachPoint, grabbedLocalPosition;
    private bool targetFound, canBite = true;
    private GameEntity grabbedEntity;
    private float pullStrength, reelTimer;
    private Transform visualObject;
    private Material tongueMaterial;

    public float tongueSpeed = 20f;

    // Seek the target, reach for it, grab what the tongue meets and reel it in.
    private void Update()
    {
        Barnacle_Tongue_Interface_Module_Basic ift = GetComponent<Barnacle_Tongue_Interface_Module_Basic>();
        if (state == TongueState.OFF || tongue == null || ift == null) return;
        if (state == TongueState.SEEKING_TARGET)
        {
            if (reachPoint == Vector3.zero) reachPoint = tongue.position;
            FindTarget();
            if (!targetFound) return;
            targetPoint = aimPoint;
            reachPoint = Vector3.MoveTowards(reachPoint, targetPoint, tongueSpeed * Time.deltaTime);
            ScanForHitEntity();
        }
        else if (state == TongueState.DRAGGING)
        {
            if (grabbedEntity == null || Vector3.Distance(grabbedEntity.transform.position, tongue.position) > ift.scanDistance * 2f) Retract();
            else PullTarget();
        }
    }

    // The player in plain sight within reach.
    private void FindTarget()
    {
        Barnacle_Tongue_Interface_Module_Basic ift = GetComponent<Barnacle_Tongue_Interface_Module_Basic>();
        ENT_Player p = ENT_Player.playerObject;
        targetFound = false;
        if (p == null || Vector3.Distance(p.transform.position, tongue.position) > ift.scanDistance) return;
        if (Physics.Linecast(tongue.position, p.transform.position, out RaycastHit hit, ift.hitMask, QueryTriggerInteraction.Ignore)
            && hit.collider.GetComponentInParent<ENT_Player>() == null) return;
        aimTarget = aimPoint = p.transform.position;
        targetFound = true;
    }

    // Whatever entity lies on the tongue's line out to its tip is grabbed.
    private void ScanForHitEntity()
    {
        Barnacle_Tongue_Interface_Module_Basic ift = GetComponent<Barnacle_Tongue_Interface_Module_Basic>();
        Vector3 line = reachPoint - tongue.position;
        if (line.magnitude < 0.01f || !Physics.Raycast(tongue.position, line, out RaycastHit hit, line.magnitude + 0.1f, ift.playerMask, QueryTriggerInteraction.Ignore)) return;
        GameEntity e = hit.collider.GetComponentInParent<GameEntity>();
        if (e == null) return;
        grabbedEntity = e;
        grabbedLocalPosition = hit.collider.transform.InverseTransformPoint(hit.point);
        state = TongueState.DRAGGING;
    }

    private void PullTarget()
    {
        Barnacle_Tongue_Interface_Module_Basic ift = GetComponent<Barnacle_Tongue_Interface_Module_Basic>();
        pullStrength = ift.pullStrength;
        if (grabbedEntity is ENT_Player p)
            p.TonguePull((tongue.position - p.transform.position).normalized * Time.deltaTime * pullStrength);
    }

    public void Retract()
    {
        grabbedEntity = null;
        targetFound = false;
        reachPoint = tongue != null ? tongue.position : Vector3.zero;
        state = TongueState.SEEKING_TARGET;
    }
}

public class Barnacle_Tongue_Interface_Module_Basic : MonoBehaviour
{
    public float scanDistance = 10f, pullStrength = 5f, tongueReelIncreaseRate = 1f;
    public LayerMask hitMask = ~(1 << 2), playerMask = ~(1 << 2);
    public DEN_Barnacle barnacle;

    public DEN_Barnacle GetBarnacle() => barnacle != null ? barnacle : GetComponentInParent<DEN_Barnacle>();
}
