/*
 * Holds the mod's sound IDs, registered by name in Initialize, and picks between the two variants
 * of each sound from a gun's alternator flag or whether a portal is the first of its pair.
 * Initialize must run before any picker is used, as the fields stay null until then.
 */
namespace PortalGun
{
    internal class Sounds
    {
        public static SoundID portalgun_shoot_1;
        public static SoundID portalgun_shoot_2;
        public static SoundID portal_close_1;
        public static SoundID portal_close_2;
        public static SoundID portal_invalidsurface_1;
        public static SoundID portal_invalidsurface_2;
        public static SoundID portal_exit_1;
        public static SoundID portal_exit_2;
        public static SoundID portal_open_1;
        public static SoundID portal_open_2;
        /// <summary>
        /// portalgun_loop is the one sound with no variant picker.
        /// </summary>
        public static SoundID portalgun_loop;
        public static SoundID portalgun_switch_1;
        public static SoundID portalgun_switch_2;
        
        /// <summary>
        /// Switch sounds follow the alternator directly: true gives variant 1, false variant 2.
        /// </summary>
        public static SoundID portalgun_switch(bool alternator)
        {
            if(alternator)
                return portalgun_switch_1;
            else
                return portalgun_switch_2;
        }

        /// <summary>
        /// The first portal of a pair uses variant 1 for open and exit sounds, the second uses
        /// variant 2.
        /// </summary>
        public static SoundID portal_open(Portal p)
        {
            if (p.isFirst)
            {
                return portal_open_1;
            }
            else
            {
                return portal_open_2;
            }
        }

        public static SoundID portal_exit(Portal p)
        {
            if (p.isFirst)
            {
                return portal_exit_1;
            }
            else
            {
                return portal_exit_2;
            }
        }
        public static SoundID portal_invalidsurface(PortalGun pg)
        {
            if (pg.alternator)
            {
                return portal_invalidsurface_1;
            }
            else
            {
                return portal_invalidsurface_2;
            }
        }
        /// <summary>
        /// Unlike shoot and invalid-surface, close uses variant 1 when the alternator is false.
        /// </summary>
        public static SoundID portal_close(PortalGun pg)
        {
            if (!pg.alternator)
            {
                return portal_close_1;
            }
            else
            {
                return portal_close_2;
            }
        }
        /// <summary>
        /// Shoot follows the same rule as invalid-surface, so both use the same variant number at a
        /// given alternator state.
        /// </summary>
        public static SoundID portalgun_shoot(PortalGun pg)
        {
            if (pg.alternator)
            { 
                return portalgun_shoot_1;
            }
            else
            {
                return portalgun_shoot_2;
            }
        }

        public static void Initialize()
        {
            // The second argument asks for each name to be registered as a new sound ID.
            portalgun_shoot_1 = new SoundID("portalgun_shoot_1", true);
            portalgun_shoot_2 = new SoundID("portalgun_shoot_2", true);
            portal_close_1 = new SoundID("portal_close_1", true);
            portal_close_2 = new SoundID("portal_close_2", true);
            portal_invalidsurface_1 = new SoundID("portal_invalidsurface_1", true);
            portal_invalidsurface_2 = new SoundID("portal_invalidsurface_2", true);
            portal_exit_1 = new SoundID("portal_exit_1", true);
            portal_exit_2 = new SoundID("portal_exit_2", true);
            portal_open_1 = new SoundID("portal_open_1", true);
            portal_open_2 = new SoundID("portal_open_2", true);
            portalgun_loop = new SoundID("portalgun_loop", true);
            portalgun_switch_1 = new SoundID("portalgun_switch_1", true);
            portalgun_switch_2 = new SoundID("portalgun_switch_2", true);
        }       
    }
}
