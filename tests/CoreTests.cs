// Tests of the mod through its own Core, on the stand-ins in stubs/.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MelonLoader.Utils;
using UnityEngine;
using WelroRel;
using Xunit;
using Object = UnityEngine.Object;

public class CoreTests
{
    /// <summary>
    /// These flags let the reflection helpers reach private and static members of Core, which the
    /// tests call and read directly.
    /// </summary>
    const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// A Type argument means a static method invoked with a null target; otherwise the object's
    /// runtime type is searched. Invoke wraps whatever the method throws in a
    /// TargetInvocationException, which the OBJ test unwraps. Lookup is by name alone, so an
    /// overloaded name would be ambiguous.
    /// </summary>
    static object Call(object o, string name, params object[] a) =>
        (o as Type ?? o.GetType()).GetMethod(name, All).Invoke(o is Type ? null : o, a);
    /// <summary>
    /// Reads a field the same way, static for a Type and instance otherwise; a misspelt name gives
    /// null from GetField and then a NullReferenceException.
    /// </summary>
    static object Get(object o, string name) => (o as Type ?? o.GetType()).GetField(name, All).GetValue(o is Type ? null : o);

    // A mods folder holding the shipped building list.
    static Core Started(string edits = null)
    {
        // A folder with a GUID in "N" form (no hyphens) per call, so files one test saves are
        // never read by another.
        string mods = Path.Combine(Path.GetTempPath(), "welrorel-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(mods, "WelroRel"));
        // The building list comes from the test output directory; the first test expects six
        // entries in it.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "buildings.json"), Path.Combine(mods, "WelroRel", "buildings.json"));
        // With edits left null no edits.json exists, and the core starts with no saved edits.
        if (edits != null) File.WriteAllText(Path.Combine(mods, "WelroRel", "edits.json"), edits);
        // ModsDirectory is static and set before the core is made, so later reads of owned.json
        // through it find this call's folder.
        MelonEnvironment.ModsDirectory = mods;
        var core = new Core();
        // Initialisation is what reads the building list and edits; every test's core goes through
        // it exactly once here.
        core.OnInitializeMelon();
        return core;
    }

    [Fact]
    public void StartLoadsTheBuildingsAndTheEdits()
    {
        // casa1 gets two objects; the second, "bad", has a one-number position and no scale.
        var core = Started("{\"buildings\":{\"casa1\":{\"objects\":[{\"n\":\"cube\",\"p\":[0,0,0],\"s\":[1,1,1]},{\"n\":\"bad\",\"p\":[0]}]}}}");
        // Six buildings come from the copied list, whatever the edits hold.
        Assert.Equal(6, ((IList)Get(core, "_buildings")).Count);
        var e = (Core.EditsFile)Get(core, "_edits");
        // Normalize drops the object whose position isn't three numbers.
        Assert.Single(e.buildings["casa1"].objects);
    }

    [Fact]
    public void FreeInteriorOpensAndItsLockedDoorOpensOnlyOnceOwned()
    {
        // No edits file, so casa1 starts unowned and with nothing placed.
        var core = Started();
        // A cube named Map holding a child named Wall is in the scene when the interior check
        // runs.
        var wall = GameObject.CreatePrimitive(PrimitiveType.Cube); wall.name = "Map";
        new GameObject("Wall").transform.SetParent(wall.transform, false);
        // Tagged MainCamera so Camera.main finds it; at (10, 1.7, 4) the test expects casa1 to be
        // within reach.
        var cam = new GameObject("Cam"); cam.AddComponent<Camera>(); cam.tag = "MainCamera"; cam.transform.position = new Vector3(10f, 1.7f, 4f);
        Call(core, "InteriorCheck");
        // _states maps building id to its state; the "as" cast gives null if casa1 is absent, and
        // reading Active then throws.
        var st = ((IDictionary)Get(core, "_states"))["casa1"] as Core.InteriorState;
        Assert.True(st.Active);
        var door = st.Doors[0];
        // Toggling before ownership is refused, which the next assert checks.
        Call(core, "ToggleDoor", door);
        Assert.False(door.IsOpen);                       // locked until the house is bought
        Call(core, "SetOwned", "casa1");
        Call(core, "ToggleDoor", door);
        // One 2-second step is enough for the swing to finish; the test expects the leaf at 90
        // degrees.
        Call(core, "AnimateDoors", 2f);
        Assert.True(door.IsOpen);
        Assert.Equal(90f, door.Angle);
    }

    [Fact]
    public void ObjParserReadsGroupsMaterialsAndReportsMissingFiles()
    {
        // A fresh temporary folder, so ParseObj only sees the files written here.
        string dir = Path.Combine(Path.GetTempPath(), "obj-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // One material, red: Kd gives its diffuse colour as 1 0 0, and map_Kd names its texture.
        File.WriteAllText(Path.Combine(dir, "m.mtl"), "newmtl red\nKd 1 0 0\nmap_Kd tex.png\n");
        // Four vertices, the red material, two triangles and a face with only two indices; the
        // expected six indices in the first group come from the two triangles, three each.
        File.WriteAllText(Path.Combine(dir, "box.obj"), "mtllib m.mtl\nv 0 0 0\nv 1 0 0\nv 0 1 0\nv 1 1 0\nusemtl red\nf 1 2 3\nf 2 4 3\nf 1 2\n");
        // ParseObj is static and takes the folder and the model name without its extension.
        var p = (Core.ObjParsed)Call(typeof(Core), "ParseObj", dir, "box");
        Assert.Null(p.Error);
        Assert.Equal(new List<string> { "red" }, p.GMat);
        // The first Kd value, 1, becomes the material's red channel.
        Assert.Equal(1f, p.Mats["red"].R);
        Assert.Equal("tex.png", p.Mats["red"].Tex);
        Assert.Equal(6, p.GTris[0].Length);              // the two-vertex face makes no triangle
        // A missing file is reported in Error rather than thrown.
        Assert.Equal("file not found", ((Core.ObjParsed)Call(typeof(Core), "ParseObj", dir, "none")).Error);
        // A malformed number throws; the loader's worker turns that into the model's error.
        File.WriteAllText(Path.Combine(dir, "bad.obj"), "v 1 x 0\n");
        // "x" is not a number, so parsing throws FormatException, which reaches the test wrapped
        // by the reflective Invoke.
        var ex = Assert.Throws<TargetInvocationException>(() => Call(typeof(Core), "ParseObj", dir, "bad"));
        Assert.IsType<FormatException>(ex.InnerException);
    }

    [Fact]
    public void SimulatedWalksTakeTheirTimeAndSimAtFindsTheSegment()
    {
        var segs = new List<Core.SimSeg>();
        // args[1] starts at 0 and is read back after the call, so SimWalk takes the time by
        // reference and reflection writes the new value into the array; the segment list is filled
        // in place.
        var args = new object[] { segs, 0f, Vector3.zero, new Vector3(3f, 0f, 0f) };
        Call(typeof(Core), "SimWalk", args);
        Assert.Equal(2f, (float)args[1], 3);             // 3 m at 1.5 m/s
        // The last three slots are outputs written back into the array; slot 2 is the position,
        // which at t = 1 s is 1 s × 1.5 m/s = 1.5 m along x.
        var at = new object[] { segs, 1f, null, null, null };
        Assert.True((bool)Call(typeof(Core), "SimAt", at));
        Assert.Equal(1.5f, ((Vector3)at[2]).x, 3);
        // t = 5 s is past the walk's 2 s end, so no segment is found.
        Assert.False((bool)Call(typeof(Core), "SimAt", new object[] { segs, 5f, null, null, null }));
    }

    [Fact]
    public void HoursSnapAndTintsFollowTheirRules()
    {
        // 1500 minutes is 25:00, which the test expects to wrap to 1:00am; 720 minutes is noon,
        // shown as 12:00pm.
        Assert.Equal("1:00am", Call(typeof(Core), "Ampm", 1500));
        Assert.Equal("12:00pm", Call(typeof(Core), "Ampm", 720));
        // 1.26 / 0.25 = 5.04 steps, which rounds to 5, giving 1.25; a step of 0 leaves the value
        // as it was.
        Assert.Equal(1.25f, (float)Call(typeof(Core), "Snap", 1.26f, 0.25f), 4);
        Assert.Equal(1.26f, (float)Call(typeof(Core), "Snap", 1.26f, 0f), 4);
        // Six hex digits give an opaque colour, here pure red; an empty string gives null rather
        // than a colour.
        Assert.Equal(new Color(1f, 0f, 0f, 1f), (Color?)Call(typeof(Core), "ParseHex", "#FF0000"));
        Assert.Null(Call(typeof(Core), "ParseHex", ""));
    }

    /// <summary>
    /// The loaded building list, read as a plain IList because only its Count and entries are
    /// needed.
    /// </summary>
    static IList Buildings(Core core) => (IList)Get(core, "_buildings");
    /// <summary>
    /// Linear search by id; returns null when no building has that id.
    /// </summary>
    static object Building(Core core, string id) { foreach (var b in Buildings(core)) if (((BuildingData)b).id == id) return b; return null; }

    // Opens the interiors within reach of a camera at camPos and returns the state of one.
    static Core.InteriorState OpenFrom(Core core, Vector3 camPos, string id)
    {
        // Earlier cameras are disabled so the new TestCam is the only enabled one tagged
        // MainCamera.
        foreach (var other in Object.FindObjectsOfType<Camera>()) other.enabled = false;
        var cam = new GameObject("TestCam"); cam.AddComponent<Camera>(); cam.tag = "MainCamera"; cam.transform.position = camPos;
        Call(core, "InteriorCheck");
        // The camera is destroyed right after the check; the state returned stays in _states.
        Object.DestroyImmediate(cam);
        return ((IDictionary)Get(core, "_states"))[id] as Core.InteriorState;
    }

    // The camera 30 m east of the liquor store: only its interior opens.
    static Core.InteriorState StoreOpen(Core core) => OpenFrom(core, new Vector3(60f, 1.7f, 10f), "licoreria");

    [Fact]
    public void HouseIsBoughtFromTheBankOrCashOnlyWhenEitherCoversThePrice()
    {
        // A fresh mods folder, so no house starts owned and owned.json does not exist yet.
        var core = Started();
        // 4000 cash and 3000 in the bank add up to 7000, above casa1's price of 5000, yet neither
        // alone covers it, so the first purchase is refused.
        var mm = new GameObject("Money").AddComponent<Il2CppScheduleOne.Money.MoneyManager>();
        mm.cashBalance = 4000; mm.onlineBalance = 3000;
        Call(core, "BuyHouse", Building(core, "casa1"));
        Assert.False((bool)Call(core, "OwnsHouse", "casa1"));     // the price is never split
        Assert.Equal(4000f, mm.cashBalance);
        // The bank now covers 5000 and is drained to 0 by the purchase.
        mm.onlineBalance = 5000;
        Call(core, "BuyHouse", Building(core, "casa1"));
        Assert.True((bool)Call(core, "OwnsHouse", "casa1"));
        Assert.Equal(0f, mm.onlineBalance);
        // The bank is empty, so casa2 is paid from cash.
        Call(core, "BuyHouse", Building(core, "casa2"));          // cash covers 4000
        Assert.Equal(0f, mm.cashBalance);
        // Ownership is written to owned.json in the building list's folder.
        Assert.Contains("casa2", File.ReadAllText(Path.Combine(MelonEnvironment.ModsDirectory, "WelroRel", "owned.json")));
        // The real-property house, bought through the agent's own dialogue: refused, then paid.
        UnityEngine.SceneManagement.SceneManager.HostLoadScene("Main");
        mm = new GameObject("Money").AddComponent<Il2CppScheduleOne.Money.MoneyManager>();
        var bung = new GameObject("Bungalow").AddComponent<Il2CppScheduleOne.Property.Bungalow>();
        bung.propertyName = "Bungalow"; bung.propertyCode = "bungalow";
        // Properties is a static list; the Bungalow put in it here is cleared at the end of the
        // test.
        Il2CppScheduleOne.Property.Property.Properties.Add(bung);
        // casa3 is tied to a game property; the agent's choice label and the later checks use that
        // property's code, yellow_house.
        var p = (Il2CppScheduleOne.Property.Property)Call(core, "RealPropertyFor", Building(core, "casa3"));
        var agent = new GameObject("Agent").AddComponent<Il2CppScheduleOne.Dialogue.DialogueHandler_EstateAgent>();
        // 6999 is one short of the 7000 price, so the confirmed purchase is refused.
        mm.onlineBalance = 6999;
        // The choice is picked before the confirmation, as the dialogue would do it.
        agent.ChoiceCallback("yellow_house"); agent.DialogueCallback("CONFIRM_BUY");
        Assert.False((bool)Call(core, "OwnsHouse", "casa3"));
        mm.onlineBalance = 7000;
        agent.ChoiceCallback("yellow_house"); agent.DialogueCallback("CONFIRM_BUY");
        Assert.True(p.IsOwned);
        Assert.Contains("casa3", File.ReadAllText(Path.Combine(MelonEnvironment.ModsDirectory, "WelroRel", "owned.json")));
        // Once bought, the property is dropped from the unowned list as well.
        Assert.DoesNotContain(p, Il2CppScheduleOne.Property.Property.UnownedProperties);
        // Static property list and scene are reset so later tests start from Untitled with no
        // properties.
        Il2CppScheduleOne.Property.Property.Properties.Clear();
        UnityEngine.SceneManagement.SceneManager.HostLoadScene("Untitled");
    }

    [Fact]
    public void APropertySaveUnderAnOldNameIsRenamedAndLaterCopiesRemoved()
    {
        var core = Started();
        // Property saves live under save/Properties; the target is the file named for the
        // property's current name.
        string dir = Path.Combine(MelonEnvironment.ModsDirectory, "save", "Properties"), target = Path.Combine(dir, "Yellow House.json");
        Directory.CreateDirectory(dir);
        var lm = new GameObject("Load").AddComponent<Il2CppScheduleOne.Persistence.LoadManager>();
        // The loaded game folder is the parent of Properties, that is, the save folder.
        lm.LoadedGameFolderPath = Path.GetDirectoryName(dir);
        // A save under an old name holding casa3's property code, and one for another property
        // that must stay untouched.
        File.WriteAllText(Path.Combine(dir, "Casa Amarilla.json"), "{\"PropertyCode\":\"yellow_house\"}");
        File.WriteAllText(Path.Combine(dir, "Motel.json"), "{\"PropertyCode\":\"motelroom\"}");
        Call(core, "FixRenamedSave", Building(core, "casa3"));
        // The old file's content moves to the target while the original is kept with the
        // .calvotia_bak suffix.
        Assert.True(File.Exists(target) && File.Exists(Path.Combine(dir, "Casa Amarilla.json.calvotia_bak")));
        Assert.True(File.Exists(Path.Combine(dir, "Motel.json")));   // another property's save stays
        // A later copy with the same code and an extra "Old" field; the second pass deletes it
        // rather than letting it replace the target.
        File.WriteAllText(Path.Combine(dir, "Old.json"), "{\"PropertyCode\":\"yellow_house\",\"Old\":1}");
        Call(core, "FixRenamedSave", Building(core, "casa3"));
        Assert.False(File.Exists(Path.Combine(dir, "Old.json")));
        Assert.DoesNotContain("Old", File.ReadAllText(target));      // the current save is kept
        Object.DestroyImmediate(lm.gameObject);
    }

    [Fact]
    public void TheAgentsBungalowLineIsCopiedForTheHouseWithItsLink()
    {
        var core = Started();
        var agent = new GameObject("Agent").AddComponent<Il2CppScheduleOne.Dialogue.DialogueHandler_EstateAgent>();
        // The first dialogue container holds the line being copied.
        var conv = agent.dialogueContainers[0];
        // ListAtRay reports success for casa3.
        Assert.True((bool)Call(core, "ListAtRay", Building(core, "casa3")));
        var choices = conv.DialogueNodeData[0].choices;
        // The agent's line and its copy; the copy's position is not fixed, so it is picked by its
        // label.
        Assert.Equal(2, choices.Length);
        var copy = choices[0].ChoiceLabel == "yellow_house" ? choices[0] : choices[1];
        // The <PRICE> placeholder is kept in the copied text.
        Assert.Equal("Yellow House (<PRICE>)", copy.ChoiceText);
        Assert.Equal(2, conv.NodeLinks.Count);
        // The copy's link leads to the same node as the original's, and starts from the copy's own
        // Guid.
        Assert.Equal(conv.NodeLinks[0].TargetNodeGuid, conv.NodeLinks[1].TargetNodeGuid);
        Assert.Equal(copy.Guid, conv.NodeLinks[1].BaseChoiceOrOptionGUID);
        Object.DestroyImmediate(agent.gameObject);
        // The house's poster shows its price in blue, below its name and clear of it.
        var poster = (Texture2D)Call(typeof(Core), "ComposeListing", new Texture2D(512, 348, TextureFormat.RGBA32, false), 512, 512, "Yellow House", "$7,000");
        var px = (Color32[])poster.GetPixels32(); int nameLow = 512, priceTop = -1;
        // Row is pixel index / 512, and Unity's GetPixels32 puts row 0 at the bottom; blue 150
        // marks price pixels and red 35 name pixels, so priceTop is the highest price row and
        // nameLow the lowest name row.
        for (int i = 0; i < px.Length; i++) { if (px[i].b == 150) priceTop = Math.Max(priceTop, i / 512); else if (px[i].r == 35) nameLow = Math.Min(nameLow, i / 512); }
        // A price row below every name row means the price lies under the name with no overlap; no
        // price pixels leaves priceTop at -1, which fails.
        Assert.InRange(priceTop, 0, nameLow - 1);
    }

    [Fact]
    public void ShopHoursWrapMidnightAndTheBagKeepsOnlyItsCounts()
    {
        // Start and length in minutes: 540 + 720 = 1260, so 10:00 falls in the 9:00 to 21:00
        // window.
        Assert.True((bool)Call(typeof(Core), "InWindow", 600, 540, 720));
        Assert.True((bool)Call(typeof(Core), "InWindow", 30, 1380, 120));   // 23:00 + 2 h covers 0:30
        // 1260 is the window's end, which counts as closed.
        Assert.False((bool)Call(typeof(Core), "InWindow", 1260, 540, 720));  // closes at 21:00
        var core = Started();
        ((Dictionary<string, int>)Get(core, "_bag"))["vino"] = 2;
        typeof(Core).GetField("_drunk", All).SetValue(core, 0.5f);
        Call(core, "SaveBag");
        // A second core, never initialised, reads the bag from the same mods folder set by
        // Started.
        var again = new Core();
        Call(again, "LoadBag");
        Assert.Equal(2, (int)Call(again, "Count", "vino"));
        // The reloaded bag holds just the vino count.
        Assert.Single((Dictionary<string, int>)Get(again, "_bag"));
    }

    [Fact]
    public void EditorUndoRedoAndSavedEditsRoundTrip()
    {
        var core = Started();
        // The store's interior is opened and made the current building for the editor calls that
        // follow.
        var st = StoreOpen(core);
        Assert.True(st.Active);
        typeof(Core).GetField("_bst", All).SetValue(core, st);
        var e = (Core.BuildingEdits)Call(core, "EditsFor", "licoreria");
        // A snapshot taken before the crate is added, so Undo empties the list and Redo brings the
        // crate back.
        Call(core, "PushUndo");
        e.objects.Add(new Core.ObjData { n = "Crate", p = new float[] { 0f, -1.5f, 1f }, s = new float[] { 1f, 1f, 1f } });
        Call(core, "Undo");
        Assert.Empty(((Core.BuildingEdits)Call(core, "EditsFor", "licoreria")).objects);
        Call(core, "Redo");
        Assert.Single(((Core.BuildingEdits)Call(core, "EditsFor", "licoreria")).objects);
        // Saved to the mods folder and read by a new core that was never initialised.
        Call(core, "SaveEdits");
        var again = new Core();
        Call(again, "LoadEdits");
        Assert.Equal("Crate", ((Core.EditsFile)Get(again, "_edits")).buildings["licoreria"].objects[0].n);
        // A game object made editable gets a saved copy, and its root is hidden and recorded.
        var shelf = GameObject.CreatePrimitive(PrimitiveType.Cube); shelf.name = "Shelf"; shelf.transform.position = new Vector3(60f, 0.5f, 12f);
        // The selection kind is set by parsing "Game" into the field's own enum type, reached only
        // through reflection.
        var kind = typeof(Core).GetField("_selKind", All); kind.SetValue(core, Enum.Parse(kind.FieldType, "Game"));
        typeof(Core).GetField("_selCol", All).SetValue(core, shelf.GetComponent<Collider>());
        // Expected result: the crate plus the shelf's saved copy make two objects, the shelf's
        // root is recorded as hidden, and its collider is turned off.
        Call(core, "MakeEditable");
        e = (Core.BuildingEdits)Call(core, "EditsFor", "licoreria");
        Assert.Equal(new List<string> { "Shelf" }, e.hiddenRoots);
        Assert.Equal(2, e.objects.Count);
        Assert.False(shelf.GetComponent<Collider>().enabled);
        Call(core, "Undo");                              // the original is back, solid again
        Assert.True(shelf.GetComponent<Renderer>().enabled && shelf.GetComponent<Collider>().enabled);
        Object.DestroyImmediate(shelf);
        // A hidden table takes the loose cup on it along, and an undo keeps both hidden.
        var room = new GameObject("Room"); var table = GameObject.CreatePrimitive(PrimitiveType.Cube); table.name = "Table";
        table.transform.SetParent(room.transform, false); table.transform.position = new Vector3(61f, 0.5f, 12f);
        var cup = GameObject.CreatePrimitive(PrimitiveType.Cube); cup.transform.SetParent(room.transform, false);
        cup.transform.position = new Vector3(61f, 1.1f, 12f); cup.transform.localScale = Vector3.one * 0.1f; Object.DestroyImmediate(cup.GetComponent<Collider>());
        // The hidden record stores the table's position in the shell's local space, with its name
        // and parent.
        var lp = st.ShellT.InverseTransformPoint(table.transform.position);
        var hd = new Core.HiddenData { name = "Table", parent = "Room", p = new[] { lp.x, lp.y, lp.z } };
        ((Core.BuildingEdits)Call(core, "EditsFor", "licoreria")).hidden.Add(hd); Call(core, "HideObject", st, table.GetComponent<Collider>(), hd);
        // A snapshot and an immediate undo return to the same state, which must leave both table
        // and cup hidden.
        Call(core, "PushUndo"); Call(core, "Undo");
        Assert.False(table.GetComponent<Renderer>().enabled);
        Assert.False(cup.GetComponent<Renderer>().enabled);
        Object.DestroyImmediate(room);
    }

    [Fact]
    public void StayEventsMatchTheirBuildingByDoorOrDistance()
    {
        var core = Started();
        var lit = GameObject.CreatePrimitive(PrimitiveType.Cube);     // the door's material base
        var st = StoreOpen(core);
        // The near building at (31, 0, 11) is close to the store; the far one at (80, 0, 80) is
        // not, and a null building matches nothing.
        var near = new GameObject("Store").AddComponent<Il2CppScheduleOne.Map.NPCEnterableBuilding>();
        near.transform.position = new Vector3(31f, 0f, 11f);
        var far = new GameObject("Motel").AddComponent<Il2CppScheduleOne.Map.NPCEnterableBuilding>();
        far.transform.position = new Vector3(80f, 0f, 80f);
        var ev = new GameObject("Shift").AddComponent<Il2CppScheduleOne.NPCs.Schedules.NPCEvent_StayInBuilding>();
        ev.Building = near;
        Assert.True((bool)Call(core, "EventMatchesRaw", st, ev));
        ev.Building = far;
        Assert.False((bool)Call(core, "EventMatchesRaw", st, ev));
        ev.Building = null;
        Assert.False((bool)Call(core, "EventMatchesRaw", st, ev));
        // Taken over outside on a two-step route, the NPC walks step 1 first once it is in.
        var e = (Core.BuildingEdits)Call(core, "EditsFor", "licoreria");
        // Two route points in the shell's space, both for Kyle.
        e.points.Add(new Core.PointData { p = new[] { -0.4f, -1.5f, 1.7f }, npc = "Kyle" });
        e.points.Add(new Core.PointData { p = new[] { 0.7f, -1.5f, 1.7f }, npc = "Kyle" });
        // Kyle starts outside at (28, 0, 2) with movement and an NPC whose first name matches the
        // points.
        var kyle = new GameObject("Kyle"); kyle.transform.position = new Vector3(28f, 0f, 2f);
        kyle.AddComponent<Il2CppScheduleOne.NPCs.NPCMovement>();
        (ev.npc = kyle.AddComponent<Il2CppScheduleOne.NPCs.NPC>()).FirstName = "Kyle";
        ev.Building = near;
        ev.EnterBuilding();
        // Entering the building registers a controller in _npcs under the NPC's instance id.
        var c = (Core.NpcCtl)((IDictionary)Get(core, "_npcs"))[ev.npc.GetInstanceID()];
        // Moved to (30, 0, 9), by the door, before the door phase runs.
        kyle.transform.position = new Vector3(30f, 0f, 9f);
        Call(core, "DoorPhase", c, e);
        Assert.Equal(0, c.Point);
        // A map change hands the NPC, sliding through the door, back to the game with its agent on.
        core.OnSceneWasLoaded(1, "Main");
        Assert.True(c.Mv.AgentEnabled);
        Object.DestroyImmediate(kyle); Object.DestroyImmediate(lit);
        Object.DestroyImmediate(near.gameObject); Object.DestroyImmediate(far.gameObject); Object.DestroyImmediate(ev.gameObject);
    }

    [Fact]
    public void TeleportJumpsIntoAnOpenShellAndWaitsAtTheDoorOfAClosedOne()
    {
        var core = Started();
        var st = StoreOpen(core);
        var pl = new GameObject("Player").AddComponent<Il2CppScheduleOne.PlayerScripts.Player>();
        // The store's shell is open, so the player lands inside it and nothing is left pending.
        Call(core, "GoTo", Building(core, "licoreria"), true);
        Assert.True((bool)Call(core, "InsideShell", st, pl.transform.position));
        Assert.Null(Get(core, "_tpPendingInside"));
        // casa2's shell is not open, so its id is kept pending and the player waits outside at x =
        // -2.
        Call(core, "GoTo", Building(core, "casa2"), true);
        Assert.Equal("casa2", Get(core, "_tpPendingInside"));
        Assert.Equal(-2f, pl.transform.position.x, 2);
        // The teleport menu and the bag open together and close again: the player can move.
        var pm = pl.gameObject.AddComponent<Il2CppScheduleOne.PlayerScripts.PlayerMovement>();
        // Menus opened in one order and closed in reverse; afterwards movement must be allowed
        // again.
        Call(core, "SetTpMenu", true); Call(core, "SetBagMenu", true); Call(core, "SetBagMenu", false); Call(core, "SetTpMenu", false);
        Assert.True(pm.CanMove);
        // A camera by the store, where the editor is opened.
        var cam = new GameObject("Cam"); cam.AddComponent<Camera>(); cam.tag = "MainCamera"; cam.transform.position = new Vector3(31f, 1.7f, 10f);
        Call(core, "SetBagMenu", true); Call(core, "SetBuild", true);      // the editor opened over the bag
        Assert.True((bool)Get(core, "_build"));
        Call(core, "SetBuild", false); Call(core, "SetBagMenu", false);
        Assert.True(pm.CanMove);
        Object.DestroyImmediate(cam);
        Object.DestroyImmediate(pl.gameObject);
    }

    [Fact]
    public void GameBuildingOpensWithAWorkingDoorAndGlassWindowWhileAMissingRootFails()
    {
        var core = Started();
        // Reuses a Map object if one already exists, else makes one.
        var map = GameObject.Find("Map") ?? new GameObject("Map");
        var root = new GameObject("Bakery"); root.transform.SetParent(map.transform, false); root.transform.position = new Vector3(44f, 0f, 0f);
        // Position and scale are set after parenting, so the given coordinates are world ones.
        GameObject Box(string name, Transform parent, float x, float y, float z, float sx, float sy, float sz)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube); g.name = name; g.transform.SetParent(parent, false);
            g.transform.position = new Vector3(x, y, z); g.transform.localScale = new Vector3(sx, sy, sz); return g;
        }
        // An 8 m × 3 m × 8 m shell centred at (44, 0, 0); the front wall is at z = -4 and the
        // window sits just outside it at z = -4.11.
        Box("Floor", root.transform, 44f, 0f, 0f, 8f, 0.2f, 8f); Box("Back", root.transform, 44f, 1.5f, 4f, 8f, 3f, 0.2f);
        Box("Left", root.transform, 40f, 1.5f, 0f, 0.2f, 3f, 8f); Box("Right", root.transform, 48f, 1.5f, 0f, 0.2f, 3f, 8f);
        Box("Front", root.transform, 44f, 1.5f, -4f, 8f, 3f, 0.2f); Box("Window", root.transform, 42f, 1.6f, -4.11f, 1.2f, 1f, 0.02f);
        // The door carries a StaticDoor, its leaf in the front wall and an interaction trigger 0.3
        // m outside it.
        var door = new GameObject("Door"); door.transform.SetParent(root.transform, false); door.AddComponent<Il2CppScheduleOne.Doors.StaticDoor>();
        Box("Leaf", door.transform, 44f, 1.05f, -4f, 1f, 2.1f, 0.05f);
        var io = new GameObject("IntObj"); io.transform.SetParent(door.transform, false); io.transform.position = new Vector3(44f, 1f, -4.3f);
        var trig = io.AddComponent<BoxCollider>(); trig.isTrigger = true; trig.size = new Vector3(1f, 2f, 0.5f);
        io.AddComponent<Il2CppScheduleOne.Interaction.InteractableObject>();
        // The camera at z = -10 stands outside the front; bakery is an id in the shipped list.
        var st = OpenFrom(core, new Vector3(44f, 1.7f, -10f), "bakery");
        Assert.True(st.Active);
        Assert.NotNull(GameObject.Find("CalvotiaGlass_Window"));
        Assert.NotNull(GameObject.Find("Front_calvotiaCut"));                  // the doorway cut through the front wall
        // The link's inner end lies more than 1 m further along +z than its outer end.
        Assert.True(st.Doors[0].LinkIn.z - st.Doors[0].LinkOut.z > 1f);        // the link runs from outside in
        Assert.False(GameObject.Find("Map/Bakery/Door/Leaf").GetComponent<BoxCollider>().enabled);   // the old leaf
        Call(core, "ToggleDoor", st.Doors[0]);
        Call(core, "AnimateDoors", 2f);
        Assert.True(st.Doors[0].IsOpen);                 // no owner, no lock
        // With no part named as a window, glass parts are the windows, but not the moved door's old glass leaf.
        var kiosk = new GameObject("Kiosk"); kiosk.transform.SetParent(map.transform, false);
        var glass = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Glass" };
        Box("Floor", kiosk.transform, 44f, 0f, -60f, 8f, 0.2f, 8f); Box("Back", kiosk.transform, 44f, 1.5f, -56f, 8f, 3f, 0.2f);
        Box("Front", kiosk.transform, 44f, 1.5f, -64f, 8f, 3f, 0.2f); Box("Pane", kiosk.transform, 42f, 1.6f, -64.11f, 1.2f, 1f, 0.02f).GetComponent<Renderer>().sharedMaterial = glass;
        var kdoor = new GameObject("Door"); kdoor.transform.SetParent(kiosk.transform, false);
        Box("Leaf", kdoor.transform, 44f, 1.05f, -64f, 1f, 2.1f, 0.05f).GetComponent<Renderer>().sharedMaterial = glass;
        var kio = Object.Instantiate(io); kio.name = "IntObj"; kio.transform.SetParent(kdoor.transform, false); kio.transform.position = new Vector3(44f, 1f, -64.3f);
        // The leaf named as doorLeaf is the one expected to get no glass copy.
        var kb = new BuildingData { id = "kiosk", pos = new[] { 44f, 0f, -64f }, rootPath = "Map/Kiosk", doorTrigger = "Door/IntObj", doorLeaf = "Door/Leaf", glassWindows = true, windowsMaxY = 2.5f };
        var kst = new Core.InteriorState { Id = "kiosk" };
        Call(core, "ActivateExisting", kb, kst);
        Assert.True(kst.Active);
        Assert.NotNull(GameObject.Find("CalvotiaGlass_Pane"));
        Assert.Null(GameObject.Find("CalvotiaGlass_Leaf"));
        Object.DestroyImmediate(kiosk);
        // A building given as root and blocker: the blocker's collider gives way to its carved copy.
        var shop = new GameObject("Shop"); shop.transform.SetParent(map.transform, false);
        // A 6 m cube at (60, 1.5, -20), so its local front face at z = -0.5 lies at world z = -23.
        var body = Box("Body", shop.transform, 60f, 1.5f, -20f, 6f, 3f, 6f).GetComponent<Collider>();
        var grid = new List<Vector3>(); var tris = new List<int>();   // a front face fine enough to cut a door into
        // A 13 × 7 grid of vertices on the front face, column i and row j at index i * 7 + j.
        for (int i = 0; i <= 12; i++) for (int j = 0; j <= 6; j++) grid.Add(new Vector3(i / 12f - 0.5f, j / 6f - 0.5f, -0.5f));
        // Each of the 12 × 6 cells becomes two triangles, 144 in all.
        for (int i = 0; i < 12; i++) for (int j = 0; j < 6; j++) { int v = i * 7 + j; tris.AddRange(new[] { v, v + 1, v + 7, v + 1, v + 8, v + 7 }); }
        var front = new Mesh { vertices = grid.ToArray() }; front.triangles = tris.ToArray();
        body.GetComponent<MeshFilter>().sharedMesh = front;
        // Two triggers 0.2 m in front of the face, at x = 60 and x = 58.2, give two doors.
        var sio = new GameObject("IntObj"); sio.transform.position = new Vector3(60f, 1f, -23.2f);
        sio.AddComponent<BoxCollider>().isTrigger = true;
        var sio2 = Object.Instantiate(sio); sio2.name = "IntObj"; sio2.transform.position = new Vector3(58.2f, 1f, -23.2f);   // a second door
        var shopSt = new Core.InteriorState { Id = "shop" };
        // Expected result: two doors, the blocker's own collider off, and a carved copy named
        // Calvotia_Body_hueco.
        Call(core, "Activate", new BuildingData { id = "shop", root = "Map/Shop", blockers = new[] { "Body" } }, shopSt, Vector3.zero);
        Assert.Equal(2, shopSt.Doors.Count);
        Assert.False(body.enabled);
        int inHole = 0;                                  // what is left of the wall keeps clear of both doorways
        foreach (var f in Object.FindObjectsOfType<MeshFilter>())
        {
            if (f.name != "Calvotia_Body_hueco") continue;
            var v = f.sharedMesh.vertices; var t = f.sharedMesh.GetTriangles(0);
            // A triangle counts as in a doorway when its centre is below 2.2 m and within 0.6 m of
            // either door's x.
            for (int k = 0; k < t.Length; k += 3) { var c = (v[t[k]] + v[t[k + 1]] + v[t[k + 2]]) / 3f; if (c.y < 2.2f && (Mathf.Abs(c.x - 60f) < 0.6f || Mathf.Abs(c.x - 58.2f) < 0.6f)) inHole++; }
        }
        Assert.Equal(0, inHole);
        Object.DestroyImmediate(shop); Object.DestroyImmediate(sio); Object.DestroyImmediate(sio2);
        // A wall triangle with a corner on the carving box's side keeps all of it that lies outside the box.
        var flush = GameObject.CreatePrimitive(PrimitiveType.Quad);
        // The triangle's area is 1; the test expects the box to take the part with x between 0 and
        // 1, a quarter, leaving 0.75.
        var tri = new Mesh { vertices = new[] { new Vector3(0f, 0.5f, 0f), new Vector3(2f, 0f, 0f), new Vector3(2f, 1f, 0f) } }; tri.triangles = new[] { 0, 1, 2 };
        var box = (Core.ClipBox)Call(typeof(Core), "MakeBox", Vector3.zero, Vector3.right, Vector3.up, Vector3.forward, new Vector3(0f, 0f, -1f), Vector3.one);
        // CarveRenderer reports one carved renderer and leaves the new object in _lastCarve.
        Assert.Equal(1, Call(core, "CarveRenderer", new Core.InteriorState(), null, flush.GetComponent<MeshRenderer>(), tri, new List<Core.ClipBox> { box }, false));
        var kept = ((GameObject)Get(core, "_lastCarve")).GetComponent<MeshFilter>().sharedMesh;
        var kv = kept.vertices; var kt = kept.GetTriangles(0); float area = 0f;
        // Each triangle's area is half the magnitude of the cross product of two of its edges.
        for (int k = 0; k + 2 < kt.Length; k += 3) area += Vector3.Cross(kv[kt[k + 1]] - kv[kt[k]], kv[kt[k + 2]] - kv[kt[k]]).magnitude / 2f;
        Assert.Equal(0.75f, area, 4);
        Object.DestroyImmediate(flush);
        // No Map object for the garage is made in this test, and activation is expected to mark
        // the state as failed.
        var garage = new Core.InteriorState { Id = "garage" };
        Call(core, "ActivateExisting", Building(core, "garage"), garage);
        Assert.True(garage.Failed);
        Object.DestroyImmediate(root);
    }

    [Fact]
    public void ASecondSceneLoadBringsBackTheCustomModelsSavedObjectsGamePropertyAndMovedStops()
    {
        // Two saved objects in the store, one named BotellaVino and one cube.
        var core = Started("{\"buildings\":{\"licoreria\":{\"objects\":[{\"n\":\"BotellaVino\",\"p\":[0,-1.5,1],\"s\":[1,1,1]},{\"n\":\"cube\",\"p\":[1,-1.5,1],\"s\":[1,1,1]}]}}}");
        string models = Path.Combine(MelonEnvironment.ModsDirectory, "WelroRel", "models");
        Directory.CreateDirectory(models);
        // The model files come from the test output directory into the mods folder's models
        // subfolder.
        foreach (var f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "models"))) File.Copy(f, Path.Combine(models, Path.GetFileName(f)));
        // The same checks run twice, so a second scene load must rebuild everything the first one
        // did.
        for (int load = 0; load < 2; load++)
        {
            UnityEngine.SceneManagement.SceneManager.HostLoadScene("Main");
            GameObject.CreatePrimitive(PrimitiveType.Cube);
            var cam = new GameObject("Cam"); cam.AddComponent<Camera>(); cam.tag = "MainCamera"; cam.transform.position = new Vector3(60f, 1.7f, 10f);
            // The world's own property to copy, and a walk stop on the Green House's lot.
            var bung = new GameObject("Bungalow").AddComponent<Il2CppScheduleOne.Property.Bungalow>();
            bung.propertyName = "Bungalow"; bung.propertyCode = "bungalow";
            // The list is cleared first so each pass holds only this pass's Bungalow.
            Il2CppScheduleOne.Property.Property.Properties.Clear(); Il2CppScheduleOne.Property.Property.Properties.Add(bung);
            // The stop starts at (-2, 0, 12) and is expected to be moved to (-8, 0, 3).
            var stop = new GameObject("Walk Stop"); stop.transform.position = new Vector3(-2f, 0f, 12f);
            new GameObject("Walk").AddComponent<Il2CppScheduleOne.NPCs.Schedules.NPCSignal_WalkToLocation>().Destination = stop.transform;
            core.OnSceneWasLoaded(1, "Main");
            // 20 s of game time, and longer while the models still parse on a worker.
            for (int f = 0; f < 400 || !(bool)Get(core, "_customLoaded") && f < 4000; f++) { Time.HostAdvance(0.05f); core.OnUpdate(); System.Threading.Thread.Sleep(2); }
            Assert.True(((IDictionary)Get(core, "_byName")).Contains("BotellaVino"));
            // Both saved objects are placed, the modelled one and the cube.
            Assert.Equal(2, ((IDictionary)Get(core, "_placed")).Count);
            Assert.Contains(Il2CppScheduleOne.Property.Property.Properties, p => p.PropertyCode == "yellow_house");
            Assert.Equal(new Vector3(-8f, 0f, 3f), stop.transform.position);
        }
        // Static property list and scene are reset for any test that runs after.
        Il2CppScheduleOne.Property.Property.Properties.Clear();
        UnityEngine.SceneManagement.SceneManager.HostLoadScene("Untitled");
    }
}
