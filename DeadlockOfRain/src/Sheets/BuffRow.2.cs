namespace DeadlockOfRain.Sheets
{
    /// <summary>One row of the Buffs sheet: a timed effect on a hero or an enemy, with its display
    /// data, stacking rules and the stat changes it applies while active.</summary>
    public sealed class BuffRow
    {
        public string Id;             // 'id' - the buff's key
        public string Name;           // 'name' - display name shown in the buff tiles
        public string Icon;           // 'icon' - displayed icon (vtex path)
        public string Color;          // 'color' - display tint
        public bool CanStack;         // 'canStack' - stacks up to 'max'
        public bool IsDebuff;         // 'isDebuff' - shown in the debuff list and tinted in tiles
        public bool IsHidden;         // 'isHidden' - player buffs kept out of the HUD tiles
        public float MaxStacks;       // 'max' - stack cap
        public float Duration;        // 'duration' - seconds
        public float MoveSpeedAdd;    // 'moveSpeedAdd' - fractional move-speed bonus (negative values divide speed: -1 = half speed)
        public float AttackSpeedAdd;  // 'attackSpeedAdd' - fractional attack-speed bonus (0.5 = +50%)
        public float ArmorAdd;        // 'armorAdd' - flat armor bonus
        public float RegenAdd;        // 'regenAdd' - flat health-regen bonus per second
        public float DamageTakenFromOwnerPerStack; // 'dmgTakenPerStack' - extra damage this target takes from its owner's hits, per stack
        public bool Cloak;            // 'cloak' - vanilla Cloak while active
        public float EvasionChance;   // 'evasion' - fractional chance to evade incoming hits (Bullet Dance 0.3)
        public float DotDamagePct;    // 'dotDamagePct' - vanilla Burn DoT on trigger, % per second
        public float CritStacks;            // 'critStacks' - stacks added when the owner's shots crit the target
        public float TriggerStacks;         // 'triggerStacks' - buildup: on reaching this stack count the trigger fires
        public bool TriggerClears;          // 'clearOnTrigger' - the stacks reset on the trigger
        public float TriggerDamagePct;      // 'triggerDamagePct' - % damage dealt on trigger
        public float TriggerTargets;        // 'triggerTargets' - how many extra nearby enemies also take the trigger damage (0 = the target only)
        public float TriggerRadius;         // 'triggerRadius' - search radius in metres for the extra targets
        public float TriggerStun;           // 'triggerStun' - seconds the target is stunned on trigger
        public string TriggerBuff;          // 'triggerBuff' - buff applied on trigger ('none' = no buff)
        public string WithBuff;             // 'withBuff' - buff applied together with this one ('none' = no buff)
        public float SlowResist;            // 'slowResist' - fraction by which incoming slows are reduced (Flame Dash 50%)
        public bool LinearSlow;             // 'linearSlow' - negative adds apply linearly per stack
        public float BossStatCut;           // 'bossStatCut' - a boss gets this multiple of MoveSpeedAdd/AttackSpeedAdd
        public float AccelerationAdd;       // 'accelerationAdd' - adds to the body's acceleration while on
        public float JumpPowerAdd;          // 'jumpPowerAdd' - fractional jump-power bonus while on
        public float JumpCountAdd;          // 'jumpCountAdd' - extra jumps while on
        public string Vfx;            // 'vfx' - an effect played on the target's body ('none' = no effect)
        public float MaxHealthAdd;    // 'maxHealthAdd' - flat max-health bonus per stack while on
        public bool Disarm;           // 'disarm' - Disarmed: can't use skills
        public bool NoGun;            // 'noGun' - the hero's M1 is gated while on (skills stay usable)
        public bool Melee;            // 'melee' - the owner's M1 is a melee swing instead of the held gun
        public string Notes;          // 'notes' - implementation and source notes

        public static readonly BuffRow[] All = new BuffRow[]
        {
            new BuffRow { Id = "fixation", Name = "Fixation", Icon = "panorama/images/hud/abilities/haze/haze_fixation_psd.vtex", Color = "#B48CFF",
                CanStack = true, IsDebuff = true, MaxStacks = 40, Duration = 6, DamageTakenFromOwnerPerStack = 0.025f,
                CritStacks = 3, TriggerStacks = 10, TriggerDamagePct = 300, TriggerTargets = 99, TriggerRadius = 6,
                TriggerBuff = "fixation_slow", WithBuff = "none", Vfx = "none",
                Notes = "on enemies; Haze's hits deal +2.5%/stack; crits add 3 stacks; every 10 stacks the target takes 300%, splashing to every enemy within 6m, and gets Fixation Slow; stacks fall off 6s after the last hit" },
            new BuffRow { Id = "smoke", Name = "Smoke Bomb", Icon = "panorama/images/hud/abilities/haze/haze_smoke_bomb_psd.vtex", Color = "#9AA0AA",
                MaxStacks = 1, Duration = 5, MoveSpeedAdd = 0.5f, Cloak = true,
                TriggerBuff = "none", WithBuff = "none", Vfx = "none",
                Notes = "applies vanilla Cloak while active; enemy AIs aiming at Haze drop her (HeroRuntime) and cannot re-acquire a cloaked body; removed when the gun fires" },
            new BuffRow { Id = "bullet_dance", Name = "Bullet Dance", Icon = "panorama/images/hud/abilities/haze/haze_bullet_flurry_psd.vtex", Color = "#FF5FA2",
                MaxStacks = 1, Duration = 5, EvasionChance = 0.3f,
                TriggerBuff = "none", WithBuff = "none", Vfx = "none",
                Notes = "30% chance to evade incoming hits" },
            new BuffRow { Id = "siphon", Name = "Siphon Life", Icon = "panorama/images/hud/abilities/bull_drain_psd.vtex", Color = "#D94A3A",
                MaxStacks = 1, Duration = 4,
                TriggerBuff = "none", WithBuff = "none", Vfx = "none",
                Notes = "marker while the drain aura runs" },
            new BuffRow { Id = "thunderhead", Name = "Thunderhead", Icon = "panorama/images/hud/abilities/giga_storm_psd.vtex", Color = "#7FD3FF",
                MaxStacks = 1, Duration = 10,
                TriggerBuff = "none", WithBuff = "none", Vfx = "none",
                Notes = "marker on Seven while his Thunderhead storm is up (the Warbanner ward gives the speed)" },
            new BuffRow { Id = "afterburn_buildup", Name = "Afterburn Build-up", Icon = "panorama/images/hud/abilities/inferno_deflect_psd.vtex", Color = "#FFB347",
                CanStack = true, IsDebuff = true, MaxStacks = 12, Duration = 4, DotDamagePct = 100, TriggerStacks = 12, TriggerClears = true,
                TriggerBuff = "none", WithBuff = "none", Vfx = "none",
                Notes = "Deadlock: 8.1% build-up per bullet -> ~12 hits ignite; at 12 stacks the stacks clear and the target burns (vanilla Burn DoT, 3s, dotDamagePct %/s)" },
            new BuffRow { Id = "napalm", Name = "Napalm", Icon = "panorama/images/hud/abilities/inferno_molotov_psd.vtex", Color = "#FF7A2E",
                IsDebuff = true, MaxStacks = 1, Duration = 8, DamageTakenFromOwnerPerStack = 0.16f, TriggerBuff = "none", WithBuff = "napalm_slow", Vfx = "none",
                Notes = "Deadlock IncomingDamagePercentFromCaster=16, DebuffDuration=8; the 28% slow is napalm_slow (4s)" },
            new BuffRow { Id = "fixation_slow", Name = "Fixation Slow", Icon = "panorama/images/hud/abilities/haze/haze_fixation_psd.vtex", Color = "#8C6BD9",
                IsDebuff = true, MaxStacks = 1, Duration = 2, MoveSpeedAdd = -0.136f,
                TriggerBuff = "none", WithBuff = "none", Vfx = "none",
                Notes = "Fixation burst: a true 12% slow for 2s (1/1.136 = 0.88; Deadlock Fixation T1)" },
            new BuffRow { Id = "static", Name = "Static", Icon = "panorama/images/hud/abilities/giga_chain_psd.vtex", Color = "#7FD3FF",
                CanStack = true, IsDebuff = true, MaxStacks = 10, Duration = 5,
                TriggerStacks = 10, TriggerClears = true, TriggerDamagePct = 300, TriggerTargets = 2, TriggerRadius = 12, TriggerStun = 1,
                TriggerBuff = "none", WithBuff = "none", Vfx = "none",
                Notes = "Seven's Capacitor: hits build Static; at 10 it discharges 300% to the target and 2 enemies within 12m and stuns 1s" },
            new BuffRow { Id = "napalm_slow", Name = "Napalm Slow", Icon = "panorama/images/hud/abilities/inferno_molotov_psd.vtex", Color = "#FF9A4A",
                IsDebuff = true, MaxStacks = 1, Duration = 4, MoveSpeedAdd = -0.389f,
                TriggerBuff = "none", WithBuff = "none", Vfx = "none",
                Notes = "Deadlock SlowPercent=28 for 4s: negative adds divide speed (1/1.389 = 0.72), so -0.389 is a true 28% slow" },
            new BuffRow { Id = "flame_dash", Name = "Flame Dash", Icon = "panorama/images/hud/abilities/inferno_dash_psd.vtex", Color = "#FF7A2E",
                MaxStacks = 1, Duration = 3, SlowResist = 0.5f,
                TriggerBuff = "none", WithBuff = "none", Vfx = "none",
                Notes = "on Infernus while dashing: 50% slow resistance" },
            new BuffRow { Id = "burrowed", Name = "Burrowed", Icon = "panorama/images/hud/abilities/grappler/grappler_spin_psd.vtex", Color = "#B08B5A",
                MaxStacks = 1, Duration = 4, MoveSpeedAdd = 2, ArmorAdd = 100, NoGun = true,
                TriggerBuff = "none", WithBuff = "none", Vfx = "none",
                Notes = "on Mo while underground: twice as fast, +100 armor, no gun; the model is hidden by the Burrow state" },
            new BuffRow { Id = "burrow_slow", Name = "Dizzy", Icon = "panorama/images/hud/abilities/grappler/grappler_spin_psd.vtex", Color = "#D9A15A",
                IsDebuff = true, MaxStacks = 1, Duration = 2, MoveSpeedAdd = -1,
                TriggerBuff = "none", WithBuff = "none", Vfx = "none",
                Notes = "on enemies hit by Burrow's pop-out spin: 50% slow for 2s" },
            new BuffRow { Id = "sanded", Name = "Sanded", Icon = "panorama/images/hud/abilities/grappler/grappler_throw_sand_psd.vtex", Color = "#E6CF9A",
                IsDebuff = true, MaxStacks = 1, Duration = 2, MoveSpeedAdd = -0.4286f, Disarm = true,
                TriggerBuff = "none", WithBuff = "none", Vfx = "none",
                Notes = "on enemies hit by Sand Blast: can't use skills (attack) and 30% slower for 2s (bosses: half as long, the skill row's bossMult)" },
            new BuffRow { Id = "dust_devil", Name = "Dust Devil", Icon = "panorama/images/hud/abilities/grappler/grappler_regen_psd.vtex", Color = "#D6B77D",
                MaxStacks = 1, Duration = 4, NoGun = true,
                TriggerBuff = "none", WithBuff = "none", Vfx = "none",
                Notes = "on Mo while he spins: no gun (his arms are out)" },
            new BuffRow { Id = "krill_away", Name = "Frenzy", Icon = "panorama/images/hud/abilities/grappler/grappler_combo_psd.vtex", Color = "#9A6BD0",
                MaxStacks = 1, Duration = 8, MoveSpeedAdd = 1, Melee = true,
                TriggerBuff = "none", WithBuff = "none", Vfx = "none",
                Notes = "on whoever threw Krill (Tag Team) until he is back: Krill is hidden, Mo moves twice as fast and M1 punches (Frenzy, red aura)" },
            new BuffRow { Id = "tag_team_health", Name = "Trophies", Icon = "panorama/images/hud/abilities/grappler/grappler_combo_psd.vtex", Color = "#7FD07F",
                CanStack = true, MaxStacks = 100, MaxHealthAdd = 2,
                TriggerBuff = "none", WithBuff = "none", Vfx = "none",
                Notes = "+2 max health per stack, one per kill Mo & Krill make with any move (10 for a boss), up to 100 stacks; permanent on the body, so it resets each stage" },
            new BuffRow { Id = "gooed", Name = "Gooed", Icon = "panorama/images/hud/abilities/viscous/viscous_goo_puddle_psd.vtex", Color = "#4FB83A",
                IsDebuff = true, CanStack = true, MaxStacks = 5, Duration = 3, MoveSpeedAdd = -0.08f, AttackSpeedAdd = -0.08f,
                TriggerBuff = "none", WithBuff = "none",
                LinearSlow = true, BossStatCut = 0.5f, Vfx = "viscous_gooed",
                Notes = "Viscous' goo on enemies: -8% move and attack speed per stack (linear, -40% at 5), bosses half; every new stack refreshes all of them to 3s (Buffs.AddStacks). Monster attacks read attack speed, so they really wind up and fire slower" },
            new BuffRow { Id = "slick", Name = "Slick", Icon = "panorama/images/hud/abilities/viscous/viscous_goo_puddle_psd.vtex", Color = "#B6F26A",
                MaxStacks = 1, Duration = 0.6f, MoveSpeedAdd = 0.3f,
                TriggerBuff = "none", WithBuff = "none", Vfx = "none",
                Notes = "on Viscous and allies standing in a goo puddle (Splatter): 30% faster, renewed every puddle tick (Deadlock: allies slide faster on the puddles)" },
            new BuffRow { Id = "cube_exit", Name = "Cube Rush", Icon = "panorama/images/hud/abilities/viscous/viscous_restorative_goo_psd.vtex", Color = "#7FD65A",
                MaxStacks = 1, Duration = 3, MoveSpeedAdd = 0.3f,
                TriggerBuff = "none", WithBuff = "none", Vfx = "none",
                Notes = "after The Cube bursts: 30% faster for 3s (Deadlock's exit move-speed buff)" },
            new BuffRow { Id = "goo_ball", Name = "Goo Ball", Icon = "panorama/images/hud/abilities/viscous/viscous_goo_sphere_psd.vtex", Color = "#4FB83A",
                MaxStacks = 1, Duration = 15.5f, MoveSpeedAdd = 1.857f, AccelerationAdd = -0.5f, JumpPowerAdd = 0.8f, JumpCountAdd = 1, ArmorAdd = 100, NoGun = true,
                TriggerBuff = "none", WithBuff = "none", Vfx = "none",
                Notes = "on whoever rolls in the Goo Ball: top speed 20 m/s from a 7 m/s walk, half the grip (0.8.0d: a little looser than 0.8.0c's 70 %, still far snappier than the first eighth), jumps 80% higher plus a double jump, +100 armor (Deadlock's 35% resists), no gun" },
            new BuffRow { Id = "scrap_slow", Name = "Scrap Shrapnel", Icon = "panorama/images/hud/abilities/ratking/ratking_grenade_psd.vtex", Color = "#9A8F7A",
                IsDebuff = true, MaxStacks = 1, Duration = 4, MoveSpeedAdd = -0.2f, LinearSlow = true,
                TriggerBuff = "none", WithBuff = "none", Vfx = "none",
                Notes = "Scrap Grenade's first two blasts: -20% movement speed for 4 s (Deadlock's MovementSlow 20 for SlowDuration 4)" },
            new BuffRow { Id = "scrap_slow_big", Name = "Scrap Blast", Icon = "panorama/images/hud/abilities/ratking/ratking_grenade_psd.vtex", Color = "#C9A227",
                IsDebuff = true, MaxStacks = 1, Duration = 4, MoveSpeedAdd = -0.4f, LinearSlow = true,
                TriggerBuff = "none", WithBuff = "none", Vfx = "none",
                Notes = "Scrap Grenade's big final blast: -40% movement speed for 4 s" },
            new BuffRow { Id = "fullauto", Name = "Full Auto", Icon = "panorama/images/hud/abilities/wraith_aura_psd.vtex", Color = "#8E4FD8",
                MaxStacks = 1, Duration = 30, AttackSpeedAdd = 0.5f, Vfx = "none",
                TriggerBuff = "none", WithBuff = "none",
                Notes = "Wraith's Full Auto: +50% attack speed (fire rate) until the magazine Full Auto filled is empty; the gun then reloads at the normal speed and the server takes the buff off (the reload's relay); 30 s is only a safety cap. Purple smoke curls off her gun while it is on (WraithAura)." }
        };
    }
}
