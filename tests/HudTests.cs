using System.Linq;
using DeadlockOfRain;
using Rewired;
using Rewired.Data;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using Xunit;

// The HUD's ammo line and reload ring, and the Reload key, on a live hero driven by a local player.
[Collection("start")]
public class HudTests : System.IDisposable
{
    private readonly System.Collections.Generic.List<GameObject> made = new System.Collections.Generic.List<GameObject>();
    private LocalUser player;

    // What a test made leaves with it, so no other test's frames run this player's HUD or read its keys.
    public void Dispose()
    {
        foreach (var go in made) Object.Destroy(go);
        if (player != null) LocalUserManager.RemoveUser(player);
    }

    // A player's hero as the game has it: a master spawning haze, a signed-in local user whose network user owns
    // that master, the player's HUD on the body and a skill bar icon for its primary.
    private (CharacterBody body, LocalUser user, HUD hud, SkillIcon icon) Player()
    {
        StartInput();
        var profile = new UserProfile { name = "hud", keyboardMap = new KeyboardMap() };
        var user = player = LocalUserManager.AddUser(profile, new Player(0, "Player0"));
        var master = new GameObject("master").AddComponent<CharacterMaster>();
        master.bodyPrefab = Survivors.Bodies["haze"];
        var body = master.SpawnBody(Vector3.zero, Quaternion.identity);
        var net = new GameObject("user").AddComponent<NetworkUser>();
        net.master = master;
        user.currentNetworkUser = net;

        var hud = new GameObject("HUD").AddComponent<HUD>();
        hud.mainContainer = new GameObject("MainContainer", typeof(RectTransform));
        hud.mainContainer.transform.SetParent(hud.transform, false);
        var equipment = new GameObject("EquipmentSlot", typeof(RectTransform)).AddComponent<EquipmentIcon>();
        equipment.transform.SetParent(hud.mainContainer.transform, false);
        hud.equipmentIcons = new[] { equipment };
        hud.targetBodyObject = body.gameObject;
        var icon = new GameObject("Skill1", typeof(RectTransform)).AddComponent<SkillIcon>();
        icon.transform.SetParent(hud.mainContainer.transform, false);
        icon.targetSkillSlot = SkillSlot.Primary;
        icon.targetSkill = body.skillLocator.primary;
        made.AddRange(new[] { master.gameObject, body.gameObject, net.gameObject, hud.gameObject });
        Loop.Step();
        return (body, user, hud, icon);
    }

    // The input data starting, as the game's does, with the Special Skill action Reload is cloned from.
    private static void StartInput() => new UserData(new[] { new InputAction(10, "SpecialSkill", "Special Skill") }).gLOOAxUFAvrvUufkVjaYyZoeLbLE();

    // One shot: M1 held for a frame, as the player's input bank has it (the body's main state fires the primary), then
    // the gun's state runs out.
    private static void Shoot(CharacterBody body)
    {
        body.inputBank.skill1.PushState(true);
        Loop.Step();
        Assert.IsType<DeadlockOfRain.States.GunAuto>(EntityStateMachine.FindByCustomName(body.gameObject, "Weapon").state);
        body.inputBank.skill1.PushState(false);
        for (int i = 0; i < 30; i++) Loop.Step();
    }

    // The Reload key pressed for a frame.
    private static void PressF()
    {
        Input.Press(KeyCode.F);
        Loop.Step();
        Input.Release(KeyCode.F);
    }

    [Fact]
    public void AmmoCounter_ShowsTheClip_AndFollowsAShotAndTheReload()
    {
        var (body, _, hud, icon) = Player();
        var rt = body.GetComponent<HeroRuntime>();
        var clip = (int)Survivors.GunRow(body).ClipSize;
        // The secondary's icon gets a line only for a gun row; haze's secondary is not one.
        var second = new GameObject("Skill2", typeof(RectTransform)).AddComponent<SkillIcon>();
        second.transform.SetParent(hud.mainContainer.transform, false);
        second.targetSkillSlot = SkillSlot.Secondary;
        second.targetSkill = body.skillLocator.secondary;
        Loop.Step();
        Assert.NotNull(icon.GetComponent<AmmoLabel>());
        Assert.Null(second.GetComponent<AmmoLabel>());
        var text = icon.GetComponentsInChildren<TextMeshProUGUI>(true).Single(t => t.name == "DlrAmmo");
        Assert.Equal($"{clip}/{clip}", text.text);

        Shoot(body);
        Assert.Equal(clip - 1, rt.Ammo);
        Assert.Equal($"{clip - 1}/{clip}", text.text);
        Assert.Equal(Color.white, text.color);

        PressF();
        Assert.True(rt.Reloading);
        Assert.Equal(new Color(0.6f, 0.6f, 0.6f), text.color);
        for (int i = 0; i < 600 && rt.Reloading; i++) Loop.Step();
        Loop.Step();
        Assert.Equal($"{clip}/{clip}", text.text);
        Assert.Equal(Color.white, text.color);
    }

    [Fact]
    public void ReloadKey_StartsTheReload_AndTheRingShowsItsProgressAndTheActiveTry()
    {
        var (body, user, hud, _) = Player();
        var rt = body.GetComponent<HeroRuntime>();
        Assert.True(ReloadInput.Registered);
        Assert.Equal(1, user.userProfile.saveRequests);
        Assert.Equal("F", ReloadInput.KeyName(body));
        Shoot(body);
        Assert.False(ReloadHud.RingShown);
        Assert.Equal("[F] Reload", ReloadHud.HintShown);

        PressF();
        Assert.True(rt.Reloading);
        for (int i = 0; i < 10; i++) Loop.Step();
        var fill = hud.GetComponentsInChildren<UnityEngine.UI.Image>(true).Single(i => i.name == "Fill");
        Assert.True(ReloadHud.RingShown);
        Assert.Equal("white", ReloadHud.RingState);
        Assert.Equal(1f - rt.ReloadFraction, fill.fillAmount, 3);
        Assert.True(ReloadHud.ZoneShown > 0f);

        // Pressed again inside the zone: a hit, shown yellow, and the rest of the reload runs at the hit speed.
        while (rt.ReloadFraction < (rt.ZoneFrom + rt.ZoneTo) / 2) Loop.Step();
        PressF();
        Assert.Equal(HeroRuntime.ActiveTry.Hit, rt.Try);
        Assert.Equal("yellow", ReloadHud.RingState);
        Assert.Equal(Sheet.Reload.HitSound, ReloadHud.LastSound);
        for (int i = 0; i < 60 && rt.Reloading; i++) Loop.Step();
        Loop.Step();
        Assert.False(rt.Reloading);
        Assert.InRange(rt.LastReloadTook, 0.5f, Survivors.GunRow(body).ReloadTime - 0.3f);
        Assert.False(ReloadHud.RingShown);

        // Pressed before the zone: a miss, shown red with the zone gone, and the reload slows down.
        Shoot(body);
        PressF();
        PressF();
        Assert.Equal(HeroRuntime.ActiveTry.Missed, rt.Try);
        Assert.Equal("red", ReloadHud.RingState);
        Assert.Equal(0f, ReloadHud.ZoneShown);
        for (int i = 0; i < 600 && rt.Reloading; i++) Loop.Step();
        Assert.True(rt.LastReloadTook > Survivors.GunRow(body).ReloadTime);
    }

    [Fact]
    public void ReloadRow_IsClonedIntoTheControlsAfterTheEquipmentRow_WithItsLabel()
    {
        StartInput();
        var list = new GameObject("Bindings", typeof(RectTransform));
        list.SetActive(false);
        foreach (var action in new[] { "SpecialSkill", "Equipment", "Pause" })
        {
            var row = new GameObject(action, typeof(RectTransform));
            row.transform.SetParent(list.transform, false);
            row.AddComponent<InputBindingControl>().actionName = action;
        }
        made.Add(list);
        list.SetActive(true);
        var rows = list.GetComponentsInChildren<InputBindingControl>();
        Assert.Equal(new[] { "SpecialSkill", "Equipment", ReloadInput.ActionName, "Pause" }, rows.Select(r => r.actionName));
        Assert.Equal(ReloadInput.RowName, rows[2].name);
        Assert.Equal(ReloadInput.Token, InputCatalog.GetActionNameToken(ReloadInput.ActionName));
        Assert.Equal("Reload (Deadlock heroes)", Survivors.Tokens[ReloadInput.Token]);
    }

    [Fact]
    public void ReloadDefault_GoesOnlyWhereTheProfileLeavesItFree()
    {
        StartInput();
        // A profile signing in: F taken by another action, Reload already on G, F on action 44 (which may share it).
        (UserProfile, KeyboardMap) Profile(int action, KeyCode key)
        {
            var keys = new KeyboardMap();
            keys.CreateElementMap(action, Pole.Positive, key, ModifierKeyFlags.None);
            var profile = new UserProfile { name = "p" + action, keyboardMap = keys };
            LocalUserManager.RemoveUser(LocalUserManager.AddUser(profile, new Player(1, "Player1")));
            return (profile, keys);
        }
        var (taken, takenKeys) = Profile(5, KeyCode.F);
        var (own, ownKeys) = Profile(ReloadInput.ActionId, KeyCode.G);
        var (shared, sharedKeys) = Profile(44, KeyCode.F);
        Assert.Null(takenKeys.GetFirstElementMapWithAction(ReloadInput.ActionId));
        Assert.Equal(new[] { KeyCode.G }, ownKeys.AllMaps.Select(m => m.keyCode));
        Assert.Equal(KeyCode.F, sharedKeys.GetFirstElementMapWithAction(ReloadInput.ActionId).keyCode);
        Assert.Equal(new[] { 0, 0, 1 }, new[] { taken.saveRequests, own.saveRequests, shared.saveRequests });
    }
}
