/*
 * Sets up the mod's Remix configuration and builds its options menu. The constructor binds three
 * global settings. It then reads the saved config file directly to learn how many sandbox portal
 * pairs were stored, and binds a size, two colors and a perpendicular mode for each pair into
 * parallel static lists. Initialize builds a general tab plus one tab per pair, indexing those
 * lists with that same count, which is set only in the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using Menu.Remix.MixedUI;
using UnityEngine;
using Random = UnityEngine.Random;
using System.Security.Permissions;
using System.Linq;
using System.Text.RegularExpressions;

namespace PortalGun
{
    class ModOptions : OptionInterface
    {
        /// <summary>
        /// Pair count parsed from the saved file, not taken from sandboxPortalPairs. It stays 0
        /// when the file or matching line is absent, so no per-pair settings or tabs are created.
        /// </summary>
        public static int sandboxPortalPairsCount;
        public static Configurable<bool> mouseAim;
        public static Configurable<int> portalSize;
        public static Configurable<int> sandboxPortalPairs;
        public static List<Configurable<int>> portalPairSizes;
        public static List<Configurable<Color>> portalPairColor;
        public static List<Configurable<Color>> portalPairColorSecondary;
        public static List<Configurable<string>> portalPairPerpMode;

        public ModOptions(Mod mod) {
            portalSize = config.Bind("portalSize", 2, new ConfigAcceptableRange<int>(1, 20));
            sandboxPortalPairs = config.Bind("sandboxPortalPairs", 0, new ConfigAcceptableRange<int>(0, 100));
            mouseAim = config.Bind("mouseAim", false);

            //this is a bit hacky of an approach, but I want the list creation and population to be at the start and I can't change the sandboxPortalPairs Configurable's value to be the current saved one for some reason..
            if (File.Exists(Application.persistentDataPath + Path.DirectorySeparatorChar.ToString() + "ModConfigs" + Path.DirectorySeparatorChar.ToString() + "gg.pgun.txt")) {
                // Only the first line containing the marker is used; the loop breaks after parsing
                // it.
                string[] configFile = File.ReadAllLines(Application.persistentDataPath + Path.DirectorySeparatorChar.ToString() + "ModConfigs" + Path.DirectorySeparatorChar.ToString() + "gg.pgun.txt");
                foreach (string line in configFile) {
                    Match match = Regex.Match(line, "sandboxPortalPairs = ");
                    if (match.Success)
                    {
                    // Splitting on the marker leaves the value at index 1, so "sandboxPortalPairs
                    // = 3" yields 3. int.Parse throws if that remainder is not an integer.
                    sandboxPortalPairsCount = int.Parse(Regex.Split(line, "sandboxPortalPairs = ")[1]);
                    break;
                    }
                }
            }
            portalPairSizes = new List<Configurable<int>>();
            portalPairColor = new List<Configurable<Color>>();
            portalPairColorSecondary = new List<Configurable<Color>>();
            portalPairPerpMode = new List<Configurable<string>>();
            // Keys are 1-based ("portalPairSize1", ...) while the lists are 0-based, so pair i
            // lives at index i - 1 in all four lists.
            for (int i = 1; i <= sandboxPortalPairsCount; i++)
            {
                portalPairSizes.Add(config.Bind("portalPairSize" + i.ToString(), 2, new ConfigAcceptableRange<int>(1, 20)));
                Color pairColor = Color.blue;
                Color.RGBToHSV(Color.blue, out float H, out float S, out float V);
                // Each pair's default primary hue is blue's hue shifted by 50 degrees per pair,
                // and the loops wrap it back into 0..1. Blue is 240/360, so pair 4 gives 390/360,
                // which wraps to 30/360.
                H += (i - 1) * 50f/360f;
                while (H < 0) { H++; };
                while (H > 1) { H--; };
                pairColor = Color.HSVToRGB(H, S, V);
                portalPairColor.Add(config.Bind("portalPairColor" + i.ToString(), pairColor, new ConfigurableInfo("")));
                // Subtracting 1 and negating gives 1 - H, mirroring the primary hue. For pair 1,
                // blue at 2/3 becomes 1/3, a green secondary.
                H--;
                H *= -1;
                pairColor = Color.HSVToRGB(H, S, V);
                portalPairColorSecondary.Add(config.Bind("portalPairColorSecondary" + i.ToString(), pairColor, new ConfigurableInfo("")));
                // The accepted list limits the stored mode to these four strings and defaults to
                // "left".
                portalPairPerpMode.Add(config.Bind("portalPairPerpMode" + i.ToString(), "left", new ConfigAcceptableList<string>("left", "right", "clockwise", "counter-clockwise")));
            }
        }

        /// <summary>
        /// Holds the general tab's elements and is rebuilt on each Initialize call.
        /// </summary>
        UIelement[] UIArrPlayerOptions;

        public override void Initialize()
        {
            OpTab PlayerOptionsTab = new OpTab(this, "Options");

            List<OpTab> GeneratedTabs = new List<OpTab>();
            // Labels sit at x 180 and their controls at x 310 on the same y, so each row lines up.
            UIArrPlayerOptions = new UIelement[]
            {
                    new OpLabel(10f, 550f, "Options", true),
                    new OpLabel(180f, 430f, "Portal Size", false),
                    new OpLabel(180f, 370f, "Sandbox Pairs", false),
                    new OpLabel(180f, 310f, "Aim With Mouse", false),
                    new OpUpdown(portalSize, new Vector2(310f, 430f), 75f){description = "The length of the portal in room tiles. The slugcat is just about 2 tiles tall."},
                    new OpUpdown(sandboxPortalPairs, new Vector2(310f, 370f), 75f){description = "The amount of portal pairs that are loaded by the Sandbox.\nRestart the game to see a change in this setting. All other settings, even relating to individual portal pairs update in real time."},
                    new OpCheckBox(mouseAim, new Vector2(310f, 310f)){description = "Make the portal gun point toward the mouse position, instead of just an entered direction."}
            };
            PlayerOptionsTab.AddItems(UIArrPlayerOptions);
            GeneratedTabs.Add(PlayerOptionsTab);

            // Loops over the count read at construction, so changing sandboxPortalPairs in this
            // menu does not change how many pair tabs are built here.
            for (int i = 1; i <= sandboxPortalPairsCount; i++)
            {
                OpTab generatedTab = new OpTab(this, "Pair " + i.ToString());
                // The combo box items use the same four strings, in the same order, as the
                // accepted list bound for this setting.
                UIelement[] UIPortalPairs =
                {
                        new OpLabel(10f, 550f, "Portal Pair " + i.ToString(), true),
                        new OpLabel(180f, 430f, "Portal Size", false),
                        new OpUpdown(portalPairSizes[i - 1], new Vector2(310f, 430f), 75f){description = "The length of both portals of portal pair " + i.ToString() + " in room tiles. The slugcat is just about 2 tiles tall."},
                        new OpLabel(180, 310, "Portal Color Primary", false),
                        new OpLabel(180, 200, "Portal Color Secondary", false),
                        new OpColorPicker(portalPairColor[i - 1], new Vector2(310, 270)),
                        new OpColorPicker(portalPairColorSecondary[i - 1], new Vector2(310, 110)),
                        new OpLabel(180, 50, "Perpendicular Mode", false),
                        new OpComboBox(portalPairPerpMode[i - 1], new Vector2(310, 50), 175f, new List<ListItem>{new ListItem("left", 0), new ListItem("right", 1), new ListItem("clockwise", 2), new ListItem("counter-clockwise", 3)}){description="Determines how ceiling and floor portals placed by the sandbox loader will project onto surfaces. \nLeft or Right are usually best, and function the same for the end user."}

                };
                generatedTab.AddItems(UIPortalPairs);
                GeneratedTabs.Add(generatedTab);
            }
            // The general tab comes first, then the pair tabs in pair order.
            Tabs = GeneratedTabs.ToArray();
        }
    }
}
