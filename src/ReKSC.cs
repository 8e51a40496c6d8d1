/*
 * Gates Kerbal Space Center scenery on tech-tree progress, restyles the tracking station's crew
 * list, and reshapes and filters the research tech-tree screen. FacilityProgressionUpdate finds
 * scene objects by hierarchy name and turns each prop on when the game is sandbox or a chosen tech
 * node is unlocked. Outside sandbox it also regroups dock props and moves the launch pad spawn
 * point, then moves active props under playable buildings and paints unbuilt roads with grass.
 * TrackingStationSlowUpdateKerbalStatus rewrites crew labels from RePlugin.Kerbals.
 * ResearchAndDevelopmentTreeUI lays out tier tabs at once, then in two delayed passes resizes node
 * widgets and hides nodes and edges by total agency science.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using KSP.Game;
using KSP.Messages;
using KSP.OAB;
using KSP.Sim.impl;
using KSP.UI;
using KSP.UI.Binding;
namespace KSRe
{
    /// <summary>
    /// Stateless static helpers; every method reads the live scene through GameObject.Find and
    /// hierarchy names.
    /// </summary>
    class ReKSC
    {
        /// <summary>
        /// With inGame true, sandbox games return at once; with inGame false, sandbox still runs
        /// and every toggle below turns its object on. Each toggle has the form SetActive(isSandbox
        /// || IsNodeUnlocked(node)), so a tech-locked prop is switched off again on a later call,
        /// not just left as it was.
        /// </summary>
        internal static void FacilityProgressionUpdate(bool inGame = false)
        {
            bool isSandbox = ReUtil.IsGameSandbox();
            if (inGame && isSandbox)
                return;
            var scienceManager = GameManager.Instance.Game.ScienceManager;

            // ksc_campus_generic_admin
            var admin = "ksc_campus_generic_admin";

            // Each root is null when its object is not in the scene, and the toggles below check
            // these roots before searching inside them.
            var spaceCenter = GameObject.Find("KSC - Updated(Clone)/Space Center")?.transform;
            var campus = GameObject.Find("Space Center/Campus/ksc_campus")?.transform;

            // rdCenter, vab and the other building roots serve twice: their children are toggled
            // here, and they receive moved props further down.
            var rdCenter = GameObject.Find("ksc_campus/buildings_playable/ksc_campus_researchcenter")?.transform;
            if (campus != null) campus.FindChildRecursive("ksc_campus_airtraffic")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_1v_aero_02"));

            var vab = GameObject.Find("ksc_campus/buildings_playable/ksc_campus_vab")?.transform;
            if (campus != null) campus.FindChildRecursive("ksc_campus_roads_runway_A")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_0v_rcs"));

            if (campus != null) campus.FindChildRecursive("ksc_campus_roads_runway_B")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_0v_wheels"));

            if (campus != null) campus.FindChildRecursive("ksc_campus_roads_boarders")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_0v_wheels"));

            if (campus != null) campus.FindChildRecursive("group1")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_1v_trusses"));

            if (campus != null) campus.FindChildRecursive(admin + "02b (1)")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_1v_trusses"));

            if (campus != null) campus.FindChildRecursive("ksc_campus_generic_parking02")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_2v_construction_01"));

            if (campus != null) campus.FindChildRecursive("ksc_campus_generic_parking")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_2v_construction_02"));

            if (vab != null) vab.FindChildRecursive("model")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_2v_construction_01"));

            if (campus != null) campus.FindChildRecursive(admin + "03")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_0v_trusses"));

            if (campus != null) campus.FindChildRecursive(admin + "03 (1)")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_4v_monoprop_01"));

            if (campus != null) campus.FindChildRecursive(admin + "03b")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_1v_command_02"));

            if (campus != null) campus.FindChildRecursive("ksc_campus_generic_tank")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_0v_fuelLines"));

            // Tanks 1 to 5 need the tanks_01 node of one tier lower, so tank (1) needs
            // tNode_0v_tanks_01 and tank (5) needs tNode_4v_tanks_01. Tanks 6 and 7 both need
            // tNode_4v_hydrogen_01.
            for (int i = 1; i <= 7; i++)
                if (campus != null) campus.FindChildRecursive($"ksc_campus_generic_tank ({i})")?.gameObject?.SetActive(
                    isSandbox || scienceManager.IsNodeUnlocked("tNode_" + (i > 5 ? "4v_hydrogen_01" : $"{i - 1}v_tanks_01")));

            var tracking = GameObject.Find("ksc_campus/buildings_playable/ksc_campus_trackingcenter")?.transform;
            if (tracking != null) tracking.FindChildRecursive("model")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_2v_electronics_01"));

            if (tracking != null) tracking.FindChildRecursive("ksc_campus_trackingcenter_base")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_3v_electronics_01"));

            if (tracking != null) tracking.FindChildRecursive("ksc_campus_trackingcenter_dish")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_4v_electronics_01"));

            if (campus != null) campus.FindChildRecursive(admin + "02")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_1v_electronics_01"));

            if (campus != null) campus.FindChildRecursive(admin + "02b")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_1v_electronics_03"));

            if (rdCenter != null) rdCenter.FindChildRecursive("model")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_0v_science_01"));

            if (rdCenter != null) rdCenter.FindChildRecursive("_1")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_1v_science_01"));

            if (rdCenter != null) rdCenter.FindChildRecursive("_2")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_1v_science_01"));

            if (rdCenter != null) rdCenter.FindChildRecursive("_3")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_2v_science_03"));

            if (campus != null) campus.FindChildRecursive(admin + "01 (2)")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_0v_rcs"));

            if (campus != null) campus.FindChildRecursive(admin + "01")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_2v_science_04"));

            if (campus != null) campus.FindChildRecursive(admin + "01b")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_2v_science_04"));

            var astronaut = GameObject.Find("ksc_campus/buildings_playable/ksc_campus_astronautcomplex")?.transform;
            if (astronaut != null) astronaut.FindChildRecursive("model")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_2v_science_03"));

            if (campus != null) campus.FindChildRecursive(admin + "02b (3)")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_4v_monoprop_01"));

            if (campus != null) campus.FindChildRecursive(admin + "02 (5)")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_1v_command_02"));

            var training = GameObject.Find("ksc_campus/buildings_playable/ksc_campus_trainingcenter")?.transform;
            if (training != null) training.FindChildRecursive("model")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_2v_science_03"));

            if (campus != null) campus.FindChildRecursive(admin + "01 (4)")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_2v_science_02"));

            if (campus != null) campus.FindChildRecursive(admin + "01 (3)")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_4v_monoprop_01"));

            if (campus != null) campus.FindChildRecursive(admin + "02b (2)")?.gameObject?.SetActive(isSandbox || scienceManager.IsNodeUnlocked("tNode_1v_command_02"));

            // Each pass gates one launch road and one building road on tier i-4. For example, i=6
            // gates road_launch.001 and road_buildings.006 on tNode_2v_construction_01. For i=7
            // and 8, road_buildings.007 and .008 both need tNode_3v_construction_01 instead of
            // tiers 3 and 4.
            for (int i = 5; i <= 8; i++)
            {
                if (campus != null) campus.FindChildRecursive("road_launch.00" + (i - 5))?.gameObject?.SetActive(isSandbox ||
                    scienceManager.IsNodeUnlocked($"tNode_{i - 4}v_construction_01"));
                if (i < 7)
                {
                    if (campus != null) campus.FindChildRecursive($"road_buildings.00{i}")?.gameObject?.SetActive(isSandbox ||
                        scienceManager.IsNodeUnlocked($"tNode_{i - 4}v_construction_01"));
                }
                else
                    if (campus != null) campus.FindChildRecursive($"road_buildings.00{i}")?.gameObject?.SetActive(isSandbox ||
                        scienceManager.IsNodeUnlocked("tNode_3v_construction_01"));
            }

            // The bare road_buildings object needs the tier 4 construction node, which is the same
            // node that launch pad 04 needs.
            if (campus != null) campus.FindChildRecursive("road_buildings")?.gameObject?.SetActive(isSandbox ||
                scienceManager.IsNodeUnlocked("tNode_4v_construction_01"));

            // Launch pad i (01 to 04) needs tNode_{i}v_construction_01, so pads open one by one
            // along the construction line.
            for (int i = 1; i <= 4; i++)
            {
                if (spaceCenter != null) spaceCenter.FindChildRecursive($"LaunchPad 0{i}")?.gameObject?.SetActive(isSandbox ||
                    scienceManager.IsNodeUnlocked($"tNode_{i}v_construction_01"));
            }

            // Dock regrouping and spawn point placement happen only in career-style games; sandbox
            // leaves the dock hierarchy as loaded.
            if (!isSandbox)
            {
                // Both dock halves move under campus. Single props from the upper dock are then
                // handed to the buildings they sit beside.
                if (spaceCenter != null) spaceCenter.FindChildRecursive("ksc_campus_dock_lower")?.SetParent(campus);

                var dockUpper = spaceCenter?.FindChildRecursive("ksc_campus_dock_upper");

                dockUpper?.SetParent(campus);

                dockUpper?.FindChildRecursive("ksc_campus_generic_warehouse02")?.SetParent(vab);

                dockUpper?.FindChildRecursive("ksc_vehicles_crane02")?.SetParent(spaceCenter?.FindChildRecursive("ksc_campus_dock"));

                dockUpper?.FindChildRecursive("ksc_campus_generic_small01 (1)")?.SetParent(rdCenter);

                dockUpper?.FindChildRecursive("ksc_campus_generic_small01 (2)")?.SetParent(astronaut);

                // Passing false to SetParent keeps the local offset, so the spawn point takes up
                // the new parent's position. Before tier 1 construction it sits at the dock
                // warehouse. Once that node is unlocked it goes back under LaunchPad
                // 01/ksc_launch, and the parent name check stops it from being re-parented on
                // every call.
                var pad1Spawn = spaceCenter?.FindChildRecursive("LaunchPad_spawn_01");

                if (!scienceManager.IsNodeUnlocked("tNode_1v_construction_01"))
                    pad1Spawn?.SetParent(dockUpper?.FindChildRecursive("ksc_campus_generic_warehouse02 (1)"), false);
                else if (pad1Spawn?.parent?.name != "ksc_launch")
                    pad1Spawn?.SetParent(GameObject.Find("Space Center/LaunchPad 01/ksc_launch")?.transform, false);
            }

            // Tanks move under the VAB in every game mode, after their visibility was set above.
            // The building paths used above all lie inside ksc_campus, so props moved here stay
            // below campus and later calls still find them.
            if (campus != null) campus.FindChildRecursive("ksc_campus_generic_tank")?.SetParent(vab);

            for (int i = 1; i <= 7; i++)
                if (campus != null) campus.FindChildRecursive($"ksc_campus_generic_tank ({i})")?.SetParent(vab);

            // Only admin blocks active in the hierarchy are moved. Each building root gets its own
            // set: 03 blocks go to the VAB, 01 blocks to R&D, 02 blocks to tracking, and a mix to
            // the astronaut complex and training center.
            foreach (var t in new[] { "03", "03b", "03 (1)" }.Select(b => campus.FindChildRecursive(admin + b)).Where(t => t.gameObject.activeInHierarchy))
                t?.SetParent(vab);

            foreach (var t in new[] { "01", "01b", "01 (2)" }.Select(b => campus.FindChildRecursive(admin + b)).Where(t => t.gameObject.activeInHierarchy))
                t?.SetParent(rdCenter);

            foreach (var t in new[] { "02", "02b" }.Select(b => campus.FindChildRecursive(admin + b)).Where(t => t.gameObject.activeInHierarchy))
                t?.SetParent(tracking);

            foreach (var t in new[] { "02 (5)", "02b (3)" }.Select(b => campus.FindChildRecursive(admin + b)).Where(t => t.gameObject.activeInHierarchy))
                t?.SetParent(astronaut);

            foreach (var t in new[] { "01 (3)", "01 (4)", "02b (2)" }.Select(b => campus.FindChildRecursive(admin + b)).Where(t => t.gameObject.activeInHierarchy))
                t?.SetParent(training);

            // Until the trusses node is unlocked, the first four building roads get the grass
            // material so they blend into the lawn.
            if (!isSandbox && !scienceManager.IsNodeUnlocked("tNode_1v_trusses"))
            {
                var grassMat = campus.FindChildRecursive("ksc_campus_grass").GetComponent<MeshRenderer>().material;
                for (int i = 1; i <= 4; i++)
                {
                    // Road 3 has more than one material slot, and only slot 1 becomes grass. The
                    // other roads have their single material replaced.
                    var road = campus.FindChildRecursive($"road_buildings.00{i}").GetComponent<MeshRenderer>();
                    if (i != 3)
                        road.material = grassMat;
                    else
                    {
                        // Renderer.materials hands back a copy of the array, so the edited array
                        // must be assigned back or the change is lost.
                        var mats = road.materials;
                        mats[1] = grassMat;
                        road.materials = mats;
                    }
                }
            }
            ReUtil.Log("KSC ✅");
        }
        /// <summary>
        /// Does nothing outside the tracking station game state, or when the crew panel is not open
        /// and its content cannot be found.
        /// </summary>
        internal static void TrackingStationSlowUpdateKerbalStatus()
        {
            if (KSP.Game.GameManager.Instance.Game.GlobalGameState?.GetGameState()?.GameState != KSP.Game.GameState.TrackingStation)
                return;
            // Each child of this accordion is one crew row. The rows hold a CrewMemberName label
            // and an Icon image.
            var accordianContent = GameObject.Find(
                 @"GameManager/Default Game Instance(Clone)/UI Manager(Clone)/Main Canvas/MapView(Clone)/MapUI/GRP_InfoPanel/Container/PanelBase Scrollable" +
                 @"/Viewport/Content/Crew/AccordianContent")?.GetComponent<RectTransform>();
            if (accordianContent == null)
                return;
            for (int i = 0; i < accordianContent.childCount; i++)
            {
                var txtMesh = accordianContent.GetChild(i)?.FindChildRecursive("CrewMemberName")?.GetComponent<TextMeshProUGUI>();
                if (txtMesh == null)
                    continue;
                // The match is by prefix because an earlier pass may already have added the status
                // to the label. The rewritten text still starts with the kerbal's name, so it
                // still matches.
                var kerbal = RePlugin.Kerbals.List.FirstOrDefault(k => txtMesh.text.StartsWith(k.Name));
                if (kerbal != null)
                {
                    // Takes the text between the first and second '>' in the status string. A
                    // status with no '>' would have no second part here.
                    var shownStatus = kerbal.Status.Split('>')[1];
                    // Pads the name and status out to 33 characters, with at least one space
                    // between them. For example, "Jeb" (3) with a 10-character status gets 20
                    // spaces.
                    txtMesh.text = kerbal.Name + new string(' ', Math.Max(1, 33 - kerbal.Name.Length - shownStatus.Length)) + shownStatus;
                    var icon = accordianContent.GetChild(i)?.FindChildRecursive("Icon")?.GetComponent<Image>();
                    if (icon != null)
                    {
                        // The sum of all damage values is mapped onto the range -25 to 90 as a
                        // color tag. The "<color=" prefix and the ">" are removed so that
                        // ColorUtility can parse the rest as an HTML color.
                        ColorUtility.TryParseHtmlString(ReUtil.GetColorForRange(-25, 90, kerbal.Damage.Values.Sum()).Replace("<color=", "").Replace(">", ""), out Color iconColor);
                        icon.color = iconColor;
                    }
                }
            }
        }
        /// <summary>
        /// Sets up the tier tabs straight away. Node layout and node visibility are each deferred
        /// through ReUtil.Delay, with delays of 1 and 2. Each deferred step finds TreeContent again
        /// inside its callback rather than holding a reference.
        /// </summary>
        internal static void ResearchAndDevelopmentTreeUI(GameStateEnteredMessage message)
        {
            // Hides the tree's horizontal scrollbar.
            GameObject.Find(
                @"GameManager/Default Game Instance(Clone)/UI Manager(Clone)/Main Canvas/RDCenterUI(Clone)/Container/TechTree/ELE-Scrollbar-Horizontal")?.SetActive(false);

            // Sets the tier selector strip to a height of 28. Each tab label is then lifted to y=8
            // inside it.
            var tierSelectionContainer = GameObject.Find(
                @"GameManager/Default Game Instance(Clone)/UI Manager(Clone)/Main Canvas/RDCenterUI(Clone)/Container/TechTree/TierScroll/TierSelectionContainer")?.
                    GetComponent<RectTransform>();
            if (tierSelectionContainer != null)
                tierSelectionContainer.sizeDelta = new Vector2(0, 28);

            // When the container is missing, comparing i with a null childCount is false, so the
            // loop does not run.
            for (int i = 0; i < tierSelectionContainer?.childCount; i++)
            {
                var selectTierText = tierSelectionContainer.GetChild(i)?.FindChildRecursive(@"Text (TMP)")?.GetComponent<RectTransform>();
                var selectTierTextOn = tierSelectionContainer.GetChild(i)?.FindChildRecursive(@"Text On")?.GetComponent<RectTransform>();
                if (selectTierText != null && selectTierTextOn != null)
                {
                    selectTierText.anchoredPosition = new Vector2(0, 8);
                    selectTierTextOn.anchoredPosition = new Vector2(0, 8);
                }
            }

            ReUtil.Delay(1, () =>
            {
                var treeContent = GameObject.Find(
                    @"GameManager/Default Game Instance(Clone)/UI Manager(Clone)/Main Canvas/RDCenterUI(Clone)/Container/TechTree/TreeContainer/TreeContent")?.transform;

                if (treeContent == null)
                    return;

                // Starts at 1 because child 0 of TreeContent holds the edge objects, which the
                // second pass handles. Every other child is one tech node widget.
                for (int i = 1; i < treeContent.childCount; i++)
                {
                    var tNodeObj = treeContent.GetChild(i);
                    if (tNodeObj == null)
                        continue;
                    // The node root and its ToggleOn overlay both get 164x76, so the selected
                    // state covers the same area as the node.
                    var size = new Vector2(164, 76);
                    var delta = tNodeObj.GetComponent<RectTransform>();
                    if (delta != null) delta.sizeDelta = size;
                    var tNodeDelta = tNodeObj.FindChildRecursive("ToggleOn")?.GetComponent<RectTransform>();
                    if (tNodeDelta != null) tNodeDelta.sizeDelta = size;

                    var tNodeIconDelta = tNodeObj.FindChildRecursive("Icon")?.GetComponent<RectTransform>();
                    if (tNodeIconDelta != null)
                    {
                        // The normal and toggled icons are both set to 20x20 but placed at
                        // different anchored positions.
                        tNodeIconDelta.anchoredPosition = new Vector2(15, -7);
                        tNodeIconDelta.sizeDelta = new Vector2(20, 20);
                    }
                    var tNodeOnIconDelta = tNodeObj.FindChildRecursive("ToggleOnIcon")?.GetComponent<RectTransform>();
                    if (tNodeOnIconDelta != null)
                    {
                        tNodeOnIconDelta.anchoredPosition = new Vector2(65, -17);
                        tNodeOnIconDelta.sizeDelta = new Vector2(20, 20);
                    }

                    var label = tNodeObj.FindChildRecursive("Text (TMP)")?.GetComponent<RectTransform>();
                    if (label != null)
                    {
                        label.anchoredPosition = new Vector2(3, -18);
                    }
                    var labelOn = tNodeObj.FindChildRecursive("ToggleOnText")?.GetComponent<RectTransform>();
                    if (labelOn != null)
                    {
                        labelOn.anchoredPosition = new Vector2(3, -18);
                    }

                    // The cost container is narrowed to 75x16, and the Cost element inside it is
                    // placed at x=45.
                    var cost = tNodeObj.FindChildRecursive("CostContainer")?.GetComponent<RectTransform>();
                    if (cost != null)
                    {
                        cost.sizeDelta = new Vector2(75, 16);
                        cost.anchoredPosition = new Vector2(-11, -10);
                    }
                    var c = tNodeObj.FindChildRecursive("Cost")?.GetComponent<RectTransform>();
                    if (c != null)
                    {
                        c.sizeDelta = new Vector2(45, 16);
                        c.anchoredPosition = new Vector2(45, -8);
                    }
                }
            });
            // Node visibility. When the tech data store cannot be read, techNodes stays empty, no
            // node matches, and only the edge pass changes anything.
            ReUtil.Delay(2, () =>
            {
                var techNodes = new List<KSP.Game.Science.TechNodeData>();
                if (KSP.Game.GameManager.Instance.Game?.ScienceManager?.TechNodeDataStore?.TryGetTechNodeDataCollection(out var tryTechNodeDataCollection) == true)
                    techNodes = tryTechNodeDataCollection?.ToList();

                var treeContent = GameObject.Find(
                    @"GameManager/Default Game Instance(Clone)/UI Manager(Clone)/Main Canvas/RDCenterUI(Clone)/Container/TechTree/TreeContainer/TreeContent")?.transform;

                if (treeContent == null)
                    return;

                var totalScience = RePlugin.Agencies.GetTotalScience();

                for (int i = 1; i < treeContent.childCount; i++)
                {
                    GameObject tNodeObj = treeContent.GetChild(i)?.gameObject;
                    if (tNodeObj == null)
                        continue;

                    // Node widgets are matched to tech data by GameObject name equal to the node
                    // ID. Widgets with no match are left as they are.
                    var tNode = techNodes.FirstOrDefault(n => n.ID == tNodeObj.name);

                    if (tNode != null)
                    {
                        // Nodes whose ID contains "pal5000" are hidden whenever they are found,
                        // whether or not discovery mode is on.
                        if (tNode.ID.Contains("pal5000"))
                        {
                            tNodeObj.SetActive(false);
                        }
                        else if (RePlugin.exploModeTechDiscovery.Value)
                        {
                            // With discovery mode on, nodes under 10 points always show. Other
                            // nodes show once total science passes 2.5 times their cost. Between
                            // 1.5 and 2.5 times, a seeded threshold decides. For example, a
                            // 100-point node shows above 250 science and stays hidden at 150 or
                            // below.
                            var visible = tNode.RequiredSciencePoints < 10 || totalScience > (tNode.RequiredSciencePoints * 2.5);
                            if (!visible && totalScience > (tNode.RequiredSciencePoints * 1.5))
                            {
                                // Reseeds the global UnityEngine.Random from the session GUID and
                                // the node cost. Nodes of equal cost in one session therefore get
                                // the same threshold, somewhere between 1.5 and 2.5 times the
                                // cost.
                                UnityEngine.Random.InitState((KSP.Game.GameManager.Instance.Game.SessionGuidString + tNode.RequiredSciencePoints.ToString()).GetHashCode());
                                visible = totalScience >= (tNode.RequiredSciencePoints * (1.5 + UnityEngine.Random.value));
                            }
                            tNodeObj.SetActive(visible);
                        }
                    }
                }

                // Edge names have the form "A_to_B", split at "_to_". An edge stays visible only
                // when both end nodes are active, so lines to hidden nodes disappear with them.
                for (int i = 0; i < treeContent.GetChild(0).childCount; i++)
                {
                    var edge = treeContent.GetChild(0).GetChild(i);
                    if (edge == null)
                        continue;
                    var nodeNames = edge.name.Split(new[] { "_to_" }, StringSplitOptions.None);
                    var edgeVisible = treeContent.gameObject.GetChild(nodeNames[0]).activeSelf && treeContent.gameObject.GetChild(nodeNames[1]).activeSelf;
                    edge.gameObject.SetActive(edgeVisible);
                }
            });
        }
    }
}
