// Stand-in for the White Knuckle game's handholds (CL_Handhold) and their manager's prefab list.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// HandholdModule finds its parent CL_Handhold on first use and caches it; HandholdManager sets its
/// static instance in Awake.
/// </summary>
public class CL_Handhold : Clickable
{
    public bool active = true;
    public UnityEvent activeEvent = new UnityEvent(), stopEvent = new UnityEvent(), hammerEvent = new UnityEvent();
    public List<HandholdModule> modules = new List<HandholdModule>();
    public bool useSharedHandholdMaterial = true, secure, canHammer, dropOnJump, allowAirbornJump;
    public int handholdColorType;
    public float dragMult = 1f, velocityMult = 1f, climbMult = 1f, climbGrav = 1f, strainRate = 1f,
                 jumpMult = 1f, jumpStrainMult = 1f, speedMult = 1f, hangVelAdjust = 1f;
}

public class HandholdModule : MonoBehaviour
{
    private CL_Handhold handhold;
    protected CL_Handhold Handhold => handhold != null ? handhold : handhold = GetComponentInParent<CL_Handhold>();
}

public class HandholdManager : MonoBehaviour
{
    public static HandholdManager instance;
    public List<HandholdType> handholdTypes = new List<HandholdType>();

    private void Awake() => instance = this;

    public class HandholdType
    {
        public GameObject prefab;
    }
}
