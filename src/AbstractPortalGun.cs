/*
 * Abstract entity for the portal gun; Realize builds a PortalGun only when none exists.
 */
namespace PortalGun
{
    internal class AbstractPortalGun : AbstractPhysicalObject
    {
        public AbstractPortalGun(World world, AbstractObjectType type, PhysicalObject realizedObject, WorldCoordinate pos, EntityID ID) : base(world, PortalGunFisob.PortalGun, realizedObject, pos, ID)
        {
            this.world = world;
            this.type = type;
            this.realizedObject = realizedObject;
            this.pos = pos;
            this.ID = ID;
        }
        public override void Realize()
        {
            if (realizedObject == null) realizedObject = new PortalGun(this);
        }
    }
}
