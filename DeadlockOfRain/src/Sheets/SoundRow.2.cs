/*
 * Holds a fixed, in-code catalogue that maps each skill key to the sound event names played at
 * stages such as cast, loop, hit, end, reload and tick. It also gives each key a gain multiplier.
 * Each row is a plain object with public fields, and the whole set is built once, in the static
 * constructor, into one shared array. The sentinel string "none" marks a stage with no sound, so
 * every slot holds a name rather than null. Code that reads the catalogue gets everything through
 * SoundRow.All, which is ready on first touch of the type, so no setup call is needed.
 */
namespace DeadlockOfRain.Sheets;

/// <summary>
/// One row of the sound event catalogue.
/// </summary>
public sealed class SoundRow
{
    /// <summary>Target skill key, e.g. "haze_gun" or "abrams_siphon".</summary>
    public string Skill;
    /// <summary>Event fired on the main cast. "none" = silent.</summary>
    public string Cast;
    /// <summary>Looping event for the skill.</summary>
    public string Loop;
    /// <summary>Event fired on impact.</summary>
    public string Hit;
    /// <summary>Event fired when the skill ends.</summary>
    public string End;
    /// <summary>Event fired on reload.</summary>
    public string Reload;
    /// <summary>Second layer played alongside the cast.</summary>
    public string CastLayer;
    /// <summary>Second layer played alongside the hit.</summary>
    public string HitLayer;
    /// <summary>Event fired on each tick.</summary>
    public string Tick;
    /// <summary>Alternate tick used on the final tick.</summary>
    public string TickFinal;
    /// <summary>Volume gain multiplier for this row, 1.0 = unchanged.</summary>
    public float Gain;

    /// <summary>
    /// Shared catalogue array, assigned only in the static constructor. Readonly stops the
    /// reference from being replaced after that point. It does not stop code from overwriting array
    /// slots or changing fields of a row, and such changes would be seen by every reader. Rows are
    /// grouped by the prefix of their Skill key. Keys with a slash, such as "mokrill_gun/step" next
    /// to "mokrill_gun", are separate rows with their own full set of events and gain, not
    /// overrides of the base row.
    /// </summary>
    public static readonly SoundRow[] All;

    /// <summary>
    /// The runtime runs this type initializer once, before the first access to All, and blocks
    /// other threads until it finishes. An exception thrown here would leave the type unusable for
    /// the rest of the process, failing every later access with a TypeInitializationException.
    /// Because the table is built in code rather than loaded, changing a sound means editing and
    /// rebuilding this source.
    /// </summary>
    static SoundRow()
    {
        // Every row sets all eleven fields explicitly. A field left out of an initializer would be
        // null for a string and 0 for Gain, instead of "none" and 1. New rows should spell out
        // each field the same way. Event names are free strings and are not tied to the key's
        // prefix: "ratking_gun" uses "Abrams.Wpn.Impact" for Hit, and "infernus_combustion" takes
        // its Tick and TickFinal from the Ratking grenade timer. Different keys can also carry
        // identical events; "seven_storm_cloud" and "seven_thunderhead" differ only in Skill. A
        // row can be silent on its main cast and set only Hit, as "ratking_gun/land" and
        // "billy_gun/land" do. Gain varies by row: most use 1, movement rows drop it (0.7 for the
        // step rows, 0.15 for "billy_gun/step", 0.1 for "ratking_gun/step"), and "abrams_haymaker"
        // and "infernus_gun" raise it to 1.3 and 1.2.
        All = new[] {
            new SoundRow { Skill = "haze_gun", Cast = "Haze.Wpn.Fire.Main", Loop = "none", Hit = "none", End = "none", Reload = "Haze.Wpn.Reload.Start", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "haze_sleep_dagger", Cast = "Haze.Finesse.Dagger.Cast", Loop = "none", Hit = "Haze.Finesse.Dagger.Projectile.Hit", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "haze_smoke_bomb", Cast = "Haze.Smoke.Bomb.Cast", Loop = "none", Hit = "none", End = "Haze.Smoke.Bomb.End", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "haze_phantom_strike", Cast = "Mods.Armor.Phantom.Strike.Cast", Loop = "none", Hit = "Mods.Armor.Phantom.Strike.Hit", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "haze_bullet_dance", Cast = "Haze.BulletFlurry.Cast.Delay", Loop = "Haze.BulletFlurry.Modifier.Lp", Hit = "Haze.Wpn.Fire.Main", End = "Haze.BulletFlurry.Modifier.End", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "abrams_gun", Cast = "Abrams.Wpn.Fire.Main", Loop = "none", Hit = "Abrams.Wpn.Impact", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "abrams_siphon", Cast = "Abrams.A1.SiphonLife.Cast", Loop = "Abrams.A1.SiphonLife.Loop", Hit = "none", End = "Abrams.A1.SiphonLife.End", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "abrams_charge", Cast = "Abrams.Charge.Cast", Loop = "none", Hit = "Abrams.Charge.HitEnemy", End = "Abrams.Charge.Wall.Impact", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "abrams_haymaker", Cast = "Abrams.Melee.Swing.Charged", Loop = "none", Hit = "Ability.Melee.Impact.Heavy.NPC", End = "none", Reload = "none", CastLayer = "none", HitLayer = "Abrams.Charge.Wall.Impact", Tick = "none", TickFinal = "none", Gain = 1.3f },
            new SoundRow { Skill = "abrams_seismic", Cast = "Abrams.A4.Leap.Cast", Loop = "Abrams.A4.Leap.Float.Lp", Hit = "Abrams.A4.Leap.Descend", End = "Abrams.A4.Leap.Impact", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "seven_gun", Cast = "Seven.Wpn.Fire", Loop = "none", Hit = "Seven.Wpn.Impact", End = "none", Reload = "Seven.Wpn.Reload.Start", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "seven_lightning_ball", Cast = "Gigawatt.LightningBall.Cast", Loop = "Gigawatt.LightningBall.Proj.Lp", Hit = "Gigawatt.LightningBall.Damage", End = "Gigawatt.LightningBall.Proj.Explo", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "seven_static_charge", Cast = "Gigawatt.StaticCharge.Cast", Loop = "Gigawatt.StaticCharge.Lp", Hit = "Gigawatt.StaticCharge.Proc", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "seven_storm_cloud", Cast = "Gigawatt.StormCloud.Cast", Loop = "Gigawatt.StormCloud.Lp", Hit = "Gigawatt.StormCloud.Bolt.Detonate", End = "Gigawatt.StormCloud.End", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "seven_thunderhead", Cast = "Gigawatt.StormCloud.Cast", Loop = "Gigawatt.StormCloud.Lp", Hit = "Gigawatt.StormCloud.Bolt.Detonate", End = "Gigawatt.StormCloud.End", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "infernus_gun", Cast = "Infernus.Wpn.Fire", Loop = "none", Hit = "Infernus.Wpn.Impact", End = "none", Reload = "Infernus.Wpn.Reload.Start", CastLayer = "Warden.Wpn.Fire", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1.2f },
            new SoundRow { Skill = "infernus_napalm", Cast = "Inferno.Incend.Cast", Loop = "none", Hit = "Inferno.Incend.Hit", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "infernus_flame_dash", Cast = "Inferno.FlameDash.Modifier.Start", Loop = "Inferno.FlameDash.Modifier.Lp", Hit = "Infernus.FlameDash.Hit", End = "Inferno.FlameDash.Modifier.Stop", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "infernus_torment_pulse", Cast = "Mods.Tech.TormentPulse.Proc", Loop = "none", Hit = "Mods.Tech.TormentPulse.Proc", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "infernus_combustion", Cast = "Inferno.FireBomb.Cast", Loop = "none", Hit = "none", End = "Inferno.FireBomb.Explode", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "Ratking.ScrapGrenade.Timer", TickFinal = "Ratking.ScrapGrenade.Timer.Final", Gain = 1 },
            new SoundRow { Skill = "mokrill_gun", Cast = "MoKrill.Wpn.Fire", Loop = "none", Hit = "none", End = "none", Reload = "MoKrill.Wpn.Reload.Start", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "mokrill_gun/step", Cast = "MoKrill.Footstep", Loop = "none", Hit = "MoKrill.JumpLand", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 0.7f },
            new SoundRow { Skill = "mokrill_gun/punch", Cast = "MoKrill.Melee.Swing", Loop = "none", Hit = "MoKrill.Combo.Hit", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "mokrill_sand_blast", Cast = "MoKrill.Sandblast.Cast", Loop = "none", Hit = "MoKrill.Sandblast.Impact", End = "none", Reload = "none", CastLayer = "MoKrill.Sandblast.Impact", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "mokrill_burrow", Cast = "MoKrill.Burrow.Modifier.Start", Loop = "MoKrill.Burrow.Travel.Lp", Hit = "MoKrill.Burrow.Spin", End = "MoKrill.Burrow.Spin.End", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "mokrill_dust_devil", Cast = "MoKrill.Burrow.Spin", Loop = "MoKrill.Burrow.Spin.Lp", Hit = "none", End = "MoKrill.Burrow.Spin.End", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "mokrill_tag_team", Cast = "MoKrill.Combo.Channel.Start", Loop = "MoKrill.Combo.Duration.Lp", Hit = "MoKrill.Combo.Hit", End = "MoKrill.Combo.Cast", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "viscous_gun", Cast = "Viscous.Fire", Loop = "none", Hit = "Viscous.Wpn.Impact", End = "none", Reload = "Viscous.Wpn.Reload.Start", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "viscous_gun/step", Cast = "Viscous.Footstep", Loop = "none", Hit = "Viscous.JumpLand", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 0.7f },
            new SoundRow { Skill = "viscous_splatter", Cast = "Viscous.GooBall.Cast", Loop = "Viscous.GooBall.Proj.Lp", Hit = "Viscous.GooBall.Impact", End = "none", Reload = "none", CastLayer = "Viscous.Fire.Alt", HitLayer = "Viscous.Fire.Alt.Explode", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "viscous_cube", Cast = "Viscous.Cube.Cast", Loop = "Viscous.Cube.Dur.Target.Lp", Hit = "Viscous.Fire.Alt.Explode", End = "Viscous.Cube.Dur.End", Reload = "none", CastLayer = "none", HitLayer = "Viscous.GooBall.Impact", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "viscous_punch", Cast = "Viscous.Telepunch.Portal", Loop = "Viscous.Telepunch.Select.Lp", Hit = "Viscous.Telepunch.Hit", End = "none", Reload = "none", CastLayer = "Viscous.Telepunch.Cast", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "viscous_punch/launch", Cast = "Viscous.Telepunch.Hit.Self", Loop = "none", Hit = "none", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "viscous_gooball", Cast = "Viscous.GooBowlingBall.Cast", Loop = "Viscous.GooBowlingBall.Lp", Hit = "Viscous.GooBowlingBall.Hit", End = "Viscous.GooBowlingBall.End", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "viscous_gooball/bounce", Cast = "Viscous.GooBowlingBall.Impact.Wall", Loop = "none", Hit = "Viscous.Fire.Alt.Explode", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "ratking_gun", Cast = "Ratking.Wpn.Fire.Main", Loop = "none", Hit = "Abrams.Wpn.Impact", End = "none", Reload = "Ratking.Wpn.Reload.Start", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "ratking_gun/step", Cast = "Ratking.Footstep", Loop = "none", Hit = "none", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 0.1f },
            new SoundRow { Skill = "ratking_gun/land", Cast = "none", Loop = "none", Hit = "Ratking.Jumpland", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "ratking_scrap", Cast = "Ratking.ScrapGrenade.Cast", Loop = "Ratking.ScrapGrenade.Proj.Lp", Hit = "Ratking.ScrapGrenade.Explode", End = "Ratking.ScrapGrenade.Explode.Big", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "Ratking.ScrapGrenade.Timer", TickFinal = "Ratking.ScrapGrenade.Timer.Final", Gain = 1 },
            new SoundRow { Skill = "ratking_scrap/ready", Cast = "Ratking.ScrapGrenade.Select", Loop = "Ratking.ScrapGrenade.Select.Lp", Hit = "Ratking.ScrapGrenade.Bounce", End = "Ratking.ScrapGrenade.Deselect", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "ratking_ring", Cast = "Ratking.Rats.Emote", Loop = "Ratking.Nibble.Rat.Scurry.Lp", Hit = "Ratking.Nibble.Damage.Tick", End = "Ratking.Guards.Expire", Reload = "none", CastLayer = "Ratking.Guards.Cast", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "ratking_banner", Cast = "Ratking.Charge.Cast.Delay", Loop = "Ratking.Charge.Travel.Lp", Hit = "Ratking.Charge.Cast", End = "Ratking.Charge.AOE.Expire", Reload = "none", CastLayer = "none", HitLayer = "Ratking.Charge.Explosion", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "ratking_banner/jump", Cast = "Ratking.Charge.Cast.Jump", Loop = "none", Hit = "none", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "ratking_swarm", Cast = "Ratking.Nibble.Cast", Loop = "Ratking.Nibble.Rat.Scurry.Lp", Hit = "Ratking.Nibble.Hit", End = "Ratking.Nibble.DashOff", Reload = "none", CastLayer = "Ratking.Rats.Emote", HitLayer = "none", Tick = "Ratking.Nibble.Damage.Tick", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "billy_gun", Cast = "PunkGoat.Wpn.Fire.Main", Loop = "none", Hit = "PunkGoat.Wpn.Impact", End = "none", Reload = "PunkGoat.Wpn.Reload.Start", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "billy_gun/step", Cast = "Punkgoat.Footstep", Loop = "none", Hit = "none", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 0.15f },
            new SoundRow { Skill = "billy_gun/land", Cast = "none", Loop = "none", Hit = "Punkgoat.JumpLand", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "billy_gun/dodge", Cast = "Punkgoat.Dash", Loop = "none", Hit = "Ability.Melee.Impact.NPC", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "billy_bat", Cast = "Punkgoat.Melee.Swing", Loop = "none", Hit = "Ability.Melee.Impact.Heavy.NPC", End = "Punkgoat.Melee.Swing.Charged", Reload = "Punkgoat.Blasted.Refill.Light", CastLayer = "Abrams.Melee.Swing", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "billy_bashdown", Cast = "Punkgoat.Sigil.Slam.Cast.Delay", Loop = "Punkgoat.Sigil.Slam.Dive", Hit = "Punkgoat.Sigil.Slam.Hit", End = "none", Reload = "none", CastLayer = "none", HitLayer = "Punkgoat.Sigil.Slam.Explosion", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "billy_ram", Cast = "Punkgoat.Rising.Ram.Cast.Delay", Loop = "Punkgoat.Rising.Ram.Cast", Hit = "Punkgoat.Rising.Ram.Impact", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "billy_chains", Cast = "Punkgoat.Tether.Cast.Delay", Loop = "Punkgoat.Tether.Proj.Lp", Hit = "Punkgoat.Tether.Pull", End = "Punkgoat.Tether.Mod.Expire", Reload = "none", CastLayer = "none", HitLayer = "Punkgoat.Sigil.Slam.Explosion", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "wraith_gun", Cast = "Wraith.Wpn.Fire.Main", Loop = "none", Hit = "none", End = "none", Reload = "Wraith.Wpn.Reload.Start", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "wraith_card", Cast = "Wraith.CardTrick.Cast", Loop = "Wraith.CardTrick.Proj.Lp", Hit = "Wraith.CardTrick.Hit", End = "Wraith.CardTrick.Proj.Impact", Reload = "none", CastLayer = "Wraith.CardTrick.Proc", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "wraith_mind", Cast = "Wraith.ProjectMind.Select", Loop = "none", Hit = "Wraith.ProjectMind.Arrive", End = "Wraith.ProjectMind.Cast", Reload = "Wraith.ProjectMind.Deselect", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "wraith_fullauto", Cast = "Wraith.RapidFire.Cast", Loop = "none", Hit = "none", End = "none", Reload = "Wraith.Wpn.Reload.End", CastLayer = "Wraith.Wpn.Reload.Start", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1 },
            new SoundRow { Skill = "wraith_telekinesis", Cast = "Wraith.Telekenisis.Cast.Delay", Loop = "Wraith.Telekenisis.Proj.Lp", Hit = "Wraith.Telekinesis.Hit", End = "Wraith.Telekenisis.Cast", Reload = "none", CastLayer = "Wraith.Telekenisis.Select", HitLayer = "Wraith.Telekenisis.Slam", Tick = "none", TickFinal = "none", Gain = 1 },
        };
    }
}
