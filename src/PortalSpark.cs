/*
 * A green-spark effect recolored and launched at a given angle, which slows by 10% per update and
 * removes itself, including from its handler's list, once nearly still.
 */
using IL;
using Fisobs.Json;
using Menu;
using RWCustom;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PortalGun
{
    internal class PortalSpark : GreenSparks.GreenSpark
    {
        public PortalSparkHandler owner;
        public float direction;

        public PortalSpark(Vector2 pos, float angle, Color color) : base(pos)
        {
            // angle is in degrees and is turned into radians. The integer Range gives a speed of 2,
            // 3 or 4.
            vel = new Vector2(Mathf.Cos(angle/180f*Mathf.PI), Mathf.Sin(angle / 180f * Mathf.PI)) * UnityEngine.Random.Range(2,5);
            this.dir = Vector2.zero;
            col = color;
        }

        public PortalSpark(Vector2 pos, float angle, Color color, PortalSparkHandler owner) : this(pos, angle, color)
        {
            this.owner = owner;
        }

        public override void Update(bool eu)
        {
            vel *= 0.9f;
            // Whatever the base update does to vel is undone, so only the 0.9 decay slows the
            // spark; at speed 2 it falls below 0.1 after 29 updates.
            Vector2 storedVel = vel;
            base.Update(eu);
            vel = storedVel;
            if (vel.magnitude < 0.1f)
            {
                Destroy();
                if (owner != null)
                    owner.sparks.Remove(this);
            }
        }


    }
}
