/*
 * Runs the plugin's item, container, crafting and interface fixes through the patched game methods
 * and checks what those methods return or leave behind. Each test builds bare GameObjects with
 * only the components the method reads, makes the call and asserts on the result. State that the
 * tests share, such as the bound-button table, the localization instance and the fix switches, is
 * put back in finally blocks so that later tests in the collection start clean. The cape test
 * places wrongly typed colliders into a list by writing the list's backing array directly, before
 * calling Awake.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using MagicaCloth2;
using UnityEngine;
using ValheimCommunityPatch.Patches.Correctness;
using Xunit;

// The item, container and interface fixes, each run through the game's methods as the plugin patched them.
[Collection("Plugin")]
public class ItemTests
{
    /// <summary>
    /// Creates a new GameObject with the given name and returns the component of type T added to
    /// it.
    /// </summary>
    private static T New<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

    [Fact]
    public void ContainerGridRebuildsForAnotherChestOnly()
    {
        InventoryGui gui = New<InventoryGui>("gui");
        Container big = New<Container>("big"), small = New<Container>("small");
        // Showing one chest and updating once leaves the grid laid out for that chest.
        gui.Show(big);
        gui.UpdateContainer();
        // A different chest must set the first-update flag so that its grid is built again.
        gui.Show(small);
        Assert.True(gui.m_firstContainerUpdate);
        gui.UpdateContainer();
        Assert.Same(small, gui.m_gridLayoutFor);

        // Showing the same chest again does not flag a rebuild.
        gui.Show(small);
        Assert.False(gui.m_firstContainerUpdate);
        // A null container in between does not count as another chest, so showing the same chest
        // afterwards still does not flag.
        gui.Show(null);
        gui.Show(small);
        Assert.False(gui.m_firstContainerUpdate);
        // Closing forgets the last chest, so the next Show flags a rebuild even for the same
        // chest.
        gui.CloseContainer();
        gui.Show(small);
        Assert.True(gui.m_firstContainerUpdate);
    }

    /// <summary>
    /// Builds the sprite tag that key strings are compared with: Glyph("xbox", "button_a") gives
    /// &lt;sprite="xbox" name="button_a"&gt;.
    /// </summary>
    private static string Glyph(string sheet, string button) => "<sprite=\"" + sheet + "\" name=\"" + button + "\">";

    [Fact]
    public void SwitchGlyphsSwapFaceButtonsAndToggleEvictsCache()
    {
        ZInput.m_boundButtons["Use"] = "button_a";
        ZInput.m_boundButtons["Jump"] = "button_y";
        ZInput.m_boundButtons["Map"] = "button_lb";
        Localization.instance = new Localization();
        try {
            // On the default sheet, a bound button comes back unchanged.
            Assert.Equal(Glyph("xbox", "button_a"), ZInput.GetBoundKeyString("Use"));
            // On the switch2 sheet the face buttons swap, so Use (button_a) shows as button_b and
            // Jump (button_y) as button_x. The shoulder button stays as it is, and an unbound
            // action comes back as its own name.
            ZInput.m_glyphSheet = "switch2";
            Assert.Equal(Glyph("switch2", "button_b"), Localization.instance.Localize("$KEY_Use"));
            Assert.Equal(Glyph("switch2", "button_x"), ZInput.GetBoundKeyString("Jump"));
            Assert.Equal(Glyph("switch2", "button_lb"), ZInput.GetBoundKeyString("Map"));
            Assert.Equal("Sit", ZInput.GetBoundKeyString("Sit"));

            // Localize was already called for $KEY_Use under the fix, so getting button_a back
            // here shows that switching the fix off also drops the cached text.
            SwitchFaceButtonGlyphPatch.Enabled.Entry.Value = false;
            Assert.Equal(Glyph("switch2", "button_a"), Localization.instance.Localize("$KEY_Use"));
        } finally {
            SwitchFaceButtonGlyphPatch.Enabled.Entry.Value = true;
            ZInput.m_glyphSheet = "xbox";
            ZInput.m_boundButtons.Clear();
            Localization.instance = null;
        }
    }

    /// <summary>
    /// Makes a requirement whose item drop is named by its shared name. It defaults to one of the
    /// item and counts for crafting unless upgradeOnly is set.
    /// </summary>
    private static Piece.Requirement Res(string item, int amount = 1, bool upgradeOnly = false)
    {
        ItemDrop drop = New<ItemDrop>(item);
        drop.m_itemData.m_shared.m_name = item;
        return new Piece.Requirement { m_resItem = drop, m_amount = amount, m_upgraderResource = upgradeOnly };
    }

    [Fact]
    public void RecipeDiscoveredAtStationFromCraftingIngredients()
    {
        Player player = New<Player>("player");
        try {
            // The player knows only wood.
            player.m_knownMaterial.Add("wood");
            // club needs wood, bronze only for upgrades, and resin at amount 0. The test expects
            // only wood to decide discovery.
            Recipe club = new Recipe { m_resources = new[] { Res("wood"), Res("bronze", upgradeOnly: true), Res("resin", 0) } };
            Recipe torch = new Recipe { m_resources = new[] { Res("stone"), Res("wood") }, m_requireOnlyOneIngredient = true };
            Recipe axe = new Recipe { m_resources = new[] { Res("wood"), Res("iron") } };

            // Without a crafting station nothing is discovered, even for a known ingredient.
            Assert.False(player.HaveRequirementItems(club, true, 1));
            player.m_currentStation = New<CraftingStation>("workbench");
            Assert.True(player.HaveRequirementItems(club, true, 1));
            // torch needs only one of its ingredients, and wood is known. axe also needs iron,
            // which is unknown, so it stays hidden.
            Assert.True(player.HaveRequirementItems(torch, true, 1));
            Assert.False(player.HaveRequirementItems(axe, true, 1));
        } finally {
            UnityEngine.Object.Destroy(player.gameObject);
        }
    }

    /// <summary>
    /// Makes a PlayerBase effect area with a 20-unit box collider at the given point. When marker
    /// is given, the area is parented under a ruin object carrying that component, as a location or
    /// dungeon room would be.
    /// </summary>
    private static EffectArea BaseArea(Vector3 at, Type marker = null)
    {
        GameObject go = new GameObject("area");
        go.transform.position = at;
        if (marker != null) {
            GameObject ruin = new GameObject("ruin");
            ruin.AddComponent(marker);
            go.transform.SetParent(ruin.transform);
        }
        go.AddComponent<BoxCollider>().size = new Vector3(20f, 20f, 20f);
        EffectArea area = go.AddComponent<EffectArea>();
        area.m_type = EffectArea.Type.PlayerBase;
        return area;
    }

    [Fact]
    public void RuinBaseAreasDoNotKeepItems()
    {
        ItemDrop item = New<ItemDrop>("item");
        item.transform.position = new Vector3(500f, 0f, 500f);
        EffectArea location = BaseArea(new Vector3(501f, 0f, 500f), typeof(Location));
        EffectArea room = BaseArea(new Vector3(502f, 0f, 500f), typeof(Room));
        try {
            // The item lies 1 and 2 units from the two ruin areas, yet counts as outside any base.
            Assert.False(item.IsInsideBase());
            // An unmarked base area 5 units away, still inside its 20-unit box, does count.
            EffectArea home = BaseArea(new Vector3(505f, 0f, 500f));
            Assert.True(item.IsInsideBase());
            UnityEngine.Object.Destroy(home.transform.root.gameObject);
        } finally {
            UnityEngine.Object.Destroy(location.transform.root.gameObject);
            UnityEngine.Object.Destroy(room.transform.root.gameObject);
        }
    }

    /// <summary>
    /// A container whose ZNetView has a fresh ZDO, with the stat it reports on discovery.
    /// </summary>
    private static Container Chest(PlayerStatType stat)
    {
        GameObject go = new GameObject("chest");
        go.AddComponent<ZNetView>().m_zdo = new ZDO();
        Container chest = go.AddComponent<Container>();
        chest.m_discoverStat = stat;
        return chest;
    }

    /// <summary>
    /// A stat the player never got reads as 0.
    /// </summary>
    private static float Count(Player player, PlayerStatType stat) => player.m_stats.TryGetValue(stat, out float n) ? n : 0f;

    // Opens a treasure chest and a plain one (left with the default stat) twice each.
    private static Player OpenChests()
    {
        Player player = New<Player>("player");
        // The player's ID is set to 7.
        player.m_playerID = 7;
        Container treasure = Chest(PlayerStatType.TreasureChestsRare), plain = Chest(default);
        for (int i = 0; i < 2; i++) {
            treasure.Interact(player, false, false);
            plain.Interact(player, false, false);
        }
        // The player object is destroyed before it is returned. The tests read only its stat
        // dictionary.
        UnityEngine.Object.Destroy(player.gameObject);
        return player;
    }

    [Fact]
    public void TreasureChestCountsOnceAndPlainChestCountsFallback()
    {
        Player player = OpenChests();
        // With the fix on, two opens of the treasure chest count once. The plain chest counts once
        // under Dislikes and never under BirchTreesFelled.
        Assert.Equal(1f, Count(player, PlayerStatType.TreasureChestsRare));
        Assert.Equal(1f, Count(player, PlayerStatType.Dislikes));
        Assert.Equal(0f, Count(player, PlayerStatType.BirchTreesFelled));
    }

    [Fact]
    public void TreasureChestFixOffCountsEveryOpenAndOwnStat()
    {
        TreasureChestDiscoveryPatch.Enabled.Entry.Value = false;
        try {
            Player player = OpenChests();
            // With the fix off, every open counts: 2 for the treasure chest and 2 under
            // BirchTreesFelled for the plain one.
            Assert.Equal(2f, Count(player, PlayerStatType.TreasureChestsRare));
            Assert.Equal(2f, Count(player, PlayerStatType.BirchTreesFelled));
            Assert.Equal(0f, Count(player, PlayerStatType.Dislikes));
        } finally {
            TreasureChestDiscoveryPatch.Enabled.Entry.Value = true;
        }
    }

    // The engine fills a saved list without type checks; this puts an object in the list the same way.
    private static readonly Action<ColliderComponent[], int, object> StoreUnchecked = MakeStore();

    /// <summary>
    /// Emits a method owned by ItemTests that skips visibility checks. ldelema takes the address of
    /// slot i and stind.ref writes the object there. Unlike stelem.ref, stind.ref does not check
    /// the stored object's type against the array's element type, so a Unity collider can sit in a
    /// ColliderComponent[] slot.
    /// </summary>
    private static Action<ColliderComponent[], int, object> MakeStore()
    {
        var method = new DynamicMethod("Store", null, new[] { typeof(ColliderComponent[]), typeof(int), typeof(object) }, typeof(ItemTests), true);
        ILGenerator il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Ldelema, typeof(ColliderComponent));
        il.Emit(OpCodes.Ldarg_2);
        il.Emit(OpCodes.Stind_Ref);
        il.Emit(OpCodes.Ret);
        return (Action<ColliderComponent[], int, object>)method.CreateDelegate(typeof(Action<ColliderComponent[], int, object>));
    }

    private static void AddUnchecked(List<ColliderComponent> list, object entry)
    {
        // Add(null) first so the list grows, possibly into a new backing array. Count then covers
        // the slot, and the array is fetched only after the Add.
        list.Add(null);
        StoreUnchecked((ColliderComponent[])AccessTools.Field(list.GetType(), "_items").GetValue(list), list.Count - 1, entry);
    }

    [Fact]
    public void CapeCollidersBecomeClothCapsulesAfterAwake()
    {
        GameObject stand = new GameObject("stand");
        VisEquipment vis = stand.AddComponent<VisEquipment>();
        CapsuleCollider unity = New<CapsuleCollider>("capsule");
        // The collider is centered at (0,1,0) with radius 0.3 and height 2. Direction 2 is the Z
        // axis.
        unity.center = new Vector3(0f, 1f, 0f);
        unity.radius = 0.3f;
        unity.height = 2f;
        unity.direction = 2;
        MagicaCapsuleCollider own = New<MagicaCapsuleCollider>("own");
        BoxCollider box = New<BoxCollider>("box");
        // The Unity capsule and the box go in without type checks. The cloth's own capsule is
        // added normally and must pass through untouched.
        AddUnchecked(vis.m_clothColliders, unity);
        AddUnchecked(vis.m_clothColliders, box);
        vis.m_clothColliders.Add(own);
        try {
            // The engine calls Awake once the saved fields are in place.
            AccessTools.Method(typeof(VisEquipment), "Awake").Invoke(vis, null);

            // The box is dropped, and the capsule becomes a cloth capsule on the same GameObject.
            // Its center and axis carry over, both radii become 0.3 and its length becomes the
            // height of 2.
            Assert.Equal(2, vis.m_clothColliders.Count);
            var cloth = Assert.IsType<MagicaCapsuleCollider>(vis.m_clothColliders[0]);
            Assert.Same(unity.gameObject, cloth.gameObject);
            Assert.Equal(unity.center, cloth.center);
            Assert.Equal(MagicaCapsuleCollider.Direction.Z, cloth.direction);
            Assert.Equal(new[] { 0.3f, 0.3f, 2f }, new[] { cloth.startRadius, cloth.endRadius, cloth.length });
            Assert.Same(own, vis.m_clothColliders[1]);
        } finally {
            UnityEngine.Object.Destroy(unity.gameObject);
            UnityEngine.Object.Destroy(box.gameObject);
        }
    }
}
