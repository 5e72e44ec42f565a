/*
 * Keeps a portal surrounded by sparks: each update adds at most one spark until sparkCount are
 * alive, and dying sparks leave the list so new ones replace them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PortalGun
{
    internal class PortalSparkHandler
    {
        public Color color;
        public Portal owner;
        public List<PortalSpark> sparks = new List<PortalSpark>();
        public int sparkCount;

        public PortalSparkHandler(Portal owner, Color col)
        {
            color = col;
            this.owner = owner;
            // Five sparks per unit of the portal size option, read once here.
            sparkCount = ModOptions.portalSize.Value * 5;
        }

        public void Update()
        {
            if (sparks.Count < sparkCount)
            {
                Vector2 posOffset = Vector2.zero;
                float direction;
                // Facing picks the base angle: x = -10 gives 0, x = 10 gives 180, y = -10 gives
                // 90, else 270, each spread up to 10 degrees either way; the x cases also spread
                // sparks vertically.
                if (owner.facing.x == -10)
                {
                    direction = 0;
                    posOffset = new Vector2(0f, UnityEngine.Random.Range(-10, owner.size*20-10));
                }
                else if (owner.facing.x == 10)
                {
                    direction = 180;
                    posOffset = new Vector2(0f, UnityEngine.Random.Range(-10, owner.size * 20 - 10));
                }
                else if (owner.facing.y == -10)
                {
                    direction = 90f;
                }
                else
                {
                    direction = 270f;
                }

                // A horizontal planeVec overrides that offset with one along x, mirrored when
                // planeVec.x is -1; for size 2 the offset is drawn from -10 to 29.
                if (owner.planeVec.x == 1)
                {
                    posOffset = new Vector2(UnityEngine.Random.Range(-10, owner.size * 20 - 10), 0f);
                }
                else if (owner.planeVec.x == -1)
                {
                    posOffset = new Vector2(-UnityEngine.Random.Range(-10, owner.size * 20 - 10), 0f);
                }

                PortalSpark newSpark = new PortalSpark(new Vector2(owner.firstChunk.pos.x, owner.firstChunk.pos.y) + posOffset, UnityEngine.Random.Range((direction - 10f), direction + 10f), this.color, this);

                owner.room.AddObject(newSpark);

                sparks.Add(newSpark);
            }
        }
    }
}
