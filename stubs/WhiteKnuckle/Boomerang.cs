// Stand-in for the White Knuckle game's boomerang: a projectile that flies back to the thrower once recalled.
using UnityEngine;

public class Projectile_Boomerang : Projectile
{
    private bool returning;

    public void StartReturn() => returning = true;

    public void ReturnUpdate()
    {
        if (!returning || ENT_Player.playerObject == null) return;
        Transform t = transform;
        Vector3 to = ENT_Player.playerObject.transform.position - t.position;
        t.rotation = Quaternion.LookRotation(to);
        t.position += t.forward * Mathf.Min(to.magnitude, 20f * Time.deltaTime);
    }
}
