// Stand-in for the White Knuckle game's physics props (CL_Prop): a rigid body the player can pick up.
using System.Collections.Generic;
using UnityEngine;

public class CL_Prop : GameEntity
{
    public bool held;
    private Vector3 lastPos, currentPosition;

    public List<Collider> GetColliders() => new List<Collider>(GetComponentsInChildren<Collider>());

    public void Interact(Clickable.InteractionInfo info) => held = !held;

    private void FixedUpdate()
    {
        lastPos = currentPosition;
        currentPosition = transform.position;
    }
}
