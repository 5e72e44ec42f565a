// Stand-in for Rain World's RWCustom helpers (Custom, IntVector2, IntRect) and Futile's RXUtils and
// RXArrayExtensions.
using System;
using UnityEngine;

namespace RWCustom
{
    public struct IntVector2
    {
        public int x, y;
        public IntVector2(int x, int y) { this.x = x; this.y = y; }
        public Vector2 ToVector2() => new Vector2(x, y);
        public static bool operator ==(IntVector2 a, IntVector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(IntVector2 a, IntVector2 b) => !(a == b);
        public override bool Equals(object obj) => obj is IntVector2 v && v == this;
        public override int GetHashCode() => (x, y).GetHashCode();
    }

    public struct IntRect
    {
        public int left, bottom, right;
        /// <summary>
        /// The top argument is dropped: the game's IntRect keeps top too, but this stub stores only
        /// left, bottom and right.
        /// </summary>
        public IntRect(int left, int bottom, int right, int top) { this.left = left; this.bottom = bottom; this.right = right; }
    }

    public static class Custom
    {
        public static bool DistLess(Vector2 a, Vector2 b, float dist) => (a - b).sqrMagnitude < dist * dist;
        public static Vector2 DegToVec(float ang) => new Vector2(Mathf.Sin(ang * Mathf.Deg2Rad), Mathf.Cos(ang * Mathf.Deg2Rad));
        public static float VecToDeg(Vector2 v) => Mathf.Atan2(v.x, v.y) * Mathf.Rad2Deg;
        public static float AimFromOneVectorToAnother(Vector2 p1, Vector2 p2) => VecToDeg(p2 - p1);
        public static int IntClamp(int val, int inclMin, int inclMax) => Math.Max(inclMin, Math.Min(inclMax, val));
        public static void Log(params string[] values) => Console.WriteLine(string.Join(" ", values));
    }
}

public static class RXUtils
{
    public static float GetRadians(Vector2 v) => Mathf.Atan2(-v.y, v.x);
}

public static class RXArrayExtensions
{
    public static int IndexOf<T>(this T[] items, T itemToFind) => Array.IndexOf(items, itemToFind);
}
