/*
 * Holds a fixed table of hero definitions as one static array of HeroRow objects, each row linking
 * a hero's identifier and display text to model, mesh, image and sound resource paths, size and
 * camera numbers, movement and passive tuning values, and material lists. Every row is built with
 * an object initializer that sets all of the fields. Where a hero has no value, the row uses the
 * string "none", a one-element array holding "none", or zero, so the shown rows hold no null
 * strings or arrays. Several numbers restate what the passive text says, so editing one without
 * the other puts them out of step. The rows appear in SortPosition order, rising by 0.1 per row.
 */
namespace DeadlockOfRain.Sheets
{
    /// <summary>
    /// Plain data holder: sealed, all public fields, no constructor and no methods. A field left
    /// out of a row's initializer takes the C# default (null, 0 or false) instead of the "none" or
    /// zero the other rows use.
    /// </summary>
    public sealed class HeroRow
    {
        /// <summary>
        /// Lowercase key, distinct across the fourteen rows. It is not always DisplayName
        /// lowercased: "mokrill" against "Mo &amp; Krill" and "ratking" against "Rat King". A
        /// lookup must therefore use this field rather than build a key from the name.
        /// </summary>
        public string Id;
        /// <summary>
        /// Shown text that may hold spaces and an ampersand, as in "Mo &amp; Krill", so it is not
        /// usable as a key.
        /// </summary>
        public string DisplayName;
        /// <summary>
        /// Every row starts with "hero_", but the rest often differs from Id: abrams has
        /// hero_atlas, seven has hero_gigawatt, pocket has hero_synth. It cannot be derived from
        /// Id.
        /// </summary>
        public string DeadlockKey;
        /// <summary>
        /// Model path under models/heroes_staging or models/heroes_wip. Its folder and file stem
        /// follow this key's naming rather than Id: mokrill uses digger and victor uses frank.
        /// </summary>
        public string Vmdl;
        /// <summary>
        /// Mesh names taken from the model in Vmdl. The ratking row has twenty-two entries: three
        /// body, weapon and banner meshes plus nineteen ammo meshes.
        /// </summary>
        public string[] MeshInclude;
        /// <summary>
        /// ["none"] in every row except ratking. There it lists the nineteen ammo meshes, ammo_full
        /// then ammo_18 down to ammo_01, and each of them also appears in MeshInclude. Adding or
        /// renaming an ammo mesh means editing both lists.
        /// </summary>
        public string[] SplitMeshes;
        /// <summary>
        /// Small portrait path ending in _sm_psd.vtex. Its stem follows yet another naming: abrams
        /// uses bull and pocket uses synth.
        /// </summary>
        public string ImageSmall;
        /// <summary>
        /// In every row this uses the same stem as ImageSmall, with _card_psd.vtex in place of
        /// _sm_psd.vtex.
        /// </summary>
        public string ImageCard;
        /// <summary>
        /// Sound event file path. Its stem is sometimes Id (haze, abrams) and sometimes another
        /// name (seven uses gigawatt, mokrill uses krill, victor uses frank).
        /// </summary>
        public string Soundevents;
        /// <summary>
        /// Model height before scaling. It ranges from 2.298 for paige up to 3.003 for ratking.
        /// </summary>
        public float SourceHeight;
        /// <summary>
        /// In every row this equals SourceHeight times ModelScale divided by 2.413, rounded to
        /// three places. For example, abrams gives 2.927 / 2.413 = 1.213, paige gives 2.298 / 2.413
        /// = 0.952, and mokrill gives 2.319 × 1.2622 = 2.927, then 2.927 / 2.413 = 1.213. Change
        /// SourceHeight or ModelScale and this value must be recomputed.
        /// </summary>
        public float HeightScale;
        /// <summary>
        /// 1 in every row but mokrill's 1.2622. That factor is why his HeightScale matches abrams
        /// even though his SourceHeight is lower.
        /// </summary>
        public float ModelScale;
        /// <summary>
        /// Set apart from the height numbers: abrams has 1.3 against a HeightScale of 1.213. Values
        /// run from 1 up to 1.55 for mokrill.
        /// </summary>
        public float WidthScale;
        /// <summary>
        /// "none" in every row but mokrill, where it names ToolbotBody, the same value as his
        /// RoR2Analog.
        /// </summary>
        public string CapsuleFrom;
        /// <summary>
        /// Follows the same pattern as CapsuleFrom: ToolbotBody for mokrill, "none" elsewhere.
        /// </summary>
        public string CameraFrom;
        /// <summary>
        /// 1 in every row but mokrill's 1.15.
        /// </summary>
        public float CameraScale;
        /// <summary>
        /// 0 in every row but mokrill's 1.2.
        /// </summary>
        public float CameraRight;
        /// <summary>
        /// 1 in every row but mokrill's 1.6. Mokrill is the only row that changes any of the
        /// capsule, camera and interact fields, and he is also the only row with a rider bone and
        /// force immunity.
        /// </summary>
        public float InteractRange;
        /// <summary>
        /// True only for mokrill, whose passive text says he is too heavy to be knocked back,
        /// pushed or pulled.
        /// </summary>
        public bool ImmuneToForce;
        /// <summary>
        /// True for viscous and billy; both passive texts say the hero never takes fall damage.
        /// </summary>
        public bool NoFallDamage;
        /// <summary>
        /// A multiplier, so 1 leaves the value unchanged. It is 1 in every row but ratking's 1.3,
        /// which matches his text that the second jump goes 30% higher.
        /// </summary>
        public float AirJumpMult;
        /// <summary>
        /// Ranges from 0 (mina, pocket) to 2, the value in the first five rows. Other values are
        /// 0.2 for viscous, 1 for ratking, billy and wraith, 0.4 for victor and paige, and 0.5 for
        /// baba.
        /// </summary>
        public float LandShake;
        /// <summary>
        /// 1 in every row but viscous at 1.2.
        /// </summary>
        public float VoiceGain;
        /// <summary>
        /// Material names, not mesh names. Only viscous lists one ("viscous_head"); every other row
        /// has ["none"].
        /// </summary>
        public string[] GooMaterials;
        /// <summary>
        /// Like GooMaterials, only viscous sets it ("viscous_glass"); every other row has ["none"].
        /// </summary>
        public string[] GlassMaterials;
        /// <summary>
        /// A bone name. It is "none" except for mokrill's "rider_pelvis", and his MeshInclude also
        /// lists a "rider" mesh.
        /// </summary>
        public string RiderBone;
        /// <summary>
        /// In every row this is "#" followed by six hex digits, with no alpha channel. TintColor
        /// uses the same form.
        /// </summary>
        public string PrimaryColor;
        /// <summary>
        /// Starts at 100.1 and rises by 0.1 per row to 101.4, in array order. A float literal such
        /// as 100.1f is not exact in binary, but the order still holds. A row inserted between two
        /// others needs a value strictly between its neighbours, for example 100.15.
        /// </summary>
        public float SortPosition;
        /// <summary>
        /// A body name, but not unique across rows. Bandit2Body is shared by wraith and pocket,
        /// TreebotBody by viscous and victor, EngiBody by infernus and paige, and MercBody by billy
        /// and baba. A lookup keyed on this field can match two heroes.
        /// </summary>
        public string RoR2Analog;
        /// <summary>
        /// In every row this text begins with "The ".
        /// </summary>
        public string Subtitle;
        /// <summary>
        /// "none" only for wraith. Her PassiveDescription and PassiveIcon are also "none", so those
        /// three fields go together.
        /// </summary>
        public string PassiveName;
        /// <summary>
        /// Rich text using &lt;style=cIsUtility&gt;, &lt;style=cIsDamage&gt;,
        /// &lt;style=cIsHealing&gt; and &lt;style=cIsHealth&gt; tags, each closed with
        /// &lt;/style&gt;. Some rows use @ verbatim strings, which makes no difference here because
        /// no text holds a backslash or a double quote. The numbers in the text are written by
        /// hand, not read from the numeric fields. Abrams' "Heal back 10%" and DamageHealBack 0.1
        /// must be edited together.
        /// </summary>
        public string PassiveDescription;
        /// <summary>
        /// Icon path ending in .vtex. It lies under hud/abilities or items, so its folder does not
        /// follow Id. It is "none" for wraith.
        /// </summary>
        public string PassiveIcon;
        /// <summary>
        /// A fraction, not a percent. Abrams' 0.1 matches "Heal back 10%", and his is the only
        /// nonzero row.
        /// </summary>
        public float DamageHealBack;
        /// <summary>
        /// Seconds. Abrams' 10 matches "over 10s"; every other row has 0.
        /// </summary>
        public float DamageHealBackTime;
        /// <summary>
        /// A fraction like DamageHealBack. Abrams' 0.2 matches "20% shorter"; every other row has
        /// 0.
        /// </summary>
        public float DebuffResist;
        /// <summary>
        /// Plain text with no style tags in any row, unlike PassiveDescription.
        /// </summary>
        public string Lore;
        /// <summary>
        /// A count stored as a float. Billy's 2 matches "Two dodges per trip in the air", pocket's
        /// 1 matches "once per trip in the air", and every other row has 0.
        /// </summary>
        public float AirDodges;
        /// <summary>
        /// Metres, judging by the texts: billy's 8 matches "dodge 8m" and pocket's 7 matches "air
        /// dash 7m". Victor, paige and baba also carry 7, with an AirDodges of 0.
        /// </summary>
        public float DodgeDistance;
        /// <summary>
        /// 0.3 for billy and 0.25 for each other row with a nonzero DodgeDistance; 0 for the rest.
        /// </summary>
        public float DodgeTime;
        /// <summary>
        /// A percent, on a different scale from DamageHealBack. Billy's 300 matches "300% damage".
        /// Pocket's 0 fits a dash whose text names no damage.
        /// </summary>
        public float DodgePct;
        /// <summary>
        /// Ranges from 5 for viscous to 26 for ratking.
        /// </summary>
        public float ReadSeconds;
        /// <summary>
        /// Material names. Only wraith ("wraith_head") and pocket ("pocket_hair") set one; every
        /// other row has ["none"].
        /// </summary>
        public string[] VertexColorMaterials;
        /// <summary>
        /// Only pocket sets this, with "pocket_hair", which is also in his VertexColorMaterials.
        /// </summary>
        public string[] TintMaterials;
        /// <summary>
        /// "none" for the first ten rows, "#2A2522" for pocket, and "#FFFFFF" for victor, paige and
        /// baba. Those last three have TintMaterials of ["none"].
        /// </summary>
        public string TintColor;
        /// <summary>
        /// 0 in every row but pocket's 0.55, the same row that has the only non-white TintColor.
        /// </summary>
        public float TintGloss;
        /// <summary>
        /// Only mina has nonzero float values: 2.5 here, 0.8 air control and 1.5 move speed. They
        /// go with her umbrella line, "hold Jump in the air to float down".
        /// </summary>
        public float FloatFallSpeed;
        /// <summary>
        /// 0 in every row, mina's included.
        /// </summary>
        public float FloatHold;
        /// <summary>
        /// 0.8 for mina, 0 elsewhere.
        /// </summary>
        public float FloatAirControl;
        /// <summary>
        /// A multiplier: 1.5 for mina and 0 in every other row, the unused case.
        /// </summary>
        public float FloatMoveSpeedMult;
        /// <summary>
        /// True only for the last three rows, victor, paige and baba. These are also the only rows
        /// with a PassiveBuff other than "none" and with TintColor "#FFFFFF".
        /// </summary>
        public bool LocalOnly;
        /// <summary>
        /// A lowercase buff name ("pain", "paige_plot_armor", "baba_hex") for the three LocalOnly
        /// rows; "none" everywhere else.
        /// </summary>
        public string PassiveBuff;
        /// <summary>
        /// Stored as a float. Victor's 1 matches "Every hit you take from an enemy adds a Pain
        /// stack"; every other row has 0.
        /// </summary>
        public float HitsPerStack;
        /// <summary>
        /// A percent, not a fraction. Paige's 40 matches "While below 40% health"; every other row
        /// has 0.
        /// </summary>
        public float PassiveBelowPct;

        /// <summary>
        /// Fourteen rows, built once by the static field initializer before first use; the trailing
        /// comma after the last row is legal C#. readonly only fixes the array reference: the
        /// elements and their public fields can still be written, and such a change is seen by
        /// every reader of All.
        /// </summary>
        public static readonly HeroRow[] All = new HeroRow[]
        {
            new HeroRow
            {
                // Haze's SourceHeight of 2.413 is the divisor behind every HeightScale, so her
                // HeightScale is 1. Victor has the same SourceHeight and likewise 1.
                Id="haze",DisplayName="Haze",DeadlockKey="hero_haze",
                Vmdl="models/heroes_staging/haze/haze.vmdl",
                MeshInclude=new string[]{"body","haze_gun_l","haze_gun_r"},
                SplitMeshes=new string[]{"none"},
                ImageSmall="panorama/images/heroes/haze_sm_psd.vtex",
                ImageCard="panorama/images/heroes/haze_card_psd.vtex",
                Soundevents="soundevents/hero/haze.vsndevts",
                SourceHeight=2.413f,HeightScale=1f,ModelScale=1f,WidthScale=1f,
                CapsuleFrom="none",CameraFrom="none",CameraScale=1f,CameraRight=0f,
                InteractRange=1f,ImmuneToForce=false,NoFallDamage=false,AirJumpMult=1f,
                LandShake=2f,VoiceGain=1f,GooMaterials=new string[]{"none"},GlassMaterials=new string[]{"none"},
                RiderBone="none",PrimaryColor="#8C6BD9",SortPosition=100.1f,
                RoR2Analog="CommandoBody",Subtitle="The Smoke-Shrouded Assassin",
                PassiveName="Fixation",PassiveDescription=@"Every SMG hit stacks <style=cIsUtility>Fixation</style> on the target (up to 40, for 6s; <style=cIsDamage>critical hits stack 3</style>). Each stack makes that target take <style=cIsDamage>+2.5% damage</style> from Haze. Every 10 stacks the target bursts for <style=cIsDamage>300% damage</style>, splashing every enemy within 6m, and is <style=cIsUtility>slowed</style>.",
                PassiveIcon="panorama/images/hud/abilities/haze/haze_fixation_psd.vtex",DamageHealBack=0f,DamageHealBackTime=0f,DebuffResist=0f,
                Lore="Deadlock's twin-SMG assassin. Every hit stacks Fixation on her target, Smoke Bomb hides her, Sleep Dagger drops a target and Bullet Dance shreds everything around her.",
                AirDodges=0f,DodgeDistance=0f,DodgeTime=0f,DodgePct=0f,ReadSeconds=14f,
                VertexColorMaterials=new string[]{"none"},TintMaterials=new string[]{"none"},TintColor="none",TintGloss=0f,
                FloatFallSpeed=0f,FloatHold=0f,FloatAirControl=0f,FloatMoveSpeedMult=0f,LocalOnly=false,
                PassiveBuff="none",HitsPerStack=0f,PassiveBelowPct=0f
            },
            new HeroRow
            {
                Id="abrams",DisplayName="Abrams",DeadlockKey="hero_atlas",
                Vmdl="models/heroes_wip/abrams/abrams.vmdl",
                MeshInclude=new string[]{"abrams_model","abrams_face_model","gun_model","book_model"},
                SplitMeshes=new string[]{"none"},
                ImageSmall="panorama/images/heroes/bull_sm_psd.vtex",
                ImageCard="panorama/images/heroes/bull_card_psd.vtex",
                Soundevents="soundevents/hero/abrams.vsndevts",
                SourceHeight=2.927f,HeightScale=1.213f,ModelScale=1f,WidthScale=1.3f,
                CapsuleFrom="none",CameraFrom="none",CameraScale=1f,CameraRight=0f,
                InteractRange=1f,ImmuneToForce=false,NoFallDamage=false,AirJumpMult=1f,
                LandShake=2f,VoiceGain=1f,GooMaterials=new string[]{"none"},GlassMaterials=new string[]{"none"},
                RiderBone="none",PrimaryColor="#C2572B",SortPosition=100.2f,
                RoR2Analog="LoaderBody",Subtitle="The Unstoppable Detective",
                PassiveName="Infernal Resilience",PassiveDescription="<style=cIsHealing>Heal back 10%</style> of all damage you take over 10s. Debuffs on you last <style=cIsUtility>20% shorter</style>.",
                PassiveIcon="panorama/images/hud/abilities/bull_beef_psd.vtex",DamageHealBack=0.1f,DamageHealBackTime=10f,DebuffResist=0.2f,
                Lore="Deadlock's brawler detective. He drains life with Siphon Life, crashes through enemies with Shoulder Charge, shrugs off damage with Infernal Resilience and lands from the sky with Seismic Impact.",
                AirDodges=0f,DodgeDistance=0f,DodgeTime=0f,DodgePct=0f,ReadSeconds=21f,
                VertexColorMaterials=new string[]{"none"},TintMaterials=new string[]{"none"},TintColor="none",TintGloss=0f,
                FloatFallSpeed=0f,FloatHold=0f,FloatAirControl=0f,FloatMoveSpeedMult=0f,LocalOnly=false,
                PassiveBuff="none",HitsPerStack=0f,PassiveBelowPct=0f
            },
            new HeroRow
            {
                Id="seven",DisplayName="Seven",DeadlockKey="hero_gigawatt",
                Vmdl="models/heroes_staging/gigawatt_prisoner/gigawatt_prisoner.vmdl",
                MeshInclude=new string[]{"outer_costume","gun","shirt_backfaces","headgear"},
                SplitMeshes=new string[]{"none"},
                ImageSmall="panorama/images/heroes/gigawatt_sm_psd.vtex",
                ImageCard="panorama/images/heroes/gigawatt_card_psd.vtex",
                Soundevents="soundevents/hero/gigawatt.vsndevts",
                SourceHeight=2.430f,HeightScale=1.007f,ModelScale=1f,WidthScale=1f,
                CapsuleFrom="none",CameraFrom="none",CameraScale=1f,CameraRight=0f,
                InteractRange=1f,ImmuneToForce=false,NoFallDamage=false,AirJumpMult=1f,
                LandShake=2f,VoiceGain=1f,GooMaterials=new string[]{"none"},GlassMaterials=new string[]{"none"},
                RiderBone="none",PrimaryColor="#3FA7E6",SortPosition=100.3f,
                RoR2Analog="MageBody",Subtitle="The Living Storm",
                PassiveName="Capacitor",PassiveDescription="Your gun and Lightning Ball build <style=cIsUtility>Static</style> on enemies. At 10 stacks the target <style=cIsDamage>discharges for 300% damage</style>, arcing to 2 nearby enemies, and everything hit is <style=cIsUtility>stunned</style> for 1s.",
                PassiveIcon="panorama/images/items/weapon/tesla_bullets_psd.vtex",DamageHealBack=0f,DamageHealBackTime=0f,DebuffResist=0f,
                Lore="Deadlock's lightning caster. He throws Lightning Balls, plants Static Charges that stun and rises into a Storm Cloud that shocks everything below.",
                AirDodges=0f,DodgeDistance=0f,DodgeTime=0f,DodgePct=0f,ReadSeconds=8f,
                VertexColorMaterials=new string[]{"none"},TintMaterials=new string[]{"none"},TintColor="none",TintGloss=0f,
                FloatFallSpeed=0f,FloatHold=0f,FloatAirControl=0f,FloatMoveSpeedMult=0f,LocalOnly=false,
                PassiveBuff="none",HitsPerStack=0f,PassiveBelowPct=0f
            },
            new HeroRow
            {
                Id="infernus",DisplayName="Infernus",DeadlockKey="hero_inferno",
                Vmdl="models/heroes_wip/inferno/inferno.vmdl",
                MeshInclude=new string[]{"inferno","flame_hair","flask_on_hip","hat","inferno_flames"},
                SplitMeshes=new string[]{"none"},
                ImageSmall="panorama/images/heroes/inferno_sm_psd.vtex",
                ImageCard="panorama/images/heroes/inferno_card_psd.vtex",
                Soundevents="soundevents/hero/inferno.vsndevts",
                SourceHeight=2.505f,HeightScale=1.038f,ModelScale=1f,WidthScale=1.05f,
                CapsuleFrom="none",CameraFrom="none",CameraScale=1f,CameraRight=0f,
                InteractRange=1f,ImmuneToForce=false,NoFallDamage=false,AirJumpMult=1f,
                LandShake=2f,VoiceGain=1f,GooMaterials=new string[]{"none"},GlassMaterials=new string[]{"none"},
                RiderBone="none",PrimaryColor="#F2762E",SortPosition=100.4f,
                RoR2Analog="EngiBody",Subtitle="The Burning Man",
                PassiveName="Afterburn",PassiveDescription="Gun hits build <style=cIsDamage>Afterburn</style>. At 12 stacks the target <style=cIsDamage>burns</style> for 100% damage per second for 3s.",
                PassiveIcon="panorama/images/hud/abilities/inferno_deflect_psd.vtex",DamageHealBack=0f,DamageHealBackTime=0f,DebuffResist=0f,
                Lore="Deadlock's arsonist. His bullets build Afterburn, Napalm's flask splashes a crowd with fire, Flame Dash leaves fire behind him and Concussive Combustion levels the room.",
                AirDodges=0f,DodgeDistance=0f,DodgeTime=0f,DodgePct=0f,ReadSeconds=6f,
                VertexColorMaterials=new string[]{"none"},TintMaterials=new string[]{"none"},TintColor="none",TintGloss=0f,
                FloatFallSpeed=0f,FloatHold=0f,FloatAirControl=0f,FloatMoveSpeedMult=0f,LocalOnly=false,
                PassiveBuff="none",HitsPerStack=0f,PassiveBelowPct=0f
            },
            new HeroRow
            {
                Id="mokrill",DisplayName="Mo & Krill",DeadlockKey="hero_krill",
                Vmdl="models/heroes_staging/digger/digger.vmdl",
                MeshInclude=new string[]{"body","rider","hat"},
                SplitMeshes=new string[]{"none"},
                ImageSmall="panorama/images/heroes/digger_sm_psd.vtex",
                ImageCard="panorama/images/heroes/digger_card_psd.vtex",
                Soundevents="soundevents/hero/krill.vsndevts",
                SourceHeight=2.319f,HeightScale=1.213f,ModelScale=1.2622f,WidthScale=1.55f,
                CapsuleFrom="ToolbotBody",CameraFrom="ToolbotBody",CameraScale=1.15f,CameraRight=1.2f,
                InteractRange=1.6f,ImmuneToForce=true,NoFallDamage=false,AirJumpMult=1f,
                LandShake=2f,VoiceGain=1f,GooMaterials=new string[]{"none"},GlassMaterials=new string[]{"none"},
                RiderBone="rider_pelvis",PrimaryColor="#684B85",SortPosition=100.5f,
                RoR2Analog="ToolbotBody",Subtitle="The Tunnel Rats",
                PassiveName="Heavyweight",PassiveDescription=@"Mo is <style=cIsUtility>too heavy to be knocked back</style>, pushed or pulled by monsters. Krill rides on Mo and fires the <style=cIsDamage>Yellow Canary</style>. <style=cIsHealing>Every kill gives +2 max health</style> (+20 for a boss), up to +200. Max health only: a kill does not heal. Back to base at the start of every stage.",
                PassiveIcon="panorama/images/items/vitality/unstoppable_psd.vtex",DamageHealBack=0f,DamageHealBackTime=0f,DebuffResist=0f,
                Lore="Deadlock's tunnel rats: Mo, the giant mole who digs, and Krill, who rides him and does the shooting and the talking. Sand Blast stops monsters fighting back, Burrow carries Mo under the ground, Dust Devil drags a whole pack around him and Tag Team throws Krill from enemy to enemy.",
                AirDodges=0f,DodgeDistance=0f,DodgeTime=0f,DodgePct=0f,ReadSeconds=6f,
                VertexColorMaterials=new string[]{"none"},TintMaterials=new string[]{"none"},TintColor="none",TintGloss=0f,
                FloatFallSpeed=0f,FloatHold=0f,FloatAirControl=0f,FloatMoveSpeedMult=0f,LocalOnly=false,
                PassiveBuff="none",HitsPerStack=0f,PassiveBelowPct=0f
            },
            new HeroRow
            {
                Id="viscous",DisplayName="Viscous",DeadlockKey="hero_viscous",
                Vmdl="models/heroes_staging/viscous/viscous.vmdl",
                MeshInclude=new string[]{"body","gun"},
                SplitMeshes=new string[]{"none"},
                ImageSmall="panorama/images/heroes/viscous_sm_psd.vtex",
                ImageCard="panorama/images/heroes/viscous_card_psd.vtex",
                Soundevents="soundevents/hero/viscous.vsndevts",
                SourceHeight=2.444f,HeightScale=1.013f,ModelScale=1f,WidthScale=1.1f,
                CapsuleFrom="none",CameraFrom="none",CameraScale=1f,CameraRight=0f,
                InteractRange=1f,ImmuneToForce=false,NoFallDamage=true,AirJumpMult=1f,
                LandShake=0.2f,VoiceGain=1.2f,GooMaterials=new string[]{"viscous_head"},GlassMaterials=new string[]{"viscous_glass"},
                RiderBone="none",PrimaryColor="#4FB83A",SortPosition=100.6f,
                RoR2Analog="TreebotBody",Subtitle="The Goo",
                PassiveName="Gooey",PassiveDescription=@"Every goo hit stacks <style=cIsUtility>Gooed</style>: -8% movement and attack speed per stack, up to 5 (-40%; bosses half). <style=cIsUtility>Goo puddles</style> (Splatter, The Cube and Puddle Punch) last 3s, then shrink away over 5s. Each puddle holds <style=cIsDamage>20 rounds</style>: while you stand in it, it keeps your gun's magazine topped up, no reload needed, until its 20 are used up; hop to a fresh puddle for more. You and your allies move 30% faster on goo puddles. Viscous jumps a third higher and never takes fall damage.",
                PassiveIcon="panorama/images/hud/abilities/viscous/viscous_goo_puddle_psd.vtex",DamageHealBack=0f,DamageHealBackTime=0f,DebuffResist=0f,
                Lore="Deadlock's psychic sea anemone in a suit of goo. Everything his goo touches gets Gooed and slows down: the blobs from his gun, Splatter's puddles, the Cube's tar tethers and the fist of Puddle Punch. Goo Ball turns whoever holds it into a huge rolling ball of goo.",
                AirDodges=0f,DodgeDistance=0f,DodgeTime=0f,DodgePct=0f,ReadSeconds=5f,
                VertexColorMaterials=new string[]{"none"},TintMaterials=new string[]{"none"},TintColor="none",TintGloss=0f,
                FloatFallSpeed=0f,FloatHold=0f,FloatAirControl=0f,FloatMoveSpeedMult=0f,LocalOnly=false,
                PassiveBuff="none",HitsPerStack=0f,PassiveBelowPct=0f
            },
            new HeroRow
            {
                Id="ratking",DisplayName="Rat King",DeadlockKey="hero_ratking",
                Vmdl="models/heroes_wip/ratking/ratking.vmdl",
                MeshInclude=new string[]{"ratking_model","ratking_weapon_model","ratking_banner_model","ammo_full","ammo_18","ammo_17","ammo_16","ammo_15","ammo_14","ammo_13","ammo_12","ammo_11","ammo_10","ammo_09","ammo_08","ammo_07","ammo_06","ammo_05","ammo_04","ammo_03","ammo_02","ammo_01"},
                SplitMeshes=new string[]{"ammo_full","ammo_18","ammo_17","ammo_16","ammo_15","ammo_14","ammo_13","ammo_12","ammo_11","ammo_10","ammo_09","ammo_08","ammo_07","ammo_06","ammo_05","ammo_04","ammo_03","ammo_02","ammo_01"},
                ImageSmall="panorama/images/heroes/ratking_sm_psd.vtex",
                ImageCard="panorama/images/heroes/ratking_card_psd.vtex",
                Soundevents="soundevents/hero/ratking.vsndevts",
                SourceHeight=3.003f,HeightScale=1.245f,ModelScale=1f,WidthScale=1.2f,
                CapsuleFrom="none",CameraFrom="none",CameraScale=1f,CameraRight=0f,
                InteractRange=1f,ImmuneToForce=false,NoFallDamage=false,AirJumpMult=1.3f,
                LandShake=1f,VoiceGain=1f,GooMaterials=new string[]{"none"},GlassMaterials=new string[]{"none"},
                RiderBone="none",PrimaryColor="#C9A227",SortPosition=100.7f,
                RoR2Analog="CaptainBody",Subtitle="The Sewer Sovereign",
                PassiveName="King's Leap",PassiveDescription="Rat King can <style=cIsUtility>double jump</style>, and the second jump goes <style=cIsUtility>30% higher</style>: a tucked spin with his cape swept up behind him.",
                PassiveIcon="panorama/images/hud/abilities/ratking/ratking_flag_psd.vtex",DamageHealBack=0f,DamageHealBackTime=0f,DebuffResist=0f,
                Lore="Deadlock's king of the sewers, a giant rat in a cape with a belt-fed spreadshot and an army of rats. The Scrap Grenade blasts three times, hopping toward the nearest monster between blasts; Royal Pestments circles him with biting rats; Rule, Ratannia! leaps in and plants his banner; Rat Swarm sends fifty rats to latch on and bite.",
                AirDodges=0f,DodgeDistance=0f,DodgeTime=0f,DodgePct=0f,ReadSeconds=26f,
                VertexColorMaterials=new string[]{"none"},TintMaterials=new string[]{"none"},TintColor="none",TintGloss=0f,
                FloatFallSpeed=0f,FloatHold=0f,FloatAirControl=0f,FloatMoveSpeedMult=0f,LocalOnly=false,
                PassiveBuff="none",HitsPerStack=0f,PassiveBelowPct=0f
            },
            new HeroRow
            {
                Id="billy",DisplayName="Billy",DeadlockKey="hero_punkgoat",
                Vmdl="models/heroes_wip/punkgoat/punkgoat.vmdl",
                MeshInclude=new string[]{"punkgoat_model","weapon"},
                SplitMeshes=new string[]{"none"},
                ImageSmall="panorama/images/heroes/punkgoat_sm_psd.vtex",
                ImageCard="panorama/images/heroes/punkgoat_card_psd.vtex",
                Soundevents="soundevents/hero/punkgoat.vsndevts",
                SourceHeight=2.69f,HeightScale=1.115f,ModelScale=1f,WidthScale=1.1f,
                CapsuleFrom="none",CameraFrom="none",CameraScale=1f,CameraRight=0f,
                InteractRange=1f,ImmuneToForce=false,NoFallDamage=true,AirJumpMult=1f,
                LandShake=1f,VoiceGain=1f,GooMaterials=new string[]{"none"},GlassMaterials=new string[]{"none"},
                RiderBone="none",PrimaryColor="#A43C87",SortPosition=100.8f,
                RoR2Analog="MercBody",Subtitle="The Punk Goat",
                PassiveName="G.O.A.T.",PassiveDescription=@"Billy has <style=cIsUtility>one jump</style>. Press jump again in the air to <style=cIsUtility>dodge 8m</style> along your keys (or at the crosshair with none held), goring everything you pass through for <style=cIsDamage>300% damage</style>. <style=cIsUtility>Two dodges</style> per trip in the air; landing or Rising Ram gives them back. Billy <style=cIsUtility>never takes fall damage</style>.",
                PassiveIcon="panorama/images/hud/abilities/punkgoat/punkgoat_capricious_psd.vtex",DamageHealBack=0f,DamageHealBackTime=0f,DebuffResist=0f,
                Lore="Deadlock's punk goat, a brawler with a spiked bat in one hand and his machine gun Biquette in the other. Rising Ram rams a pack into the air and takes him up with them; up there his bat locks on and hits twice as hard, and Bashdown slams everyone back into the floor. Chain Gang chains everything in sight, hauls it up and drives it into the ground.",
                AirDodges=2f,DodgeDistance=8f,DodgeTime=0.3f,DodgePct=300f,ReadSeconds=15f,
                VertexColorMaterials=new string[]{"none"},TintMaterials=new string[]{"none"},TintColor="none",TintGloss=0f,
                FloatFallSpeed=0f,FloatHold=0f,FloatAirControl=0f,FloatMoveSpeedMult=0f,LocalOnly=false,
                PassiveBuff="none",HitsPerStack=0f,PassiveBelowPct=0f
            },
            new HeroRow
            {
                Id="wraith",DisplayName="Wraith",DeadlockKey="hero_wraith",
                Vmdl="models/heroes_wip/wraith/wraith.vmdl",
                MeshInclude=new string[]{"wraith_model","arms","gun_model"},
                SplitMeshes=new string[]{"none"},
                ImageSmall="panorama/images/heroes/wraith_sm_psd.vtex",
                ImageCard="panorama/images/heroes/wraith_card_psd.vtex",
                Soundevents="soundevents/hero/wraith.vsndevts",
                SourceHeight=2.373f,HeightScale=0.983f,ModelScale=1f,WidthScale=1f,
                CapsuleFrom="none",CameraFrom="none",CameraScale=1f,CameraRight=0f,
                InteractRange=1f,ImmuneToForce=false,NoFallDamage=false,AirJumpMult=1f,
                LandShake=1f,VoiceGain=1f,GooMaterials=new string[]{"none"},GlassMaterials=new string[]{"none"},
                RiderBone="none",PrimaryColor="#8E4FD8",SortPosition=100.9f,
                RoR2Analog="Bandit2Body",Subtitle="The Card Shark",
                PassiveName="none",PassiveDescription="none",PassiveIcon="none",DamageHealBack=0f,DamageHealBackTime=0f,DebuffResist=0f,
                Lore="Deadlock's fast-talking gambler, a telekinetic with a tommy gun. Card Trick throws a homing card that bleeds, crits, stuns or burns; Project Mind marks a spot in purple smoke and puts her there; Full Auto reloads and lets The Rake rip; Telekinesis lifts everything around her and throws it where she looks.",
                AirDodges=0f,DodgeDistance=0f,DodgeTime=0f,DodgePct=0f,ReadSeconds=17f,
                VertexColorMaterials=new string[]{"wraith_head"},TintMaterials=new string[]{"none"},TintColor="none",TintGloss=0f,
                FloatFallSpeed=0f,FloatHold=0f,FloatAirControl=0f,FloatMoveSpeedMult=0f,LocalOnly=false,
                PassiveBuff="none",HitsPerStack=0f,PassiveBelowPct=0f
            },
            new HeroRow
            {
                Id="mina",DisplayName="Mina",DeadlockKey="hero_vampirebat",
                Vmdl="models/heroes_wip/vampirebat/vampirebat.vmdl",
                MeshInclude=new string[]{"body","head","umbrella"},
                SplitMeshes=new string[]{"none"},
                ImageSmall="panorama/images/heroes/vampirebat_sm_psd.vtex",
                ImageCard="panorama/images/heroes/vampirebat_card_psd.vtex",
                Soundevents="soundevents/hero/vampirebat.vsndevts",
                SourceHeight=2.390f,HeightScale=0.990f,ModelScale=1f,WidthScale=1f,
                CapsuleFrom="none",CameraFrom="none",CameraScale=1f,CameraRight=0f,
                InteractRange=1f,ImmuneToForce=false,NoFallDamage=false,AirJumpMult=1f,
                LandShake=0f,VoiceGain=1f,GooMaterials=new string[]{"none"},GlassMaterials=new string[]{"none"},
                RiderBone="none",PrimaryColor="#C21A3A",SortPosition=101f,
                RoR2Analog="HuntressBody",Subtitle="The Vampire Socialite",
                PassiveName="Love Bites",PassiveDescription="Every New Money bullet that hits leaves a <style=cIsDamage>Love Bite</style> on that enemy (they fade 6s after your last hit). Every <style=cIsUtility>5</style> on one enemy: <style=cIsUtility>+1 jump</style> (2 at most, 1 per trip in the air); every <style=cIsUtility>10</style>: Rake <style=cIsUtility>3s</style> sooner; every <style=cIsUtility>20</style>: Nox Nostra <style=cIsUtility>10s</style> sooner. <style=cIsUtility>Umbrella:</style> hold Jump in the air to float down under your umbrella (no fall damage).",
                PassiveIcon="panorama/images/hud/abilities/vampirebat/vampirebat_love_bites_psd.vtex",DamageHealBack=0f,DamageHealBackTime=0f,DebuffResist=0f,
                Lore="Deadlock's vampire socialite, a hit-and-run duellist with a pistol and a parasol. New Money's bullets leave Love Bites that buy her extra jumps and faster moves; Rake sweeps her umbrella through everything in front and drinks a little from each; Sanguine Retreat scatters her into bats and puts her back together where she looks; Nox Nostra lifts her into the sky to drop a swarm of bats on the ground below; Mist Form turns whoever holds it into a flock of furious bats.",
                AirDodges=0f,DodgeDistance=0f,DodgeTime=0f,DodgePct=0f,ReadSeconds=17f,
                VertexColorMaterials=new string[]{"none"},TintMaterials=new string[]{"none"},TintColor="none",TintGloss=0f,
                FloatFallSpeed=2.5f,FloatHold=0f,FloatAirControl=0.8f,FloatMoveSpeedMult=1.5f,LocalOnly=false,
                PassiveBuff="none",HitsPerStack=0f,PassiveBelowPct=0f
            },
            new HeroRow
            {
                Id="pocket",DisplayName="Pocket",DeadlockKey="hero_synth",
                Vmdl="models/heroes_wip/pocket/pocket.vmdl",
                MeshInclude=new string[]{"pocket","coat_scarf","gun","briefcase"},
                SplitMeshes=new string[]{"none"},
                ImageSmall="panorama/images/heroes/synth_sm_psd.vtex",
                ImageCard="panorama/images/heroes/synth_card_psd.vtex",
                Soundevents="soundevents/hero/pocket.vsndevts",
                SourceHeight=2.380f,HeightScale=0.986f,ModelScale=1f,WidthScale=1f,
                CapsuleFrom="none",CameraFrom="none",CameraScale=1f,CameraRight=0f,
                InteractRange=1f,ImmuneToForce=false,NoFallDamage=false,AirJumpMult=1f,
                LandShake=0f,VoiceGain=1f,GooMaterials=new string[]{"none"},GlassMaterials=new string[]{"none"},
                RiderBone="none",PrimaryColor="#7A4FD0",SortPosition=101.1f,
                RoR2Analog="Bandit2Body",Subtitle="The Elusive Trickster",
                PassiveName="Unpredictable",PassiveDescription="Pocket has <style=cIsUtility>one jump</style>. Press jump again in the air to <style=cIsUtility>air dash 7m</style> along your keys (or at the crosshair with none held), once per trip in the air. Dashing never stops Barrage. Hiding in the <style=cIsUtility>Enchanter's Satchel</style> finishes a reload at once.",
                PassiveIcon="panorama/images/hud/abilities/synth/synth_grasp_psd.vtex",DamageHealBack=0f,DamageHealBackTime=0f,DebuffResist=0f,
                Lore="Deadlock's elusive trickster, a magician with a shotgun and a briefcase full of spirits. The Black Sheep blasts a hexagon of pellets; Barrage opens the briefcase and rains stunning purple bursts that make every hit hurt more; Flying Cloak sends a living cloak through the enemy line and puts him where it is; the Enchanter's Satchel hides him in his suitcase to drink the life of everything near it before he bursts out; Frog Form turns whoever holds it into a giant, ever-hopping frog.",
                AirDodges=1f,DodgeDistance=7f,DodgeTime=0.25f,DodgePct=0f,ReadSeconds=17f,
                VertexColorMaterials=new string[]{"pocket_hair"},TintMaterials=new string[]{"pocket_hair"},TintColor="#2A2522",TintGloss=0.55f,
                FloatFallSpeed=0f,FloatHold=0f,FloatAirControl=0f,FloatMoveSpeedMult=0f,LocalOnly=false,
                PassiveBuff="none",HitsPerStack=0f,PassiveBelowPct=0f
            },
            new HeroRow
            {
                Id="victor",DisplayName="Victor",DeadlockKey="hero_frank",
                Vmdl="models/heroes_wip/frank/frank.vmdl",
                MeshInclude=new string[]{"frank","weapon"},
                SplitMeshes=new string[]{"none"},
                ImageSmall="panorama/images/heroes/frank_sm_psd.vtex",
                ImageCard="panorama/images/heroes/frank_card_psd.vtex",
                Soundevents="soundevents/hero/frank.vsndevts",
                SourceHeight=2.413f,HeightScale=1f,ModelScale=1f,WidthScale=1f,
                CapsuleFrom="none",CameraFrom="none",CameraScale=1f,CameraRight=0f,
                InteractRange=1f,ImmuneToForce=false,NoFallDamage=false,AirJumpMult=1f,
                LandShake=0.4f,VoiceGain=1f,GooMaterials=new string[]{"none"},GlassMaterials=new string[]{"none"},
                RiderBone="none",PrimaryColor="#B8306A",SortPosition=101.2f,
                RoR2Analog="TreebotBody",Subtitle="The Pain-Powered Bruiser",
                PassiveName="Pain",PassiveDescription="Every hit you take from an enemy adds a <style=cIsDamage>Pain</style> stack, up to <style=cIsDamage>10</style>; each gives <style=cIsDamage>+12% attack speed</style> (added like Soldier's Syringe) for as long as he has it. <style=cIsUtility>One stack fades every 10s</style>. Pain Battery spends it; Aura of Suffering grows with it.",
                PassiveIcon="panorama/images/hud/abilities/frank/frank_pain_battery_psd.vtex",DamageHealBack=0f,DamageHealBackTime=0f,DebuffResist=0f,
                Lore="A stitched-together brute run on a faulty heart and stored pain. Every blow he takes winds him up: heavier punches, a faster-spinning Memento Mori, a wider Aura of Suffering, and charge for the Pain Battery in his barbed-wire arm.",
                AirDodges=0f,DodgeDistance=7f,DodgeTime=0.25f,DodgePct=0f,ReadSeconds=17f,
                VertexColorMaterials=new string[]{"none"},TintMaterials=new string[]{"none"},TintColor="#FFFFFF",TintGloss=0f,
                FloatFallSpeed=0f,FloatHold=0f,FloatAirControl=0f,FloatMoveSpeedMult=0f,LocalOnly=true,
                PassiveBuff="pain",HitsPerStack=1f,PassiveBelowPct=0f
            },
            new HeroRow
            {
                Id="paige",DisplayName="Paige",DeadlockKey="hero_bookworm",
                Vmdl="models/heroes_wip/bookworm/bookworm.vmdl",
                MeshInclude=new string[]{"bookworm","head"},
                SplitMeshes=new string[]{"none"},
                ImageSmall="panorama/images/heroes/bookworm_sm_psd.vtex",
                ImageCard="panorama/images/heroes/bookworm_card_psd.vtex",
                Soundevents="soundevents/hero/bookworm.vsndevts",
                SourceHeight=2.298f,HeightScale=0.952f,ModelScale=1f,WidthScale=1f,
                CapsuleFrom="none",CameraFrom="none",CameraScale=1f,CameraRight=0f,
                InteractRange=1f,ImmuneToForce=false,NoFallDamage=false,AirJumpMult=1f,
                LandShake=0.4f,VoiceGain=1f,GooMaterials=new string[]{"none"},GlassMaterials=new string[]{"none"},
                RiderBone="none",PrimaryColor="#62F59B",SortPosition=101.3f,
                RoR2Analog="EngiBody",Subtitle="The Bibliomancer",
                PassiveName="Plot Armor",PassiveDescription="While below <style=cIsHealth>40% health</style>, Paige deals <style=cIsDamage>+25% damage</style>: the story never lets its heroine fall quietly.",
                PassiveIcon="panorama/images/hud/abilities/bookworm/bookworm_defendandfight_psd.vtex",DamageHealBack=0f,DamageHealBackTime=0f,DebuffResist=0f,
                Lore="A spiritual bibliomancer who reads her allies a happier ending. The spirits on her pages answer when she reads aloud: a wyvern that breathes ghost fire, a sword pulled from its stone, and a cavalry of green knights.",
                AirDodges=0f,DodgeDistance=7f,DodgeTime=0.25f,DodgePct=0f,ReadSeconds=17f,
                VertexColorMaterials=new string[]{"none"},TintMaterials=new string[]{"none"},TintColor="#FFFFFF",TintGloss=0f,
                FloatFallSpeed=0f,FloatHold=0f,FloatAirControl=0f,FloatMoveSpeedMult=0f,LocalOnly=true,
                PassiveBuff="paige_plot_armor",HitsPerStack=0f,PassiveBelowPct=40f
            },
            new HeroRow
            {
                Id="baba",DisplayName="Baba",DeadlockKey="hero_baba",
                Vmdl="models/heroes_wip/baba/baba.vmdl",
                MeshInclude=new string[]{"base_model","baba_collar_model","baba_pidge_folded_model","baba_teabag_outside_model","baba_teapot_model"},
                SplitMeshes=new string[]{"none"},
                ImageSmall="panorama/images/heroes/baba_sm_psd.vtex",
                ImageCard="panorama/images/heroes/baba_card_psd.vtex",
                Soundevents="soundevents/hero/baba.vsndevts",
                SourceHeight=2.600f,HeightScale=1.077f,ModelScale=1f,WidthScale=1f,
                CapsuleFrom="none",CameraFrom="none",CameraScale=1f,CameraRight=0f,
                InteractRange=1f,ImmuneToForce=false,NoFallDamage=false,AirJumpMult=1f,
                LandShake=0.5f,VoiceGain=1f,GooMaterials=new string[]{"none"},GlassMaterials=new string[]{"none"},
                RiderBone="none",PrimaryColor="#9740F4",SortPosition=101.4f,
                RoR2Analog="MercBody",Subtitle="The Bench Witch",
                PassiveName="Hex",PassiveDescription="Every enemy <style=cIsUtility>Threadsap</style> sweeps gives Baba a <style=cIsUtility>Hex</style> (up to 5; one fades every 5s). Her next <style=cIsDamage>Long Leg Stomp</style> or <style=cIsDamage>Baba's Brew</style> spends them all to grow: <style=cIsUtility>+5 / 10 / 20 / 35 / 50m</style> radius for 1-5 Hex.",
                PassiveIcon="panorama/images/hud/abilities/baba/pigeon_hex_psd.vtex",DamageHealBack=0f,DamageHealBackTime=0f,DebuffResist=0f,
                Lore="A hexing grandmother who rides a bench that walks on long legs. She threads her needle through her enemies, brews a curse for every occasion, and when she scatters her breadcrumbs, the pigeons come.",
                AirDodges=0f,DodgeDistance=7f,DodgeTime=0.25f,DodgePct=0f,ReadSeconds=17f,
                VertexColorMaterials=new string[]{"none"},TintMaterials=new string[]{"none"},TintColor="#FFFFFF",TintGloss=0f,
                FloatFallSpeed=0f,FloatHold=0f,FloatAirControl=0f,FloatMoveSpeedMult=0f,LocalOnly=true,
                PassiveBuff="baba_hex",HitsPerStack=0f,PassiveBelowPct=0f
            },
        };
    }
}
