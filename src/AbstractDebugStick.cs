/*
 * Abstract entity for the debug stick. It holds a PortalGun and, when realized, builds a
 * DebugStick bound to that gun unless a realized object already exists. The debugstick object type
 * is registered when its static field initializes.
 */
namespace PortalGun
{
    internal class AbstractDebugStick : AbstractPhysicalObject
    {
        public PortalGun pg;
        public AbstractDebugStick(World world, AbstractObjectType type, PhysicalObject realizedObject, WorldCoordinate pos, EntityID ID, PortalGun pg) : base(world, type, realizedObject, pos, ID)
        {
            this.world = world;
            this.type = type;
            this.realizedObject = realizedObject;
            this.pos = pos;
            this.ID = ID;
            this.pg = pg;
        }
        public override void Realize()
        {
            if (realizedObject == null) realizedObject = new DebugStick(this, pg);
        }

        public static AbstractObjectType debugstick = new AbstractObjectType("debugstick", register: true);
    }
}
