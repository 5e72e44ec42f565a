/*
 * Green spark that stays where it is spawned and disappears after lifeTime updates.
 */
using UnityEngine;

namespace PortalGun
{
    internal class DebugSpark : GreenSparks.GreenSpark
    {
        public DebugSpark(Vector2 pos, Color col, float lifeTime) : base(pos)
        {
            vel = Vector2.zero;
            dir = Vector2.zero;
            lastPos = pos;
            lastLastPos = pos;
            this.col = col;
            this.lifeTime = lifeTime;
            depth = -3f;
        }
        public override void Update(bool eu)
        {
            lifeTime--;
            if (lifeTime <= 0f)
            {
                Destroy();
            }
        }
    }
}
