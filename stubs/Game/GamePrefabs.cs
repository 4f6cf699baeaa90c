// Stand-in for the game's prefab data: the player, the items (with recipes), crafting and cooking stations, a crop and
// its pickable, creatures, projectiles, area effects, spawn abilities, visual effects and status effects that the
// plug-in looks up by name. All values are our own, made up for the stand-in world. Build() makes the prefabs once
// under an inactive holder; Fill(ObjectDB) and Fill(ZNetScene) register them (the host calls these at its start).
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using ItemData = ItemDrop.ItemData;
using Object = UnityEngine.Object;

/// <summary>
/// Build runs once, guarded by the holder, and its order carries the name lookups. Status effects,
/// creatures, projectiles, stations and effect objects come first, because item rows name
/// projectiles and spawn prefabs and recipes name stations. Recipes are added in a second pass over
/// the rows, so a recipe may use an item listed later; piece costs follow once every item exists,
/// and the player comes last for its unarmed weapon. Prefab records each object by name and in a
/// networked or local list, which the two Fill methods add, skipping objects already present. The
/// holder is inactive, so prefab components do not run Awake until an instance is made. Item sends
/// any unrecognised property key to the damage fields, and a key that is no damage type throws.
/// </summary>
public static class GamePrefabs
{
    /// <summary>
    /// One item a row: "Name|ItemType|properties|recipe". Properties are key=value, "a/b" being base/per level:
    /// skill, anim, stack, w (weight), q (max quality), dur (max durability/per level), damage types (blunt,
    /// slash, pierce, chop, pickaxe, fire, frost, lightning, poison, spirit), armor, block, parry (timed block
    /// bonus), regen (eitr regen modifier), food (health/stamina/eitr/burn seconds/regen), stam and eitr
    /// (attack costs), force, draw (bow draw seconds/draw stamina drain per second), atk (attack animation), chain (its chain levels), sec (secondary attack animation), proj (attack projectile),
    /// spawn (spawn on attack trigger), ammo (ammo type), orb (an attach/core mesh). The recipe is
    /// "station:level:amount" then "Resource:amount:perLevel" entries.
    /// </summary>
    private static readonly string[] ItemRows =
    {
        // Materials
        "Wood|Material|stack=50 w=2|", "FineWood|Material|stack=50 w=2|", "ElderBark|Material|stack=50 w=2|",
        "YggdrasilWood|Material|stack=50 w=2|", "Stone|Material|stack=50 w=2|", "Flint|Material|stack=50 w=1|",
        "Resin|Material|stack=50 w=0.3|", "Feathers|Material|stack=100 w=0.1|", "LeatherScraps|Material|stack=50 w=0.5|",
        "DeerHide|Material|stack=50 w=1|", "TrollHide|Material|stack=50 w=2|", "WolfPelt|Material|stack=50 w=1|",
        "LoxPelt|Material|stack=50 w=2|", "BjornHide|Material|stack=50 w=1|", "ScaleHide|Material|stack=50 w=1|", "BoneFragments|Material|stack=50 w=0.5|",
        "Coal|Material|stack=50 w=2|", "Copper|Material|stack=30 w=1|", "Bronze|Material|stack=30 w=1|",
        "Iron|Material|stack=30 w=1|", "Silver|Material|stack=30 w=1|", "BlackMetal|Material|stack=30 w=1|",
        "FlametalNew|Material|stack=30 w=1|", "Chain|Material|stack=50 w=2|", "Crystal|Material|stack=50 w=0.5|",
        "Obsidian|Material|stack=50 w=1|", "WolfFang|Material|stack=50 w=0.5|", "FreezeGland|Material|stack=50 w=0.5|",
        "Chitin|Material|stack=50 w=0.5|", "SerpentScale|Material|stack=50 w=0.5|", "Carapace|Material|stack=50 w=0.5|",
        "Eitr|Material|stack=50 w=0.5 orb=1|", "Sap|Material|stack=50 w=0.5|", "Needle|Material|stack=50 w=0.1|",
        "LinenThread|Material|stack=50 w=0.2|", "Flax|Material|stack=50 w=0.5|", "Barley|Material|stack=50 w=0.5|",
        "Guck|Material|stack=50 w=0.5|", "Ooze|Material|stack=50 w=0.5|", "Root|Material|stack=50 w=0.5|",
        "Thistle|Material|stack=50 w=0.2|", "Dandelion|Material|stack=50 w=0.1|", "SurtlingCore|Material|stack=50 w=1 orb=1|",
        "GreydwarfEye|Material|stack=50 w=0.2|", "MoltenCore|Material|stack=20 w=2|", "CharredBone|Material|stack=50 w=0.5|",
        "Tar|Material|stack=50 w=1|", "GemstoneRed|Material|stack=50 w=0.5|", "Carrot|Material|stack=50 w=0.3|",
        "Turnip|Material|stack=50 w=0.3|", "SerpentMeat|Material|stack=20 w=1|",
        // Raw food
        "Honey|Consumable|stack=50 w=0.2 food=8/35/0/900/1|", "Blueberries|Consumable|stack=50 w=0.1 food=8/25/0/600/1|",
        "Raspberry|Consumable|stack=50 w=0.1 food=7/20/0/600/1|", "Cloudberry|Consumable|stack=50 w=0.1 food=13/40/0/900/1|",
        "Mushroom|Consumable|stack=50 w=0.1 food=15/15/0/900/1|", "MushroomYellow|Consumable|stack=50 w=0.1 food=10/30/0/600/1|",
        "MushroomMagecap|Consumable|stack=50 w=0.1 food=25/25/25/900/1|", "SerpentMeatCooked|Consumable|stack=20 w=1 food=40/13/0/2000/3|",
        // Trophies
        "TrophyDraugr|Trophy|stack=20 w=2|", "TrophyFrostTroll|Trophy|stack=20 w=2|", "TrophyGreydwarf|Trophy|stack=20 w=2|",
        "TrophySerpent|Trophy|stack=20 w=2|", "TrophySkeleton|Trophy|stack=20 w=2|",
        // Arrows
        "ArrowWood|Ammo|stack=100 w=0.1 ammo=arrow pierce=22 proj=arrow_projectile|piece_workbench:1:20 Wood:8",
        "ArrowFlint|Ammo|stack=100 w=0.1 ammo=arrow pierce=27 proj=arrow_projectile|piece_workbench:1:20 Wood:8 Flint:2",
        "ArrowFire|Ammo|stack=100 w=0.1 ammo=arrow pierce=11 fire=22 proj=arrow_projectile|piece_workbench:1:20 Wood:8 Resin:8 Feathers:2",
        "ArrowFrost|Ammo|stack=100 w=0.1 ammo=arrow pierce=26 frost=52 proj=arrow_projectile|forge:2:20 Wood:8 FreezeGland:1 Obsidian:4 Feathers:2",
        "ArrowPoison|Ammo|stack=100 w=0.1 ammo=arrow pierce=26 poison=52 proj=arrow_projectile|forge:2:20 Wood:8 Ooze:2 Obsidian:4 Feathers:2",
        "ArrowIron|Ammo|stack=100 w=0.1 ammo=arrow pierce=42 proj=arrow_projectile|forge:1:20 Wood:8 Iron:1 Feathers:2",
        // One-handed weapons
        "PlayerUnarmed|OneHandedWeapon|skill=Unarmed anim=Unarmed blunt=8 stam=4 force=20 atk=punch sec=punch_secondary|",
        "KnifeFlint|OneHandedWeapon|skill=Knives anim=Knives q=3 w=0.5 dur=75/50 slash=10/2 pierce=10/2 stam=6 force=10 atk=knife sec=knife_secondary|piece_workbench:1:1 Wood:2:1 Flint:4:2 LeatherScraps:2:1",
        "KnifeSilver|OneHandedWeapon|skill=Knives anim=Knives q=4 w=0.5 dur=200/50 slash=25/3 pierce=25/3 spirit=10/5 stam=8 force=10 atk=knife sec=knife_secondary|forge:3:1 Silver:10:5 Wood:2:1 LeatherScraps:2:1",
        "KnifeBlackMetal|OneHandedWeapon|skill=Knives anim=Knives q=4 w=0.5 dur=200/50 slash=35/3 pierce=35/3 stam=8 force=10 atk=knife sec=knife_secondary|forge:4:1 BlackMetal:10:5 FineWood:4:2 LinenThread:5:3",
        "SwordBronze|OneHandedWeapon|skill=Swords anim=OneHanded q=4 w=0.8 dur=100/50 slash=35/6 stam=10 force=40 atk=swing_sword sec=sword_secondary|forge:1:1 Bronze:8:4 Wood:2:1 LeatherScraps:2:1",
        "SwordIron|OneHandedWeapon|skill=Swords anim=OneHanded q=4 w=1 dur=200/50 slash=55/6 stam=12 force=40 atk=swing_sword sec=sword_secondary|forge:2:1 Iron:20:10 Wood:2:1 LeatherScraps:3:1",
        "SwordSilver|OneHandedWeapon|skill=Swords anim=OneHanded q=4 w=1 dur=200/50 slash=75/6 spirit=30/5 stam=14 force=40 atk=swing_sword sec=sword_secondary|forge:3:1 Silver:40:20 Wood:2:1 LeatherScraps:3:1",
        "SwordBlackmetal|OneHandedWeapon|skill=Swords anim=OneHanded q=4 w=1 dur=200/50 slash=95/6 stam=15 force=40 atk=swing_sword sec=sword_secondary|forge:4:1 BlackMetal:20:10 FineWood:4:2 LinenThread:5:2",
        "AxeFlint|OneHandedWeapon|skill=Axes anim=OneHanded q=3 w=1 dur=100/50 slash=15/3 chop=25/5 stam=8 force=30 atk=swing_axe|piece_workbench:2:1 Wood:4:2 Flint:6:3",
        "AxeIron|OneHandedWeapon|skill=Axes anim=OneHanded q=4 w=2 dur=175/50 slash=40/4 chop=40/5 stam=12 force=40 atk=swing_axe|forge:2:1 Iron:20:10 Wood:4:2 LeatherScraps:2:1",
        "AxeTwinBronze|OneHandedWeapon|skill=Axes anim=DualAxes q=4 w=2 dur=150/50 slash=30/4 chop=20/4 stam=10 force=30 atk=dual_axes chain=3|",
        "MaceBronze|OneHandedWeapon|skill=Clubs anim=OneHanded q=4 w=2 dur=100/50 blunt=35/6 stam=12 force=50 atk=swing_mace sec=mace_secondary|forge:1:1 Bronze:8:4 Wood:4:2 LeatherScraps:3:1",
        "MaceIron|OneHandedWeapon|skill=Clubs anim=OneHanded q=4 w=2 dur=200/50 blunt=55/6 stam=14 force=50 atk=swing_mace sec=mace_secondary|forge:2:1 Iron:20:10 Wood:4:2 LeatherScraps:3:1",
        "MaceSilver|OneHandedWeapon|skill=Clubs anim=OneHanded q=4 w=2 dur=200/50 blunt=75/6 frost=20/5 spirit=20/5 stam=14 force=50 atk=swing_mace sec=mace_secondary|forge:3:1 Silver:30:15 Wood:4:2 LeatherScraps:3:1",
        "SpearFlint|OneHandedWeapon|skill=Spears anim=OneHanded q=4 w=1.5 dur=100/50 pierce=20/4 stam=10 force=20 atk=spear_poke sec=spear_throw|piece_workbench:2:1 Wood:5:3 Flint:10:5 LeatherScraps:2:1",
        "SpearBronze|OneHandedWeapon|skill=Spears anim=OneHanded q=4 w=1.5 dur=150/50 pierce=35/6 stam=10 force=20 atk=spear_poke sec=spear_throw|forge:1:1 Bronze:6:3 Wood:5:3 LeatherScraps:2:1",
        "SpearWolfFang|OneHandedWeapon|skill=Spears anim=OneHanded q=4 w=1.5 dur=200/50 pierce=70/6 stam=12 force=20 atk=spear_poke sec=spear_throw|forge:3:1 FineWood:6:3 WolfFang:4:2 Silver:2:1",
        "SpearChitin|OneHandedWeapon|skill=Spears anim=OneHanded q=4 w=1.5 dur=150/50 pierce=55/6 stam=12 force=20 atk=spear_poke sec=spear_throw|piece_workbench:3:1 Wood:5:3 Chitin:10:5 LeatherScraps:2:1",
        "FistBjornClaw|TwoHandedWeapon|skill=Unarmed anim=Unarmed q=4 w=1 dur=150/50 blunt=30/4 slash=30/4 stam=6 force=30 atk=punch sec=punch_secondary|piece_workbench:3:1 BjornHide:10:5 BoneFragments:10:5 LeatherScraps:8:4",
        "Torch|Torch|skill=Clubs anim=Torch w=1 dur=20/0 blunt=4 fire=10 stam=5 atk=swing_torch|piece_workbench:1:1 Wood:1 Resin:2",
        "Hammer|Tool|skill=Clubs anim=OneHanded stack=1 w=2 dur=100/50 blunt=6 stam=5|piece_workbench:1:1 Wood:3 Stone:2",
        // Two-handed weapons
        "AtgeirBronze|TwoHandedWeapon|skill=Polearms anim=Atgeir q=4 w=2.5 dur=175/50 pierce=45/6 stam=15 force=40 atk=atgeir sec=atgeir_secondary|forge:1:1 Bronze:8:4 FineWood:10:5 LeatherScraps:3:1",
        "AtgeirIron|TwoHandedWeapon|skill=Polearms anim=Atgeir q=4 w=3 dur=200/50 pierce=65/6 stam=16 force=40 atk=atgeir sec=atgeir_secondary|forge:2:1 Iron:30:15 ElderBark:10:5 LeatherScraps:3:1",
        "Battleaxe|TwoHandedWeapon|skill=Axes anim=TwoHandedAxe q=4 w=3 dur=200/50 slash=60/5 chop=40/5 stam=18 force=60 atk=battleaxe sec=battleaxe_secondary|forge:2:1 Iron:30:15 ElderBark:4:2 LeatherScraps:3:1",
        "SledgeIron|TwoHandedWeapon|skill=Clubs anim=TwoHandedClub q=4 w=4 dur=200/50 blunt=70/6 stam=20 force=150 atk=sledge sec=sledge_secondary|forge:2:1 Iron:30:15 ElderBark:4:2 LeatherScraps:3:1",
        "SledgeStagbreaker|TwoHandedWeapon|skill=Clubs anim=TwoHandedClub q=4 w=4 dur=150/50 blunt=20/4 stam=16 force=100 atk=sledge sec=sledge_secondary|piece_workbench:1:1 Wood:10:5 BoneFragments:10:5 LeatherScraps:4:2",
        "PickaxeIron|TwoHandedWeapon|skill=Pickaxes anim=TwoHandedAxe q=4 w=2 dur=175/50 pickaxe=30/5 pierce=30/5 stam=8 force=30 tool=2 atk=pickaxe|forge:2:1 Iron:20:10 ElderBark:3:2",
        "PickaxeBlackMetal|TwoHandedWeapon|skill=Pickaxes anim=TwoHandedAxe q=4 w=2 dur=200/50 pickaxe=40/5 pierce=40/5 stam=8 force=30 tool=3 atk=pickaxe|blackforge:1:1 BlackMetal:20:10 FineWood:4:2",
        "THSwordWood|TwoHandedWeapon|skill=Swords anim=Greatsword q=4 w=2 dur=150/50 slash=20/4 stam=16 force=60 atk=greatsword sec=greatsword_secondary|piece_workbench:1:1 Wood:20:10 LeatherScraps:4:2",
        "THSwordKrom|TwoHandedWeapon|skill=Swords anim=Greatsword q=4 w=3 dur=250/50 slash=100/6 stam=20 force=60 atk=greatsword sec=greatsword_secondary|forge:4:1 Iron:35:15 FineWood:10:5 TrollHide:5:2",
        "THSwordSlayer|TwoHandedWeapon|skill=Swords anim=Greatsword q=4 w=3 dur=250/50 slash=125/6 stam=22 force=60 atk=greatsword sec=greatsword_secondary|blackforge:3:1 FlametalNew:35:15 YggdrasilWood:10:5 Needle:5:2",
        // Bows and crossbows
        "Bow|Bow|skill=Bows anim=Bow draw=1/10 q=4 w=0.8 dur=100/50 pierce=22/4 stam=0 ammo=arrow atk=bow_fire|piece_workbench:1:1 Wood:10:5 LeatherScraps:8:4",
        "BowFineWood|Bow|skill=Bows anim=Bow draw=1/10 q=4 w=1 dur=100/50 pierce=32/4 ammo=arrow atk=bow_fire|piece_workbench:2:1 FineWood:10:5 Feathers:5:3 LeatherScraps:4:2",
        "BowHuntsman|Bow|skill=Bows anim=Bow draw=1.2/12 q=4 w=1 dur=100/50 pierce=42/4 ammo=arrow atk=bow_fire|forge:2:1 FineWood:10:5 Iron:20:10 Feathers:10:5 DeerHide:2:1",
        "BowDraugrFang|Bow|skill=Bows anim=Bow draw=1.2/12 q=4 w=1 dur=150/50 pierce=47/4 poison=10/5 ammo=arrow atk=bow_fire|forge:3:1 FineWood:10:5 Silver:20:10 Guck:10:5",
        "CrossbowArbalest|Bow|skill=Crossbows anim=Crossbow q=4 w=2 dur=100/50 pierce=100/4 ammo=bolt atk=crossbow_fire|blackforge:1:1 Wood:10:5 Iron:8:4 Root:4:2",
        "CrossbowRipper|Bow|skill=Crossbows anim=Crossbow q=4 w=2 dur=150/50 pierce=140/4 ammo=bolt atk=crossbow_fire|blackforge:2:1 YggdrasilWood:10:5 BlackMetal:8:4 Root:4:2",
        // Staves
        "StaffFireball|TwoHandedWeapon|skill=ElementalMagic anim=Staves q=4 w=2 dur=100/50 fire=60/5 blunt=20/2 eitr=25 proj=staff_fireball_projectile atk=staff_fireball|piece_magetable:1:1 YggdrasilWood:20:10 Eitr:16:8 SurtlingCore:5:2",
        "StaffIceShards|TwoHandedWeapon|skill=ElementalMagic anim=Staves q=4 w=2 dur=100/50 frost=12/2 pierce=5/1 eitr=5 proj=staff_FrostOrbs_projectile atk=staff_rapidfire|piece_magetable:1:1 YggdrasilWood:20:10 Eitr:16:8 FreezeGland:10:5",
        "StaffGreenRoots|TwoHandedWeapon|skill=ElementalMagic anim=Staves q=4 w=2 dur=100/50 pierce=30/3 eitr=30 proj=staff_greenroots_projectile atk=staff_summon|piece_magetable:1:1 YggdrasilWood:20:10 Eitr:16:8 Root:10:5",
        "StaffClusterbomb|TwoHandedWeapon|skill=ElementalMagic anim=Staves q=4 w=2 dur=100/50 fire=40/4 blunt=40/4 eitr=35 proj=staff_clusterbombstaff_projectile atk=staff_fireball|piece_magetable:2:1 YggdrasilWood:20:10 Eitr:20:10 SurtlingCore:5:2",
        "StaffLightning|TwoHandedWeapon|skill=ElementalMagic anim=Staves q=4 w=2 dur=100/50 lightning=70/5 eitr=30 proj=staff_lightning_projectile atk=staff_lightning|piece_magetable:2:1 YggdrasilWood:20:10 Eitr:20:10 Crystal:10:5",
        "StaffShield|TwoHandedWeapon|skill=BloodMagic anim=Staves q=4 w=2 dur=100/50 eitr=40 proj=staff_shield_aoe atk=staff_shield|piece_magetable:1:1 YggdrasilWood:20:10 Eitr:16:8 TrollHide:4:2",
        "StaffRedTroll|TwoHandedWeapon|skill=BloodMagic anim=Staves q=4 w=2 dur=100/50 eitr=60 spawn=staff_redtroll_spawn atk=staff_summon|piece_magetable:2:1 YggdrasilWood:20:10 Eitr:20:10 TrophyFrostTroll:1:0",
        // Shields
        "ShieldWood|Shield|q=3 w=4 dur=100/50 block=10/5 parry=1.5|piece_workbench:1:1 Wood:10:5 Resin:4:2 LeatherScraps:4:2",
        "ShieldBronzeBuckler|Shield|q=3 w=3 dur=200/50 block=24/5 parry=2|forge:1:1 Bronze:8:4 Wood:4:2",
        "ShieldIronBuckler|Shield|q=3 w=3 dur=200/50 block=34/5 parry=2|forge:2:1 Iron:10:5 Wood:4:2",
        "ShieldIronTower|Shield|q=3 w=8 dur=250/50 block=52/5 parry=1|forge:2:1 Iron:15:5 FineWood:10:5",
        "ShieldBoneTower|Shield|q=3 w=8 dur=250/50 block=40/5 parry=1|piece_workbench:2:1 BoneFragments:10:5 FineWood:10:5",
        "ShieldSilver|Shield|q=3 w=5 dur=200/50 block=48/5 parry=1.5|forge:3:1 FineWood:10:5 Silver:8:4",
        "ShieldSerpentscale|Shield|q=3 w=6 dur=200/50 block=60/5 parry=1.5|forge:2:1 SerpentScale:8:4 FineWood:10:5 Iron:4:2",
        "ShieldBlackmetal|Shield|q=3 w=5 dur=250/50 block=60/5 parry=1.5|forge:4:1 BlackMetal:8:4 FineWood:10:5 Chain:5:2",
        "ShieldBlackmetalTower|Shield|q=3 w=10 dur=300/50 block=90/5 parry=1|forge:4:1 BlackMetal:15:5 FineWood:15:5 Chain:7:3",
        "ShieldCarapaceBuckler|Shield|q=3 w=4 dur=250/50 block=70/5 parry=1.5|blackforge:2:1 Carapace:12:6 ScaleHide:3:2 Eitr:6:3",
        "ShieldCarapace|Shield|q=3 w=8 dur=300/50 block=100/5 parry=1|blackforge:2:1 Carapace:16:8 FineWood:4:2 Eitr:6:3",
        "ShieldFlametal|Shield|q=3 w=5 dur=300/50 block=90/5 parry=1.5|blackforge:3:1 FlametalNew:8:4 YggdrasilWood:5:2 CharredBone:5:2",
        "ShieldFlametalTower|Shield|q=3 w=10 dur=350/50 block=120/5 parry=1|blackforge:3:1 FlametalNew:15:6 YggdrasilWood:10:5 CharredBone:5:2",
        // Armour, capes and utility
        "HelmetLeather|Helmet|q=4 w=1 dur=200/200 armor=2/2|piece_workbench:1:1 DeerHide:6:2 LeatherScraps:2:1",
        "HelmetMage|Helmet|q=4 w=1 dur=1000/200 armor=2/2 regen=0.1|piece_magetable:1:1 LinenThread:10:5 Eitr:5:3",
        "ArmorMageChest|Chest|q=4 w=5 dur=1000/200 armor=8/2 regen=0.2|piece_magetable:1:1 LinenThread:20:10 Eitr:10:5",
        "ArmorMageLegs|Legs|q=4 w=5 dur=1000/200 armor=8/2 regen=0.2|piece_magetable:1:1 LinenThread:15:8 Eitr:8:4",
        "CapeDeerHide|Shoulder|q=4 w=1 dur=400/200 armor=1/1|piece_workbench:1:1 DeerHide:4:2 BoneFragments:5:2",
        "CapeTrollHide|Shoulder|q=4 w=1 dur=400/200 armor=1/1|piece_workbench:2:1 TrollHide:10:5 BoneFragments:10:5",
        "CapeLox|Shoulder|q=4 w=1 dur=400/200 armor=1/1|forge:3:1 LoxPelt:6:3 Silver:2:1",
        "BeltStrength|Utility|w=1|forge:1:1 Iron:3 DeerHide:2 LeatherScraps:6",
        // Meals
        "QueensJam|Consumable|stack=10 w=1 food=14/40/0/1200/2|piece_cauldron:1:4 Raspberry:8 Blueberries:6",
        "CarrotSoup|Consumable|stack=10 w=1 food=15/45/0/1500/2|piece_cauldron:1:1 Mushroom:1 Carrot:3",
        "TurnipStew|Consumable|stack=10 w=1 food=18/55/0/1600/2|piece_cauldron:2:1 Turnip:3 Mushroom:1",
        "Eyescream|Consumable|stack=10 w=1 food=21/65/0/1500/1|piece_cauldron:3:1 GreydwarfEye:3 FreezeGland:1",
        "BloodPudding|Consumable|stack=10 w=1 food=25/75/0/1800/3|piece_cauldron:4:1 Thistle:2 Barley:4",
        "MushroomOmelette|Consumable|stack=10 w=1 food=28/85/0/1800/4|piece_cauldron:5:1 Mushroom:3 Honey:2",
        "Sausages|Consumable|stack=10 w=1 food=55/18/0/1800/3|piece_cauldron:2:4 Thistle:4 Mushroom:2",
        "Salad|Consumable|stack=10 w=1 food=26/80/0/1500/3|piece_cauldron:3:3 Blueberries:3 Dandelion:3 Cloudberry:3",
        "FishWraps|Consumable|stack=10 w=1 food=70/23/0/2400/4|piece_cauldron:4:1 SerpentMeatCooked:1 Barley:4",
        "MeatPlatter|Consumable|stack=10 w=1 food=80/26/0/2400/5|piece_cauldron:5:1 SerpentMeatCooked:2 Carrot:2 Barley:4",
        // Farming and fishing (their crop, pickable, float and fish parts: BuildFarmingAndFishing)
        "Cultivator|Tool|skill=Clubs anim=OneHanded stack=1 w=2 dur=100/50 blunt=4 stam=5|piece_workbench:1:1 Wood:5 Stone:5",
        "FishingRod|OneHandedWeapon|skill=Fishing anim=OneHanded stack=1 w=1 dur=100/50 stam=2 ammo=fishingbait|piece_workbench:1:1 FineWood:4 LinenThread:2",
        "FishingBait|Ammo|stack=100 w=0.1 ammo=fishingbait|",
        "Fish1|Material|stack=1 w=2|",
    };

    /// <summary>Crafting stations: prefab name and the station name token.</summary>
    private static readonly string[][] Stations =
    {
        new[] { "piece_workbench", "$piece_workbench" }, new[] { "forge", "$piece_forge" }, new[] { "piece_cauldron", "$piece_cauldron" },
        new[] { "blackforge", "$piece_blackforge" }, new[] { "piece_magetable", "$piece_magetable" }, new[] { "piece_FrostFoundry", "$piece_frostfoundry" },
    };

    private static readonly string[] Effects = { "fx_chainlightning_spread", "fx_lightningstaffprojectile_hit", "fx_chainlightning_hit", "fx_lightningweapon_hit", "sfx_StaffLightning_fire" };

    private static GameObject s_holder;
    private static Mesh s_mesh;
    private static Material s_material;
    private static Texture2D s_iconTexture;
    private static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);
    private static readonly List<GameObject> s_items = new List<GameObject>(), s_networked = new List<GameObject>(), s_local = new List<GameObject>();
    private static readonly List<Recipe> s_recipes = new List<Recipe>();
    private static readonly List<StatusEffect> s_effects = new List<StatusEffect>();

    public static GameObject Get(string name) => s_prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;

    /// <summary>Builds every prefab once, under an inactive holder that survives scene loads.</summary>
    public static void Build()
    {
        if (s_holder != null) return;
        // The game's user layers, named before any prefab is put on one.
        string[] layers = { "character", "character_net", "character_ghost", "character_noenv", "hitbox", "item", "piece", "piece_nonsolid",
            "static_solid", "terrain", "vehicle", "Default_small" };
        for (int i = 0; i < layers.Length; i++) LayerMask.SetLayerName(8 + i, layers[i]);
        s_holder = new GameObject("GamePrefabs");
        s_holder.SetActive(false);
        Object.DontDestroyOnLoad(s_holder);
        s_mesh = new Mesh { name = "cube" };
        s_mesh.vertices = new[] { new Vector3(-0.1f, -0.1f, -0.1f), new Vector3(0.1f, -0.1f, -0.1f), new Vector3(0.1f, 0.1f, -0.1f), new Vector3(-0.1f, 0.1f, -0.1f),
            new Vector3(-0.1f, -0.1f, 0.1f), new Vector3(0.1f, -0.1f, 0.1f), new Vector3(0.1f, 0.1f, 0.1f), new Vector3(-0.1f, 0.1f, 0.1f) };
        s_mesh.triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 7, 6, 3, 6, 2, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5 };
        s_mesh.RecalculateBounds();
        s_material = new Material(Shader.Find("Standard")) { name = "stand-in" };
        s_iconTexture = new Texture2D(8, 8) { name = "icon" };

        BuildStatusEffects();
        BuildCreatures();
        BuildProjectiles();
        foreach (string[] station in Stations) Station(station[0], station[1]);
        foreach (string name in Effects) Prefab(name, false);
        GameObject burning = Prefab("vfx_Burning", false);
        GameObject flames = Child(burning.transform, "flames").gameObject;
        flames.AddComponent<ParticleSystem>();
        flames.AddComponent<ParticleSystemRenderer>().sharedMaterial = s_material;

        foreach (string row in ItemRows) Item(row.Split('|'));
        foreach (string row in ItemRows) { string[] f = row.Split('|'); if (f[3].Length > 0) AddRecipe(f[0], f[3]); }
        BuildPieces();
        BuildFarmingAndFishing();
        BuildPlayer();
    }

    /// <summary>Adds the items, recipes and status effects the database lacks, then refreshes its lookups.</summary>
    public static void Fill(ObjectDB db)
    {
        Build();
        foreach (GameObject item in s_items) if (!db.m_items.Contains(item)) db.m_items.Add(item);
        foreach (Recipe recipe in s_recipes) if (!db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
        foreach (StatusEffect effect in s_effects) if (!db.m_StatusEffects.Contains(effect)) db.m_StatusEffects.Add(effect);
        db.UpdateRegisters();
    }

    /// <summary>Adds the networked prefabs (items included) and the local effect prefabs to the scene, by name hash.</summary>
    public static void Fill(ZNetScene scene)
    {
        Build();
        foreach (GameObject prefab in s_networked) if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
        foreach (GameObject prefab in s_local) if (!scene.m_nonNetViewPrefabs.Contains(prefab)) scene.m_nonNetViewPrefabs.Add(prefab);
        foreach (GameObject prefab in s_networked) scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in s_local) scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private static GameObject Prefab(string name, bool networked)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_holder.transform, false);
        if (networked) go.AddComponent<ZNetView>();
        s_prefabs[name] = go;
        (networked ? s_networked : s_local).Add(go);
        return go;
    }

    private static Transform Child(Transform parent, string name)
    {
        Transform child = parent.Find(name);
        if (child != null) return child;
        child = new GameObject(name).transform;
        child.SetParent(parent, false);
        return child;
    }

    /// <summary>A small cube mesh with the shared material at the path under the object.</summary>
    private static void Visual(Transform root, string path)
    {
        Transform t = root;
        foreach (string part in path.Split('/')) t = Child(t, part);
        t.gameObject.AddComponent<MeshFilter>().sharedMesh = s_mesh;
        t.gameObject.AddComponent<MeshRenderer>().sharedMaterial = s_material;
    }

    private static void Layer(GameObject go, string layer) { int index = LayerMask.NameToLayer(layer); if (index >= 0) go.layer = index; }
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    private static int I(string s) => int.Parse(s, CultureInfo.InvariantCulture);

    private static void Item(string[] f)
    {
        GameObject go = Prefab(f[0], true);
        Layer(go, "item");
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        ItemData item = go.AddComponent<ItemDrop>().m_itemData;
        ItemData.SharedData s = item.m_shared;
        s.m_name = "$item_" + f[0].ToLowerInvariant();
        s.m_description = s.m_name + "_description";
        s.m_itemType = (ItemData.ItemType)Enum.Parse(typeof(ItemData.ItemType), f[1]);
        s.m_icons = new[] { Sprite.Create(s_iconTexture, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f)) };
        s.m_icons[0].name = f[0];
        bool weapon = s.m_itemType == ItemData.ItemType.OneHandedWeapon || s.m_itemType == ItemData.ItemType.TwoHandedWeapon ||
            s.m_itemType == ItemData.ItemType.Bow || s.m_itemType == ItemData.ItemType.Torch;
        s.m_blockable = s.m_dodgeable = weapon;
        if (weapon) s.m_attack.m_attackType = Attack.AttackType.Horizontal;
        foreach (string property in f[2].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string key = property.Substring(0, property.IndexOf('='));
            string[] v = property.Substring(key.Length + 1).Split('/');
            float a = v[0].Length > 0 && (char.IsDigit(v[0][0]) || v[0][0] == '-') ? F(v[0]) : 0f, b = v.Length > 1 ? F(v[1]) : 0f;
            switch (key)
            {
                case "skill": s.m_skillType = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), v[0]); break;
                case "anim": s.m_animationState = (ItemData.AnimationState)Enum.Parse(typeof(ItemData.AnimationState), v[0]); break;
                case "stack": s.m_maxStackSize = (int)a; break;
                case "w": s.m_weight = a; break;
                case "q": s.m_maxQuality = (int)a; break;
                case "dur": s.m_maxDurability = a; s.m_durabilityPerLevel = b; s.m_useDurability = true; s.m_useDurabilityDrain = 1f; break;
                case "armor": s.m_armor = a; s.m_armorPerLevel = b; break;
                case "block": s.m_blockPower = a; s.m_blockPowerPerLevel = b; break;
                case "parry": s.m_timedBlockBonus = a; break;
                case "regen": s.m_eitrRegenModifier = a; break;
                case "food": s.m_food = a; s.m_foodStamina = b; s.m_foodEitr = F(v[2]); s.m_foodBurnTime = F(v[3]); s.m_foodRegen = F(v[4]); break;
                case "stam": s.m_attack.m_attackStamina = a; s.m_secondaryAttack.m_attackStamina = a * 2f; break;
                case "eitr": s.m_attack.m_attackEitr = a; break;
                case "force": s.m_attackForce = a; break;
                case "draw": s.m_attack.m_drawDurationMin = a; s.m_attack.m_drawStaminaDrain = b; break;
                case "tool": s.m_toolTier = (int)a; break;
                case "ammo": s.m_ammoType = v[0]; break;
                case "atk": s.m_attack.m_attackAnimation = v[0]; break;
                case "chain": s.m_attack.m_attackChainLevels = (int)a; break;
                case "sec": s.m_secondaryAttack.m_attackAnimation = v[0]; s.m_secondaryAttack.m_attackType = Attack.AttackType.Horizontal; break;
                case "proj": s.m_attack.m_attackType = Attack.AttackType.Projectile; s.m_attack.m_attackProjectile = s_prefabs[v[0]]; break;
                case "spawn": s.m_attack.m_attackType = Attack.AttackType.None; s.m_attack.m_spawnOnTrigger = s_prefabs[v[0]]; break;
                case "orb": Visual(go.transform, "attach/core"); break;
                default: Damage(ref s.m_damages, key, a); Damage(ref s.m_damagesPerLevel, key, b); break;
            }
        }
        if (s.m_itemType == ItemData.ItemType.Bow) { s.m_attack.m_bowDraw = true; s.m_attack.m_attackType = Attack.AttackType.Projectile; }
        item.m_durability = s.m_maxDurability;
        Visual(go.transform, "attach");
        Visual(go.transform, "attach/model");
        s_items.Add(go);
    }

    private static void Damage(ref HitData.DamageTypes damage, string type, float value)
    {
        switch (type)
        {
            case "blunt": damage.m_blunt = value; break;
            case "slash": damage.m_slash = value; break;
            case "pierce": damage.m_pierce = value; break;
            case "chop": damage.m_chop = value; break;
            case "pickaxe": damage.m_pickaxe = value; break;
            case "fire": damage.m_fire = value; break;
            case "frost": damage.m_frost = value; break;
            case "lightning": damage.m_lightning = value; break;
            case "poison": damage.m_poison = value; break;
            case "spirit": damage.m_spirit = value; break;
            default: throw new ArgumentException("Unknown item property " + type);
        }
    }

    private static void AddRecipe(string item, string spec)
    {
        string[] parts = spec.Split(' ');
        string[] head = parts[0].Split(':');
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item;
        recipe.m_item = s_prefabs[item].GetComponent<ItemDrop>();
        recipe.m_craftingStation = recipe.m_repairStation = s_prefabs[head[0]].GetComponent<CraftingStation>();
        recipe.m_minStationLevel = I(head[1]);
        recipe.m_amount = I(head[2]);
        recipe.m_resources = Resources(parts, 1);
        s_recipes.Add(recipe);
    }

    private static Piece.Requirement[] Resources(string[] parts, int from)
    {
        var list = new List<Piece.Requirement>();
        for (int i = from; i < parts.Length; i++)
        {
            string[] r = parts[i].Split(':');
            list.Add(new Piece.Requirement { m_resItem = s_prefabs[r[0]].GetComponent<ItemDrop>(), m_amount = I(r[1]), m_amountPerLevel = r.Length > 2 ? I(r[2]) : 0, m_recover = true });
        }
        return list.ToArray();
    }

    private static GameObject PieceObject(string name, string token, float health)
    {
        GameObject go = Prefab(name, true);
        Layer(go, "piece");
        go.AddComponent<BoxCollider>().size = new Vector3(2f, 1f, 1f);
        go.AddComponent<Piece>().m_name = token;
        go.AddComponent<WearNTear>().m_health = health;
        return go;
    }

    private static void Station(string name, string token)
    {
        CraftingStation station = PieceObject(name, token, 1000f).AddComponent<CraftingStation>();
        station.m_name = token;
        station.m_useDistance = 3f;
    }

    /// <summary>Piece costs (after the items exist), cooking stations, a chest, an item stand, an armor stand and the hammer's pieces.</summary>
    private static void BuildPieces()
    {
        s_prefabs["piece_workbench"].GetComponent<Piece>().m_resources = Resources(new[] { "", "Wood:10" }, 1);
        s_prefabs["forge"].GetComponent<Piece>().m_resources = Resources(new[] { "", "Stone:4", "Coal:4", "Wood:10", "Copper:6" }, 1);
        s_prefabs["piece_cauldron"].GetComponent<Piece>().m_resources = Resources(new[] { "", "Iron:10" }, 1);
        s_prefabs["blackforge"].GetComponent<Piece>().m_resources = Resources(new[] { "", "Stone:10", "FineWood:10", "BlackMetal:10" }, 1);
        s_prefabs["piece_magetable"].GetComponent<Piece>().m_resources = Resources(new[] { "", "YggdrasilWood:10", "Eitr:10", "Sap:10" }, 1);
        s_prefabs["piece_FrostFoundry"].GetComponent<Piece>().m_resources = Resources(new[] { "", "Stone:10", "FreezeGland:10", "Crystal:10" }, 1);
        CookingStation cooking = PieceObject("piece_cookingstation", "$piece_cookingstation", 400f).AddComponent<CookingStation>();
        cooking.GetComponent<Piece>().m_resources = Resources(new[] { "", "Wood:2" }, 1);
        CookingStation iron = PieceObject("piece_cookingstation_iron", "$piece_cookingstation_iron", 800f).AddComponent<CookingStation>();
        iron.GetComponent<Piece>().m_resources = Resources(new[] { "", "Iron:2" }, 1);
        iron.m_slotCount = 4;
        iron.m_conversion.Add(new CookingStation.ItemConversion
        {
            m_from = s_prefabs["SerpentMeat"].GetComponent<ItemDrop>(), m_to = s_prefabs["SerpentMeatCooked"].GetComponent<ItemDrop>(), m_cookTime = 25f
        });
        GameObject chest = PieceObject("piece_chest_wood", "$piece_chestwood", 200f);
        chest.GetComponent<Piece>().m_resources = Resources(new[] { "", "Wood:10" }, 1);
        Container container = chest.AddComponent<Container>();
        container.m_name = "$piece_chestwood";
        container.m_width = 5;
        container.m_height = 2;
        PieceObject("itemstand", "$piece_itemstand", 100f).AddComponent<ItemStand>();
        ArmorStand rack = PieceObject("ArmorStand", "$piece_armorstand", 100f).AddComponent<ArmorStand>();
        foreach (string slot in new[] { "helmet", "chest", "legs", "cape", "weapon" }) rack.m_slots.Add(new ArmorStand.ArmorStandSlot { m_name = slot });
        // The hammer builds a wooden wall and repairs (its repair "piece" is a tool mode, not a networked object).
        PieceObject("woodwall", "$piece_woodwall", 400f).GetComponent<Piece>().m_resources = Resources(new[] { "", "Wood:2" }, 1);
        Prefab("piece_repair", false).AddComponent<Piece>().m_repairPiece = true;
        PieceTable hammer = s_prefabs["Hammer"].AddComponent<PieceTable>();
        hammer.m_pieces.Add(s_prefabs["piece_repair"]);
        hammer.m_pieces.Add(s_prefabs["woodwall"]);
        s_prefabs["Hammer"].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammer;
    }

    /// <summary>The cultivator's carrot seedling (it grows into a carrot to pick), the fishing rod's float (its cast splashes, a noise) and the fish that takes its bait.</summary>
    private static void BuildFarmingAndFishing()
    {
        GameObject carrot = Prefab("Pickable_Carrot", true);
        carrot.AddComponent<SphereCollider>().radius = 0.3f;
        carrot.AddComponent<Pickable>().m_itemPrefab = s_prefabs["Carrot"];
        GameObject sapling = PieceObject("sapling_carrot", "$piece_sapling_carrot", 5f);
        sapling.GetComponent<Piece>().m_resources = Resources(new[] { "", "Carrot:1" }, 1);
        Plant plant = sapling.AddComponent<Plant>();
        plant.m_grownPrefabs = new[] { carrot };
        plant.m_growTime = plant.m_growTimeMax = 100f;
        PieceTable cultivator = s_prefabs["Cultivator"].AddComponent<PieceTable>();
        cultivator.m_pieces.Add(sapling);
        s_prefabs["Cultivator"].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = cultivator;
        GameObject floater = Prefab("fishingfloat", true);
        floater.AddComponent<Rigidbody>();
        floater.AddComponent<FishingFloat>();
        Attack cast = s_prefabs["FishingRod"].GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
        cast.m_attackType = Attack.AttackType.Projectile;
        cast.m_attackProjectile = floater;
        cast.m_attackHitNoise = 20f;
        Fish fish = s_prefabs["Fish1"].AddComponent<Fish>();
        fish.m_bait = "FishingBait";
        fish.m_baseHookChance = 0.7f;
    }

    /// <summary>The player: body with spine bones and back sockets, eye point, animator, bare-hands weapon.</summary>
    private static void BuildPlayer()
    {
        GameObject go = Prefab("Player", true);
        Layer(go, "character");
        go.AddComponent<Rigidbody>();
        go.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
        go.AddComponent<ZSyncAnimation>();
        Transform visual = Child(go.transform, "Visual");
        visual.gameObject.AddComponent<Animator>();
        visual.gameObject.AddComponent<CharacterAnimEvent>();
        Transform hips = Child(Child(visual, "Armature"), "Hips"), spine = Child(hips, "Spine"), spine1 = Child(spine, "Spine1"), spine2 = Child(spine1, "Spine2");
        var body = Child(visual, "body").gameObject.AddComponent<SkinnedMeshRenderer>();
        body.sharedMaterial = s_material;
        body.bones = new[] { hips, spine, spine1, spine2 };
        // A skinned body: one bind pose a bone (the bones sit at the body's origin, so each is the identity).
        body.sharedMesh = Object.Instantiate(s_mesh);
        body.sharedMesh.bindposes = new[] { Matrix4x4.identity, Matrix4x4.identity, Matrix4x4.identity, Matrix4x4.identity };
        VisEquipment vis = go.AddComponent<VisEquipment>();
        vis.m_isPlayer = true;
        vis.m_bodyModel = body;
        vis.m_backShield = Child(spine2, "BackShield_attach");
        vis.m_backTwohandedMelee = Child(spine2, "BackTwohanded_attach");
        vis.m_backBow = Child(spine2, "BackBow_attach");
        vis.m_backTool = Child(spine2, "BackTool_attach");
        vis.m_backAtgeir = Child(spine2, "BackAtgeir_attach");
        vis.m_backMelee = Child(spine2, "BackOneHanded_attach");
        Player player = go.AddComponent<Player>();
        player.m_unarmedWeapon = s_prefabs["PlayerUnarmed"].GetComponent<ItemDrop>();
        player.m_eye = Child(go.transform, "EyePos");
        player.m_eye.localPosition = new Vector3(0f, 1.7f, 0f);
        player.m_faction = Character.Faction.Players;
        player.m_health = 25f;
        player.m_placeRayMask = player.m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        player.m_placeWaterRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "Water");
    }

    private static Character Creature(string name, bool humanoid, float health, bool boss)
    {
        GameObject go = Prefab(name, true);
        Layer(go, "character");
        go.AddComponent<Rigidbody>();
        go.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
        Character character = humanoid ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
        character.m_health = health;
        character.m_boss = boss;
        character.m_faction = Character.Faction.Monsters;
        go.AddComponent<MonsterAI>().m_character = character;
        go.AddComponent<CharacterDrop>();
        return character;
    }

    private static void BuildCreatures()
    {
        Creature("Fader", true, 12000f, true);
        Creature("FrozenKing", true, 10000f, true);
        Creature("FrozenKing_p2", true, 10000f, true);
        Creature("FrozenKing_p3", true, 10000f, true);
        Character root = Creature("staff_greenroots_tentaroot", false, 60f, false);
        CharacterTimedDestruction timer = root.gameObject.AddComponent<CharacterTimedDestruction>();
        timer.m_timeoutMin = timer.m_timeoutMax = 20f;
        timer.m_triggerOnAwake = true;
        Character troll = Creature("Troll_Summoned", true, 600f, false);
        Tameable tameable = troll.gameObject.AddComponent<Tameable>();
        tameable.m_unsummonDistance = 50f;
        tameable.m_unsummonOnOwnerLogoutSeconds = 3f;

        SpawnAbility roots = Prefab("staff_greenroots_spawn", true).AddComponent<SpawnAbility>();
        roots.m_spawnPrefab = new[] { root.gameObject };
        roots.m_spawnOnAwake = true;
        roots.m_maxSpawned = 3;
        SpawnAbility summon = Prefab("staff_redtroll_spawn", true).AddComponent<SpawnAbility>();
        summon.m_spawnPrefab = new[] { troll.gameObject };
        summon.m_commandOnSpawn = true;
        summon.m_maxSpawned = 1;
        summon.m_levelUpSettings.Add(new SpawnAbility.LevelUpSettings { m_skill = Skills.SkillType.BloodMagic, m_skillLevel = 50, m_setLevel = 2, m_maxSpawns = 2 });
    }

    private static Projectile MakeProjectile(string name, float aoe)
    {
        GameObject go = Prefab(name, true);
        go.AddComponent<Rigidbody>().useGravity = false;
        go.AddComponent<SphereCollider>().radius = 0.1f;
        Projectile projectile = go.AddComponent<Projectile>();
        projectile.m_aoe = aoe;
        projectile.m_nview = go.GetComponent<ZNetView>();
        Visual(go.transform, "model");
        return projectile;
    }

    private static void BuildProjectiles()
    {
        MakeProjectile("arrow_projectile", 0f);
        MakeProjectile("staff_fireball_projectile", 2.5f);
        MakeProjectile("staff_FrostOrbs_projectile", 0f);
        MakeProjectile("staff_greenroots_projectile", 0f).m_spawnOnHit = s_prefabs["staff_greenroots_spawn"];
        MakeProjectile("staff_clusterbombstaff_projectile", 3f).m_type = 4;
        MakeProjectile("staff_lightning_projectile", 0f);
        Aoe shield = Prefab("staff_shield_aoe", true).AddComponent<Aoe>();
        shield.m_radius = 6f;
        shield.m_statusEffect = "Staff_shield";
        shield.m_hitFriendly = shield.m_hitOwner = true;
        shield.m_hitEnemy = false;
        Aoe heal = Prefab("DvergerStaffHeal_aoe", true).AddComponent<Aoe>();
        heal.m_radius = 8f;
        heal.m_statusEffect = "SE_Dvergr_heal";
        heal.m_hitFriendly = heal.m_hitOwner = true;
        heal.m_hitEnemy = false;
    }

    private static T Effect<T>(string name, float ttl) where T : StatusEffect
    {
        T effect = ScriptableObject.CreateInstance<T>();
        effect.name = name;
        effect.m_name = "$se_" + name.ToLowerInvariant() + "_name";
        effect.m_tooltip = "$se_" + name.ToLowerInvariant() + "_tooltip";
        effect.m_ttl = ttl;
        s_effects.Add(effect);
        return effect;
    }

    private static void BuildStatusEffects()
    {
        Effect<SE_Burning>("Burning", 5f);
        Effect<SE_Poison>("Poison", 10f);
        Effect<SE_Wet>("Wet", 120f);
        Effect<SE_Rested>("Rested", 480f);
        Effect<SE_Stats>("Cold", 0f).m_staminaRegenMultiplier = 0.75f;
        SE_Stats freezing = Effect<SE_Stats>("Freezing", 0f);
        freezing.m_staminaRegenMultiplier = 0.5f;
        freezing.m_healthPerTick = -1f;
        SE_Stats heal = Effect<SE_Stats>("SE_Dvergr_heal", 5f);
        heal.m_healthOverTime = 50f;
        heal.m_healthOverTimeDuration = 5f;
        heal.m_healthOverTimeInterval = 1f;
        SE_Shield shield = Effect<SE_Shield>("Staff_shield", 60f);
        shield.m_absorbDamage = 100f;
        shield.m_absorbDamagePerSkillLevel = 5f;
        shield.m_absorbDamageWorldLevel = 50f;
    }
}
