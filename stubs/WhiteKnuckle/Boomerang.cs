// Stand-in for the White Knuckle game's boomerang: a projectile that flies back to the thrower once recalled.
using UnityEngine;

public class Projectile_Boomerang : Projectile
{
    private bool returning;

    public void StartReturn() => returning = true;

    protected override void FixedUpdate()
    {
        ReturnUpdate();
        base.FixedUpdate();
    }

    // On its way back it heads for the player.
    public void ReturnUpdate()
    {
        if (!returning || ENT_Player.playerObject == null) return;
        Vel = (ENT_Player.playerObject.transform.position - transform.position).normalized * 20f;
    }
}
