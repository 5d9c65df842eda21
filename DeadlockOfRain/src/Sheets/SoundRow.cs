/*
 * Holds a fixed table that maps each skill key to the sound event names played at its phases
 * (cast, loop, hit, end, reload, extra layers and ticks) plus a gain value. The table is a single
 * static array built once in a field initializer. There are no methods here, so any lookup, for
 * example by matching `Skill`, is left to callers. In every row all eleven fields are set
 * explicitly, and the literal "none" marks a slot that has no sound rather than null. An entry may
 * use any event name in any slot, and the same name can show up in several rows or slots.
 */
using DeadlockOfRain.Sheets;
#region "sounds"
namespace DeadlockOfRain.Sheets
{
    /// <summary>
    /// One row of the sound table. The class holds only public mutable fields, with no constructor
    /// logic and no validation. Every row in `All` is built with an object initializer. A field
    /// that such an initializer leaves out keeps its default: null for a string and 0 for `Gain`,
    /// not "none" and not 1. New rows should therefore set all eleven fields, as the existing rows
    /// do.
    /// </summary>
    public sealed class SoundRow
    {
        /// <summary>
        /// `Skill` is the row's key. It is either a plain name such as "haze_gun" or a parent name
        /// plus a "/" suffix such as "mokrill_gun/step" or "viscous_gooball/bounce", and no two
        /// rows in `All` share a key. The other strings are sound event names, or "none" for an
        /// empty slot. `CastLayer` and `HitLayer` hold a second event alongside `Cast` and `Hit`.
        /// `Tick` is filled on only four rows (infernus_combustion, ratking_scrap, ratking_swarm,
        /// victor_gun), and `TickFinal` is filled on only the first two of those. Some rows put an
        /// event in `Reload` that is not reload-named, for example "Pocket.JumpLand" on
        /// pocket_satchel.
        /// </summary>
        public string Skill, Cast, Loop, Hit, End, Reload,
                      CastLayer, HitLayer, Tick, TickFinal;
        /// <summary>
        /// Per-row gain factor. In `All`, most rows use 1, and two rows go above it: infernus_gun
        /// at 1.2 and abrams_haymaker at 1.3. Lower values sit on the "/step" rows (0.1 for
        /// ratking, 0.15 for billy, 0.4 for mina, pocket, victor, paige and baba, 0.7 for mokrill
        /// and viscous), on victor_jumpstart at 0.7 and on paige_bookwyrm/burn at 0.8. This class
        /// does not clamp or check the value.
        /// </summary>
        public float Gain;

        /// <summary>
        /// The whole table, grouped by the prefix before the first underscore, though within a
        /// group a child row can come before its parent (victor_gun/step and victor_gun/land
        /// precede victor_gun). `readonly` only fixes the array reference, so code elsewhere can
        /// still replace elements or change a row's fields, and that change is seen by every reader
        /// of `All`. Rows may repeat each other's events. For example, seven_thunderhead carries
        /// the same six event names as seven_storm_cloud, and infernus_torment_pulse uses one event
        /// for both `Cast` and `Hit`. Rows with Cast "none" and only a Hit event, such as the
        /// "/land" entries, have sound in that one slot.
        /// </summary>
        public static readonly SoundRow[] All = {
            new SoundRow { Skill = "haze_gun", Cast = "Haze.Wpn.Fire.Main", Loop = "none", Hit = "none", End = "none", Reload = "Haze.Wpn.Reload.Start", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "haze_sleep_dagger", Cast = "Haze.Finesse.Dagger.Cast", Loop = "none", Hit = "Haze.Finesse.Dagger.Projectile.Hit", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "haze_smoke_bomb", Cast = "Haze.Smoke.Bomb.Cast", Loop = "none", Hit = "none", End = "Haze.Smoke.Bomb.End", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "haze_phantom_strike", Cast = "Mods.Armor.Phantom.Strike.Cast", Loop = "none", Hit = "Mods.Armor.Phantom.Strike.Hit", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "haze_bullet_dance", Cast = "Haze.BulletFlurry.Cast.Delay", Loop = "Haze.BulletFlurry.Modifier.Lp", Hit = "Haze.Wpn.Fire.Main", End = "Haze.BulletFlurry.Modifier.End", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },

            new SoundRow { Skill = "abrams_gun", Cast = "Abrams.Wpn.Fire.Main", Loop = "none", Hit = "Abrams.Wpn.Impact", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "abrams_siphon", Cast = "Abrams.A1.SiphonLife.Cast", Loop = "Abrams.A1.SiphonLife.Loop", Hit = "none", End = "Abrams.A1.SiphonLife.End", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "abrams_charge", Cast = "Abrams.Charge.Cast", Loop = "none", Hit = "Abrams.Charge.HitEnemy", End = "Abrams.Charge.Wall.Impact", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "abrams_haymaker", Cast = "Abrams.Melee.Swing.Charged", Loop = "none", Hit = "Ability.Melee.Impact.Heavy.NPC", End = "none", Reload = "none", CastLayer = "none", HitLayer = "Abrams.Charge.Wall.Impact", Tick = "none", TickFinal = "none", Gain = 1.3f },
            new SoundRow { Skill = "abrams_seismic", Cast = "Abrams.A4.Leap.Cast", Loop = "Abrams.A4.Leap.Float.Lp", Hit = "Abrams.A4.Leap.Descend", End = "Abrams.A4.Leap.Impact", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },

            new SoundRow { Skill = "seven_gun", Cast = "Seven.Wpn.Fire", Loop = "none", Hit = "Seven.Wpn.Impact", End = "none", Reload = "Seven.Wpn.Reload.Start", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "seven_lightning_ball", Cast = "Gigawatt.LightningBall.Cast", Loop = "Gigawatt.LightningBall.Proj.Lp", Hit = "Gigawatt.LightningBall.Damage", End = "Gigawatt.LightningBall.Proj.Explo", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "seven_static_charge", Cast = "Gigawatt.StaticCharge.Cast", Loop = "Gigawatt.StaticCharge.Lp", Hit = "Gigawatt.StaticCharge.Proc", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "seven_storm_cloud", Cast = "Gigawatt.StormCloud.Cast", Loop = "Gigawatt.StormCloud.Lp", Hit = "Gigawatt.StormCloud.Bolt.Detonate", End = "Gigawatt.StormCloud.End", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "seven_thunderhead", Cast = "Gigawatt.StormCloud.Cast", Loop = "Gigawatt.StormCloud.Lp", Hit = "Gigawatt.StormCloud.Bolt.Detonate", End = "Gigawatt.StormCloud.End", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },

            new SoundRow { Skill = "infernus_gun", Cast = "Infernus.Wpn.Fire", Loop = "none", Hit = "Infernus.Wpn.Impact", End = "none", Reload = "Infernus.Wpn.Reload.Start", CastLayer = "Warden.Wpn.Fire", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1.2f },
            new SoundRow { Skill = "infernus_napalm", Cast = "Inferno.Incend.Cast", Loop = "none", Hit = "Inferno.Incend.Hit", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "infernus_flame_dash", Cast = "Inferno.FlameDash.Modifier.Start", Loop = "Inferno.FlameDash.Modifier.Lp", Hit = "Infernus.FlameDash.Hit", End = "Inferno.FlameDash.Modifier.Stop", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "infernus_torment_pulse", Cast = "Mods.Tech.TormentPulse.Proc", Loop = "none", Hit = "Mods.Tech.TormentPulse.Proc", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "infernus_combustion", Cast = "Inferno.FireBomb.Cast", Loop = "none", Hit = "none", End = "Inferno.FireBomb.Explode", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "Ratking.ScrapGrenade.Timer", TickFinal = "Ratking.ScrapGrenade.Timer.Final", Gain = 1f },

            new SoundRow { Skill = "mokrill_gun", Cast = "MoKrill.Wpn.Fire", Loop = "none", Hit = "none", End = "none", Reload = "MoKrill.Wpn.Reload.Start", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "mokrill_gun/step", Cast = "MoKrill.Footstep", Loop = "none", Hit = "MoKrill.JumpLand", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 0.7f },
            new SoundRow { Skill = "mokrill_gun/punch", Cast = "MoKrill.Melee.Swing", Loop = "none", Hit = "MoKrill.Combo.Hit", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "mokrill_sand_blast", Cast = "MoKrill.Sandblast.Cast", Loop = "none", Hit = "MoKrill.Sandblast.Impact", End = "none", Reload = "none", CastLayer = "MoKrill.Sandblast.Impact", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "mokrill_burrow", Cast = "MoKrill.Burrow.Modifier.Start", Loop = "MoKrill.Burrow.Travel.Lp", Hit = "MoKrill.Burrow.Spin", End = "MoKrill.Burrow.Spin.End", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "mokrill_dust_devil", Cast = "MoKrill.Burrow.Spin", Loop = "MoKrill.Burrow.Spin.Lp", Hit = "none", End = "MoKrill.Burrow.Spin.End", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "mokrill_tag_team", Cast = "MoKrill.Combo.Channel.Start", Loop = "MoKrill.Combo.Duration.Lp", Hit = "MoKrill.Combo.Hit", End = "MoKrill.Combo.Cast", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },

            new SoundRow { Skill = "viscous_gun", Cast = "Viscous.Fire", Loop = "none", Hit = "Viscous.Wpn.Impact", End = "none", Reload = "Viscous.Wpn.Reload.Start", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "viscous_gun/step", Cast = "Viscous.Footstep", Loop = "none", Hit = "Viscous.JumpLand", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 0.7f },
            new SoundRow { Skill = "viscous_splatter", Cast = "Viscous.GooBall.Cast", Loop = "Viscous.GooBall.Proj.Lp", Hit = "Viscous.GooBall.Impact", End = "none", Reload = "none", CastLayer = "Viscous.Fire.Alt", HitLayer = "Viscous.Fire.Alt.Explode", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "viscous_cube", Cast = "Viscous.Cube.Cast", Loop = "Viscous.Cube.Dur.Target.Lp", Hit = "Viscous.Fire.Alt.Explode", End = "Viscous.Cube.Dur.End", Reload = "none", CastLayer = "none", HitLayer = "Viscous.GooBall.Impact", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "viscous_punch", Cast = "Viscous.Telepunch.Portal", Loop = "Viscous.Telepunch.Select.Lp", Hit = "Viscous.Telepunch.Hit", End = "none", Reload = "none", CastLayer = "Viscous.Telepunch.Cast", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "viscous_punch/launch", Cast = "Viscous.Telepunch.Hit.Self", Loop = "none", Hit = "none", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "viscous_gooball", Cast = "Viscous.GooBowlingBall.Cast", Loop = "Viscous.GooBowlingBall.Lp", Hit = "Viscous.GooBowlingBall.Hit", End = "Viscous.GooBowlingBall.End", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "viscous_gooball/bounce", Cast = "Viscous.GooBowlingBall.Impact.Wall", Loop = "none", Hit = "Viscous.Fire.Alt.Explode", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },

            new SoundRow { Skill = "ratking_gun", Cast = "Ratking.Wpn.Fire.Main", Loop = "none", Hit = "Abrams.Wpn.Impact", End = "none", Reload = "Ratking.Wpn.Reload.Start", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "ratking_gun/step", Cast = "Ratking.Footstep", Loop = "none", Hit = "none", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 0.1f },
            new SoundRow { Skill = "ratking_gun/land", Cast = "none", Loop = "none", Hit = "Ratking.Jumpland", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "ratking_scrap", Cast = "Ratking.ScrapGrenade.Cast", Loop = "Ratking.ScrapGrenade.Proj.Lp", Hit = "Ratking.ScrapGrenade.Explode", End = "Ratking.ScrapGrenade.Explode.Big", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "Ratking.ScrapGrenade.Timer", TickFinal = "Ratking.ScrapGrenade.Timer.Final", Gain = 1f },
            new SoundRow { Skill = "ratking_scrap/ready", Cast = "Ratking.ScrapGrenade.Select", Loop = "Ratking.ScrapGrenade.Select.Lp", Hit = "Ratking.ScrapGrenade.Bounce", End = "Ratking.ScrapGrenade.Deselect", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "ratking_ring", Cast = "Ratking.Rats.Emote", Loop = "Ratking.Nibble.Rat.Scurry.Lp", Hit = "Ratking.Nibble.Damage.Tick", End = "Ratking.Guards.Expire", Reload = "none", CastLayer = "Ratking.Guards.Cast", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "ratking_banner", Cast = "Ratking.Charge.Cast.Delay", Loop = "Ratking.Charge.Travel.Lp", Hit = "Ratking.Charge.Cast", End = "Ratking.Charge.AOE.Expire", Reload = "none", CastLayer = "none", HitLayer = "Ratking.Charge.Explosion", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "ratking_banner/jump", Cast = "Ratking.Charge.Cast.Jump", Loop = "none", Hit = "none", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "ratking_swarm", Cast = "Ratking.Nibble.Cast", Loop = "Ratking.Nibble.Rat.Scurry.Lp", Hit = "Ratking.Nibble.Hit", End = "Ratking.Nibble.DashOff", Reload = "none", CastLayer = "Ratking.Rats.Emote", HitLayer = "none", Tick = "Ratking.Nibble.Damage.Tick", TickFinal = "none", Gain = 1f },

            new SoundRow { Skill = "billy_gun", Cast = "PunkGoat.Wpn.Fire.Main", Loop = "none", Hit = "PunkGoat.Wpn.Impact", End = "none", Reload = "PunkGoat.Wpn.Reload.Start", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "billy_gun/step", Cast = "Punkgoat.Footstep", Loop = "none", Hit = "none", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 0.15f },
            new SoundRow { Skill = "billy_gun/land", Cast = "none", Loop = "none", Hit = "Punkgoat.JumpLand", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "billy_gun/dodge", Cast = "Punkgoat.Dash", Loop = "none", Hit = "Ability.Melee.Impact.NPC", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "billy_bat", Cast = "Punkgoat.Melee.Swing", Loop = "none", Hit = "Ability.Melee.Impact.Heavy.NPC", End = "Punkgoat.Melee.Swing.Charged", Reload = "Punkgoat.Blasted.Refill.Light", CastLayer = "Abrams.Melee.Swing", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "billy_bashdown", Cast = "Punkgoat.Sigil.Slam.Cast.Delay", Loop = "Punkgoat.Sigil.Slam.Dive", Hit = "Punkgoat.Sigil.Slam.Hit", End = "none", Reload = "none", CastLayer = "none", HitLayer = "Punkgoat.Sigil.Slam.Explosion", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "billy_ram", Cast = "Punkgoat.Rising.Ram.Cast.Delay", Loop = "Punkgoat.Rising.Ram.Cast", Hit = "Punkgoat.Rising.Ram.Impact", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "billy_chains", Cast = "Punkgoat.Tether.Cast.Delay", Loop = "Punkgoat.Tether.Proj.Lp", Hit = "Punkgoat.Tether.Pull", End = "Punkgoat.Tether.Mod.Expire", Reload = "none", CastLayer = "none", HitLayer = "Punkgoat.Sigil.Slam.Explosion", Tick = "none", TickFinal = "none", Gain = 1f },

            new SoundRow { Skill = "wraith_gun", Cast = "Wraith.Wpn.Fire.Main", Loop = "none", Hit = "none", End = "none", Reload = "Wraith.Wpn.Reload.Start", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "wraith_card", Cast = "Wraith.CardTrick.Cast", Loop = "Wraith.CardTrick.Proj.Lp", Hit = "Wraith.CardTrick.Hit", End = "Wraith.CardTrick.Proj.Impact", Reload = "none", CastLayer = "Wraith.CardTrick.Proc", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "wraith_mind", Cast = "Wraith.ProjectMind.Select", Loop = "none", Hit = "Wraith.ProjectMind.Arrive", End = "Wraith.ProjectMind.Cast", Reload = "Wraith.ProjectMind.Deselect", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "wraith_fullauto", Cast = "Wraith.RapidFire.Cast", Loop = "none", Hit = "none", End = "none", Reload = "Wraith.Wpn.Reload.End", CastLayer = "Wraith.Wpn.Reload.Start", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "wraith_telekinesis", Cast = "Wraith.Telekenisis.Cast.Delay", Loop = "Wraith.Telekenisis.Proj.Lp", Hit = "Wraith.Telekinesis.Hit", End = "Wraith.Telekenisis.Cast", Reload = "none", CastLayer = "Wraith.Telekenisis.Select", HitLayer = "Wraith.Telekenisis.Slam", Tick = "none", TickFinal = "none", Gain = 1f },

            new SoundRow { Skill = "mina_gun", Cast = "Vampirebat.Wpn.Fire.Main", Loop = "none", Hit = "Vampirebat.Wpn.Impact", End = "none", Reload = "Vampirebat.Wpn.Reload.Start", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "mina_gun/step", Cast = "VampireBat.Footstep", Loop = "none", Hit = "VampireBat.JumpLand", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 0.4f },
            new SoundRow { Skill = "mina_gun/umbrella", Cast = "VampireBat.Umbrella.Open", Loop = "VampireBat.Umbrella.Flight.Lp", Hit = "none", End = "VampireBat.Umbrella.Close", Reload = "VampireBat.Umbrella.Flight.End", CastLayer = "VampireBat.Umbrella.Flight.Start", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "mina_gun/bites", Cast = "VampireBat.LoveBites.Buildup", Loop = "none", Hit = "VampireBat.LoveBites.Modifier.Proc", End = "VampireBat.LoveBites.Bats.Gained", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "mina_rake", Cast = "VampireBat.Rake.Cast", Loop = "none", Hit = "VampireBat.Rake.Hit.Confirm", End = "VampireBat.Rake.Kill.Confirm.Heal", Reload = "none", CastLayer = "VampireBat.Umbrella.Swing", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "mina_retreat", Cast = "VampireBat.Blink.Begin", Loop = "VampireBat.Blink.Travel.Lp", Hit = "VampireBat.Blink.Whizby", End = "VampireBat.Blink.End", Reload = "VampireBat.Blink.End.Final", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "mina_nox", Cast = "VampireBat.Nox.Nostra.Cast.Delay", Loop = "VampireBat.Nox.Nostra.Channel.Lp", Hit = "VampireBat.Nox.Nostra.Impact", End = "VampireBat.Nox.Nostra.Channel.End", Reload = "VampireBat.Nox.Nostra.Whizby", CastLayer = "VampireBat.Umbrella.Open", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "mina_mist", Cast = "VampireBat.Blink.Begin", Loop = "VampireBat.Blink.Travel.Lp", Hit = "VampireBat.Nox.Nostra.Impact", End = "VampireBat.Blink.End.Final", Reload = "Mods.Tech.Stasis.End", CastLayer = "Mods.Tech.Stasis.Active", HitLayer = "VampireBat.LoveBites.Modifier.Proc", Tick = "none", TickFinal = "none", Gain = 1f },

            new SoundRow { Skill = "pocket_gun", Cast = "Pocket.Wpn.Fire", Loop = "none", Hit = "Pocket.Wpn.Impact", End = "none", Reload = "Pocket.Wpn.Reload.Start", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "pocket_gun/step", Cast = "Pocket.Footstep", Loop = "none", Hit = "none", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 0.4f },
            new SoundRow { Skill = "pocket_gun/land", Cast = "none", Loop = "none", Hit = "Pocket.JumpLand", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "pocket_gun/dodge", Cast = "Pocket.Movement.Short", Loop = "none", Hit = "none", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "pocket_barrage", Cast = "Pocket.Barrage.Start", Loop = "Pocket.Barrage.Proj.Lp", Hit = "Pocket.Barrage.Proj.Impact", End = "Pocket.Barrage.Hit", Reload = "Pocket.Barrage.Fire", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "pocket_cloak", Cast = "Pocket.Cloak.Cast", Loop = "Pocket.Cloak.Proj.Lp", Hit = "Pocket.Cloak.Hit", End = "Pocket.Cloak.Expire", Reload = "Pocket.Cloak.Arrive", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "pocket_satchel", Cast = "Pocket.Satchel.Cast", Loop = "Pocket.Satchel.Lp", Hit = "Pocket.Satchel.Hit", End = "Pocket.Satchel.Explode", Reload = "Pocket.JumpLand", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "pocket_frog", Cast = "Pocket.Affliction.Cast", Loop = "none", Hit = "Pocket.Affliction.Hit", End = "Pocket.Satchel.Explode", Reload = "none", CastLayer = "Pocket.Satchel.Cast", HitLayer = "Pocket.JumpLand", Tick = "none", TickFinal = "none", Gain = 1f },

            new SoundRow { Skill = "victor_jumpstart", Cast = "Frank.Pain.Battery.Hit", Loop = "none", Hit = "none", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 0.7f },
            new SoundRow { Skill = "victor_gun/step", Cast = "Frank.Footstep", Loop = "none", Hit = "none", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 0.4f },
            new SoundRow { Skill = "victor_gun/land", Cast = "none", Loop = "none", Hit = "Frank.JumpLand", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "victor_gun", Cast = "Frank.Wpn.Fire.Main", Loop = "none", Hit = "Frank.Wpn.Impact", End = "Frank.Wpn.Reload.End", Reload = "Frank.Wpn.Reload.Start", CastLayer = "none", HitLayer = "none", Tick = "Frank.Wpn.Charge", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "victor_battery", Cast = "Frank.Pain.Battery.Cast", Loop = "none", Hit = "Frank.Pain.Battery.Hit", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "victor_aura", Cast = "Frank.Pain.Aura.Cast", Loop = "Frank.Pain.Aura.Lp", Hit = "none", End = "Frank.Pain.Aura.Deactivate", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "victor_reanimation", Cast = "Frank.Reanimation.Start", Loop = "none", Hit = "Frank.Reanimation.Explosion", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },

            new SoundRow { Skill = "paige_gun", Cast = "Bookworm.Wpn.Fire", Loop = "none", Hit = "Bookworm.Wpn.Whizby", End = "Bookworm.Wpn.Reload.End", Reload = "Bookworm.Wpn.Reload.Start", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "paige_gun/step", Cast = "Bookworm.Footstep", Loop = "none", Hit = "none", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 0.4f },
            new SoundRow { Skill = "paige_gun/land", Cast = "none", Loop = "none", Hit = "Bookworm.JumpLand", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "paige_bookwyrm", Cast = "Bookworm.Conjure.Dragon.Cast", Loop = "Bookworm.Conjure.Dragon.Lp", Hit = "Bookworm.Conjure.Dragon.Impact", End = "Bookworm.Conjure.Dragon.Expire", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "paige_bookwyrm/burn", Cast = "Bookworm.Conjure.Dragon.Burn.Start", Loop = "Bookworm.Conjure.Dragon.Burn.Lp", Hit = "none", End = "Bookworm.Conjure.Dragon.Burn.Expire", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 0.8f },
            new SoundRow { Skill = "paige_read", Cast = "Bookworm.AOEMagic.Cast", Loop = "Bookworm.AOEMagic.Buildup", Hit = "Bookworm.AOEMagic.End", End = "Bookworm.AOEMagic.Root.Proc", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "paige_charge", Cast = "Bookworm.Rallying.Charge.Cast", Loop = "Bookworm.Rallying.Charge.Horse.Lp", Hit = "Bookworm.Melee.Sweetener", End = "Bookworm.Rallying.Charge.Horse.Expire", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "paige_ult", Cast = "Bookworm.Rallying.Charge.Cast.Global", Loop = "Bookworm.Rallying.Charge.Horse.Lp", Hit = "Bookworm.Melee.Sweetener", End = "Bookworm.Rallying.Charge.Horse.Expire", Reload = "none", CastLayer = "Bookworm.Rallying.Charge.Cast", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },

            new SoundRow { Skill = "baba_gun", Cast = "Baba.Wpn.Fire", Loop = "none", Hit = "Baba.Wpn.Whizby", End = "Baba.Wpn.Reload.End", Reload = "Baba.Wpn.Reload.Start", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "baba_gun/step", Cast = "Baba.Footstep", Loop = "none", Hit = "none", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 0.4f },
            new SoundRow { Skill = "baba_gun/land", Cast = "none", Loop = "none", Hit = "Baba.JumpLand", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "baba_threadsap", Cast = "Baba.Threadsap.Cast", Loop = "Baba.Threadsap.Return.Projectile.Lp", Hit = "Baba.Threadsap.Pull.Victim", End = "Baba.Threadsap.Explode", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "baba_threadsap/reel", Cast = "Baba.Threadsap.Pull.Projectile", Loop = "none", Hit = "Baba.Threadsap.Explode.First", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "baba_threadsap/hex", Cast = "Baba.Ult.Lockon", Loop = "none", Hit = "Baba.Ult.Pigeon.Hex", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "baba_legs", Cast = "Baba.Bench.Run.Cast", Loop = "none", Hit = "Baba.Bench.Ground.Pound.Impact", End = "Baba.Bench.Run.Expire", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "baba_legs/stomp", Cast = "Baba.Bench.Run.Jump.Release", Loop = "none", Hit = "Baba.Bench.Kick.Hit.Heavy", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "baba_brew", Cast = "Baba.Hex.Brew.Sub.Cast", Loop = "Baba.Hex.Projectile.Lp", Hit = "Baba.Hex.Detonate", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "baba_brew/roll", Cast = "Baba.Hex.Brew.Switch", Loop = "none", Hit = "none", End = "none", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
            new SoundRow { Skill = "baba_ult", Cast = "Baba.Ult.Channel", Loop = "Baba.Ult.Channel.Lp", Hit = "Baba.Ult.Hit", End = "Baba.Ult.Channel.End.Snap", Reload = "none", CastLayer = "none", HitLayer = "none", Tick = "none", TickFinal = "none", Gain = 1f },
        };
    }
}
#endregion
