/*
 * Drives the portal items that don't come from the gun: sandbox pair ends, the options tabs built
 * per pair, and the dev tools' placed pair. The dev tools' pair goes through its sliders, its save
 * string and loading into a room. Game.Start takes the number of sandbox pairs and a saved options
 * text, so each test sets the options that the portal code then reads.
 */
using System.Linq;
using DevInterface;
using Menu.Remix.MixedUI;
using PortalGun;
using UnityEngine;
using Xunit;

// Sandbox portal pairs, the Remix options screen and the dev tools' placed portal pair.
public class SandboxAndDevTests
{
    static Portal Spawn(SandboxGameSession session, int data, int x, int y)
    {
        // The item is spawned at the middle of the tile, and the newest abstract portal in the
        // room is the one just spawned.
        session.SpawnEntity(new SandboxEditor.PlacedIconData(PortalFisob.Portal, data, Game.Room.MiddleOfTile(x, y), Game.Current.GetNewID()));
        return (Portal)Game.Room.abstractRoom.entities.OfType<AbstractPortal>().Last().realizedObject;
    }

    [Fact]
    public void EachPairGivesTwoSandboxItemsWhoseEndsTakeThePairsOptionsAndLink()
    {
        Game.Start(sandboxPairs: 2, savedOptions: "portalPairSize2 = 3\nportalPairPerpMode2 = right\n");
        var fisob = Fisobs.Core.Content.Registered.OfType<PortalFisob>().Last();
        // Two pairs give four unlocks, data 0 to 3, two ends per pair; every unlock's token reads
        // as collected.
        Assert.Equal(new[] { 0, 1, 2, 3 }, fisob.SandboxUnlocks.Select(u => u.Data));
        Assert.All(PortalFisob.SandboxPortalsList, id => Assert.True(new PlayerProgression.MiscProgressionData().GetTokenCollected(id)));

        var session = new SandboxGameSession(Game.Current);
        // Data 2 and 3 are the two ends of pair 2, so options index 1 applies: size 3, the pair's
        // primary colour on the first end and its secondary colour on the second. One frame is
        // enough for the ends to link.
        var first = Spawn(session, 2, 20, 8);
        var second = Spawn(session, 3, 6, 2);
        EngineLoop.Frame();

        Assert.Same(second, first.sisterPortal);
        Assert.Same(first, second.sisterPortal);
        Assert.All(new[] { first, second }, p => Assert.Equal(3, p.bodyChunks.Length));
        Assert.Equal(ModOptions.portalPairColor[1].Value, first.color);
        Assert.Equal(ModOptions.portalPairColorSecondary[1].Value, second.color);
        Assert.Equal(new Vector2(-1f, 0f), second.planeVec);   // "right" on a floor, where the default "left" gives (1, 0)
    }

    [Fact]
    public void SandboxEndNeverLinksToAGunsPortal()
    {
        Game.Start();
        Game.Fire("RightArrow");
        var gunPortal = Game.Gun.portals[1];
        // A sandbox end with data 0 stays unlinked after a frame beside a gun's wall portal, and
        // the gun's portal gains no sister.
        var end = Spawn(new SandboxGameSession(Game.Current), 0, 6, 2);
        EngineLoop.Frame();

        Assert.Null(end.sisterPortal);
        Assert.Null(gunPortal.sisterPortal);
    }

    [Fact]
    public void OptionsScreenHasTheOptionsTabAndOneTabAPairBoundToWhatTheCodeReads()
    {
        Game.Start(sandboxPairs: 2, savedOptions: "portalSize = 3\nmouseAim = True\n");
        var options = (ModOptions)MachineConnector.GetRegisteredOI("gg.pgun");

        // There is one tab for the shared options and one per sandbox pair, two here.
        Assert.Equal(new[] { "Options", "Pair 1", "Pair 2" }, options.Tabs.Select(t => t.name));
        var bound = options.Tabs[0].items.OfType<UIconfig>().Select(i => i.cfgEntry).ToList();
        // The order of the bound entries is checked too, so reordering the layout changes this
        // list.
        Assert.Equal(new ConfigurableBase[] { ModOptions.portalSize, ModOptions.sandboxPortalPairs, ModOptions.mouseAim }, bound);
        var pair2 = options.Tabs[2].items.OfType<UIconfig>().Select(i => i.cfgEntry).ToList();
        Assert.Equal(new ConfigurableBase[] { ModOptions.portalPairSizes[1], ModOptions.portalPairColor[1], ModOptions.portalPairColorSecondary[1], ModOptions.portalPairPerpMode[1] }, pair2);
        // The perpendicular mode combo box lists the four modes in this order.
        Assert.Equal(new[] { "left", "right", "clockwise", "counter-clockwise" }, options.Tabs[2].items.OfType<OpComboBox>().Single().list.Select(l => l.name));

        // Saved values are read at start: mouse aim is true, and a portal size of 3 gives the
        // gun's portal three chunks.
        Assert.True(ModOptions.mouseAim.Value);
        Game.Fire("RightArrow");
        Assert.Equal(3, Game.Gun.portals[1].bodyChunks.Length);
    }

    [Fact]
    public void DevToolsPlaceAPortalPairThatSavesLoadsAndOpensInARoom()
    {
        Game.Start();
        var page = new ObjectsPage(new DevUI(Game.Room), "Objects", null);
        // Creating the representation also adds its placed object to the room's settings; its
        // first sub node is named portalOther.
        page.CreateObjRep(PortalFisob.AbstractPortal, null);
        var rep = (PortalRepresentation)page.subNodes.Single();
        var placed = rep.pObj;
        Assert.Contains(placed, Game.Room.roomSettings.placedObjects);
        Assert.Equal("portalOther", rep.subNodes[0].IDstring);
        var sliders = rep.controlPanel.subNodes.Cast<PortalRepresentation.PortalControlPanel.PortalSlider>().ToDictionary(s => s.IDstring);
        Assert.Equal(new[] { "PortalSize", "PortalColor2", "PortalColor1", "PortalPerp" }, sliders.Keys);
        // Colour 1 dragged to 0.5 comes back as HSVToRGB(0.5, 1, 1) on one of the loaded portals.
        sliders["PortalColor1"].NubDragged(0.5f);
        sliders["PortalPerp"].NubDragged(1f / 3f);

        // Writing the data to a string and reading it back must give the same string.
        var saved = placed.data.ToString();
        var loaded = new PlacedObject(PortalFisob.AbstractPortal, null) { pos = new Vector2(250f, 60f) };
        loaded.data.FromString(saved);
        Assert.Equal(saved, loaded.data.ToString());

        // A room of a region whose rooms are numbered from 10 loads it.
        var region = new World(Game.Current, 10) { abstractRooms = new AbstractRoom[0] };
        Game.Current.world = region;
        // Loading the room adds two DeleteIntoPortal objects. Two frames later they have given way
        // to two linked portals, each sized by portalSize, with no engine errors.
        var room = Game.AddRoom(region, "REGION", loaded);
        Assert.Equal(2, room.updateList.OfType<DeleteIntoPortal>().Count());
        EngineLoop.Frames(2);

        Assert.Empty(EngineLoop.Errors);
        var portals = room.updateList.OfType<Portal>().ToList();
        Assert.Equal(2, portals.Count);
        Assert.Same(portals[1], portals[0].sisterPortal);
        Assert.All(portals, p => Assert.Equal(ModOptions.portalSize.Value, p.bodyChunks.Length));
        Assert.Contains(portals, p => p.color == Color.HSVToRGB(0.5f, 1f, 1f));
        Assert.Empty(room.updateList.OfType<DeleteIntoPortal>());
    }

    [Fact]
    public void PerpendicularSliderAtItsEndSelectsTheLastMode()
    {
        Game.Start();
        var page = new ObjectsPage(new DevUI(Game.Room), "Objects", null);
        page.CreateObjRep(PortalFisob.AbstractPortal, null);
        var rep = (PortalRepresentation)page.subNodes.Single();
        var perp = rep.controlPanel.subNodes.Cast<PortalRepresentation.PortalControlPanel.PortalSlider>().Single(s => s.IDstring == "PortalPerp");
        // Dragging the nub to 1 must land on the last of the four modes, not past it, with the
        // text and nub position matching.
        perp.NubDragged(1f);

        Assert.Equal("counter-clockwise", PortalRepresentation.IntToPerpMode(((PortalRepresentation.AbstractPortalData)rep.pObj.data).portalPerpMode));
        Assert.Equal("counter-clockwise", perp.NumberText);
        Assert.Equal(1f, perp.nubPos);
    }
}
