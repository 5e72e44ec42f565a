// Stand-in for the White Knuckle game's ridden-flier steering handhold module: while the player holds it, the
// flier turns toward where the player looks.
using UnityEngine;

public class HandholdModule_FlierSteering : HandholdModule
{
    public Transform flier;
    public float speed = 4f;

    private void LateUpdate()
    {
        ENT_Player p = ENT_Player.playerObject;
        if (p == null || flier == null || Handhold == null || !Handhold.active) return;
        Transform view = p.cam.transform;
        Vector3 aim = view.position + view.forward * 10f;
        flier.rotation = Quaternion.LookRotation(aim - flier.position, Vector3.Cross(view.forward, view.right));
        flier.position += flier.forward * speed * Time.deltaTime;
    }
}
