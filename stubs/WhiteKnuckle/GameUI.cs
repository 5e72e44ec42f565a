// Stand-in for the White Knuckle game's UI manager (the crosshair), camera shake, leaderboard switch and the
// world-shift notice (DarkMachineFunctions.offsetAction: the level roots moved by an amount).
using System;
using UnityEngine;

public class CL_UIManager : MonoBehaviour
{
    public static CL_UIManager instance;
    public CrosshairController crosshairController;

    private void Awake() => instance = this;

    public class CrosshairController
    {
        public Transform crosshairRoot;
    }
}

public static class CL_CameraControl
{
    public static Action<float> Shake;
}

public static class DarkMachineFunctions
{
    public static Action<float> offsetAction;
}

namespace CL_Leaderboard
{
    public static class WK_Leaderboard_Core
    {
        public static bool disableLeaderboards;
    }
}
