// Stand-in for the White Knuckle game's lamps (CL_Lamp) and its FX manager (FXManager): the lamp list the
// forward-plus pass lights with, the level look (fog/colour settings) and the FX zones, decal generators
// and camera FX pass. FXForwardPlus culls the lamps against the camera and fills the active list.
using System.Collections.Generic;
using DarkMachine.Collections;
using UnityEngine;

public class CL_Lamp : MonoBehaviour
{
    public enum Animations { None, Flicker, Pulse }

    public bool lampActive = true, useBounds, bypassLightmap, prioritizeOnEnable, isEffector;
    public float angle = 180f, range = 10f, curRange = 10f, attentuation = 1f, intensity = 1f, emissiveMult = 1f,
        forwardPlusHiddenMult = 1f, corruptionIntensity, fadeStart = 1f;
    public Color startColor = Color.white, color = Color.white;
    public Animations anim;
    private float intensityMultiplier = 1f;
    private float fade = 1f;

    private void OnEnable() => FXManager.fxMan?.Register(this, true);
    private void OnDisable() => FXManager.fxMan?.Register(this, false);

    public float RealRadius() => curRange * transform.lossyScale.x;
    public float GetFade() => fade;
    public void InstantFade(float f) => fade = f;
    public float GetCurrentIntensity() => lampActive ? intensity * intensityMultiplier * fade : 0f;
}

// The look of a region (the mods only hand it on).
public class FXSettings
{
}

public class FXRegion
{
    public FXSettings data;
}

public class FXZone : System.IComparable<FXZone>
{
    public FXSettings look;
    public int priority;
    public int CompareTo(FXZone other) => other.priority.CompareTo(priority);
}

public class DecalGenerator
{
    public float timeout, scalePathTime, gradientPos;
    public int generation;
}

public class FXManager : MonoBehaviour
{
    public static FXManager fxMan;
    public static FXRegion regionFX = new FXRegion();
    public static BinaryHeap<FXZone> fxZones = new BinaryHeap<FXZone>();
    public static List<DecalGenerator> decalGenArray = new List<DecalGenerator>();

    public FXSettings defaultLook = new FXSettings();
    private List<CL_Lamp> lights = new List<CL_Lamp>();
    internal void Register(CL_Lamp l, bool on) { lights.Remove(l); if (on) lights.Add(l); }
    private Plane[] frustrumPlanesCachedArray = new Plane[6];
    private CL_Lamp[] lightsActive = new CL_Lamp[64];
    private int lightsActiveCount;
    public static FXSettings appliedLook;

    private void Awake() { fxMan = this; regionFX.data ??= defaultLook; }

    // The camera's look: the strongest zone's, else the region's.
    public static void CameraFX(Camera camera)
    {
        appliedLook = fxZones.Count > 0 ? fxZones.Peek().look : regionFX.data;
        fxMan?.FXForwardPlus(camera);
    }

    // The lamps whose range reaches into the camera's view become the active list.
    public void FXForwardPlus(Camera camera)
    {
        FXLights(camera);
        lightsActiveCount = 0;
        foreach (CL_Lamp l in lights)
        {
            if (l == null || !l.lampActive || lightsActiveCount >= lightsActive.Length) continue;
            Bounds b = new Bounds(l.transform.position, Vector3.one * 2f * l.RealRadius());
            if (GeometryUtility.TestPlanesAABB(frustrumPlanesCachedArray, b)) lightsActive[lightsActiveCount++] = l;
        }
    }

    public void FXLights(Camera camera)
    {
        GeometryUtility.CalculateFrustumPlanes(camera, frustrumPlanesCachedArray);
    }
}

namespace DarkMachine.Collections
{
    // A min-heap on a list, ordered by the comparer.
    public class BinaryHeap<T>
    {
        private List<T> _heap = new List<T>();
        private readonly IComparer<T> _cmp;
        public BinaryHeap(IComparer<T> cmp = null) { _cmp = cmp ?? Comparer<T>.Default; }
        public int Count => _heap.Count;
        public T Peek() => _heap[0];
        public void Add(T item)
        {
            _heap.Add(item);
            for (int i = _heap.Count - 1; i > 0 && _cmp.Compare(_heap[i], _heap[(i - 1) / 2]) < 0; i = (i - 1) / 2)
                (_heap[i], _heap[(i - 1) / 2]) = (_heap[(i - 1) / 2], _heap[i]);
        }
    }
}
