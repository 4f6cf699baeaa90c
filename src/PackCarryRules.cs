/*
 * Holds a fixed lookup from prefab name to placement entries and a few small helpers that work
 * alongside it. Each entry has a slot to match, a seat, a position and a rotation; entries seated
 * on Shield also carry a half width and a depth. A caller asks TryGet for a name and a slot and
 * gets the first entry listed for that slot. The entry's Seat then sets a scale that
 * SeatedPosition applies to its position. The other helpers keep no state: one decides whether to
 * hide a packed item, one builds a socket name from a slot, and one shifts a point by which of
 * eight sectors a 0–1 run value falls into.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Equipment;

/// <summary>
/// All members are static. The lookup is built once, when the type is first used. The initializer
/// calls Add for each pair, so a repeated key would throw while the type is initialised and the
/// type would then be unusable.
/// </summary>
public static class PackCarryRules
{
    /// <summary>
    /// Keys are compared ordinally, so lookups are case-sensitive and culture-independent:
    /// "swordiron" does not find "SwordIron". A value is an array so one name can be listed for
    /// several slots. Only Torch has two entries: the Melee and Tool slots, both seated on Tool
    /// with the same position and rotation. Slot and Seat often differ, as in Shield slot seated as
    /// Tool (AxeBerzerkr), Shield seated as Bow (the crossbows), TwoHand seated as Tool
    /// (Cultivator, the pickaxes) and Melee seated as Tool (most axes, Hoe). A later entry with the
    /// same Slot as an earlier one would never be returned by TryGet.
    /// </summary>
    private static readonly Dictionary<string, Tuning[]> Items = new(StringComparer.Ordinal)
    {
        {"AtgeirBlackmetal", new[] { new Tuning(PackModelRules.CarrySlot.Atgeir, PackModelRules.CarrySlot.Atgeir, new Vector3(0.0216f, -0.0058038f, -0.0061299f), new Quaternion(-0.7412519f, -0.1197665f, 0.1294509f, 0.647645f)) } },
        {"AtgeirBronze", new[] { new Tuning(PackModelRules.CarrySlot.Atgeir, PackModelRules.CarrySlot.Atgeir, new Vector3(0.0131972f, 0.0287617f, -0.0059164f), new Quaternion(-0.7522962f, -0.1837467f, 0.062292f, 0.6296089f)) } },
        {"AtgeirGold", new[] { new Tuning(PackModelRules.CarrySlot.Atgeir, PackModelRules.CarrySlot.Atgeir, new Vector3(0.0046477f, -0.277284f, -0.0468126f), new Quaternion(-0.7383991f, -0.13886f, 0.147361f, 0.6432491f)) } },
        {"AtgeirGold_BloodLightning", new[] { new Tuning(PackModelRules.CarrySlot.Atgeir, PackModelRules.CarrySlot.Atgeir, new Vector3(0.0046478f, -0.27728f, -0.046818f), new Quaternion(-0.7383986f, -0.1388563f, 0.1473648f, 0.6432496f)) } },
        {"AtgeirGold_FrostFire", new[] { new Tuning(PackModelRules.CarrySlot.Atgeir, PackModelRules.CarrySlot.Atgeir, new Vector3(0.0046481f, -0.2772897f, -0.046825f), new Quaternion(-0.7383984f, -0.1388565f, 0.1473647f, 0.6432498f)) } },
        {"AtgeirHimminAfl", new[] { new Tuning(PackModelRules.CarrySlot.Atgeir, PackModelRules.CarrySlot.Atgeir, new Vector3(-0.0048894f, -0.0138079f, 0.0168375f), new Quaternion(-0.7468575f, -0.1302569f, 0.107792f, 0.6431314f)) } },
        {"AtgeirIron", new[] { new Tuning(PackModelRules.CarrySlot.Atgeir, PackModelRules.CarrySlot.Atgeir, new Vector3(0.0131991f, 0.0287738f, -0.0059151f), new Quaternion(-0.7522964f, -0.1837478f, 0.0622901f, 0.6296085f)) } },
        {"AtgeirWood", new[] { new Tuning(PackModelRules.CarrySlot.Atgeir, PackModelRules.CarrySlot.Atgeir, new Vector3(-0.0450046f, -0.0528775f, 0.010226f), new Quaternion(-0.7429545f, -0.1460869f, 0.1269682f, 0.6407467f)) } },
        {"AxeBerzerkr", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Tool, new Vector3(0.0011042f, 0.1093821f, 0.0953641f), new Quaternion(-0.3736408f, 0.3721827f, 0.5438331f, 0.6527772f)) } },
        {"AxeBerzerkrBlood", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Tool, new Vector3(-0.0025782f, 0.0762265f, -0.0292854f), new Quaternion(-0.4602125f, 0.4310279f, 0.4955541f, 0.5973655f)) } },
        {"AxeBerzerkrLightning", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Tool, new Vector3(-0.0018341f, 0.1480899f, 0.225233f), new Quaternion(-0.1211943f, 0.1641915f, 0.63759f, 0.742854f)) } },
        {"AxeBerzerkrNature", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Tool, new Vector3(-0.0034251f, 0.1684098f, 0.1253172f), new Quaternion(-0.0569182f, 0.1028713f, 0.6508261f, 0.7500688f)) } },
        {"AxeBlackMetal", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Tool, new Vector3(0.0021821f, -0.3198642f, -0.0147582f), new Quaternion(-0.4477216f, 0.4878387f, 0.548634f, 0.5104503f)) } },
        {"AxeBronze", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Tool, new Vector3(0.000002f, -0.2844368f, -0.0225124f), new Quaternion(-0.4726962f, 0.472692f, 0.5258914f, 0.5258886f)) } },
        {"AxeEarly", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Tool, new Vector3(0.0101349f, 0.0299459f, 0.1444772f), new Quaternion(-0.4467932f, 0.3229235f, 0.4773268f, 0.6842919f)) } },
        {"AxeFlint", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Tool, new Vector3(0.000001f, -0.3433632f, -0.0103746f), new Quaternion(-0.4952452f, 0.4952433f, 0.5047101f, 0.5047118f)) } },
        {"AxeGold", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Tool, new Vector3(-0.0165177f, -0.3576625f, -0.0395689f), new Quaternion(-0.4076143f, 0.4423748f, 0.5863673f, 0.5425205f)) } },
        {"AxeGold_BloodLightning", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Tool, new Vector3(-0.0165186f, -0.3576647f, -0.0395663f), new Quaternion(-0.4076144f, 0.442375f, 0.586367f, 0.5425205f)) } },
        {"AxeGold_FrostFire", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Tool, new Vector3(-0.0165183f, -0.3576638f, -0.0395574f), new Quaternion(-0.4076149f, 0.442374f, 0.5863669f, 0.5425212f)) } },
        {"AxeIron", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Tool, new Vector3(0.0000006f, -0.2844348f, -0.0225194f), new Quaternion(-0.4726962f, 0.4726922f, 0.5258914f, 0.5258884f)) } },
        {"AxeJotunBane", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Tool, new Vector3(0.0000995f, -0.2892456f, -0.014779f), new Quaternion(-0.4966942f, 0.4958303f, 0.503586f, 0.5038335f)) } },
        {"AxeStone", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Tool, new Vector3(-0.0000006f, -0.3362957f, 0.0022545f), new Quaternion(-0.498997f, 0.4989968f, 0.5010007f, 0.5010015f)) } },
        {"AxeWood", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Tool, new Vector3(0.0094276f, -0.2857391f, 0.0131419f), new Quaternion(-0.4776774f, 0.4762896f, 0.5222542f, 0.52175f)) } },
        {"Battleaxe", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(0.0105283f, -0.4499425f, 0.002f), new Quaternion(-0.7070259f, -0.010697f, 0.0106973f, 0.7070258f)) } },
        {"BattleaxeBlackmetal", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(0.0091064f, -0.5492153f, 0.0086207f), new Quaternion(-0.7166856f, -0.0203657f, 0.0197956f, 0.6968179f)) } },
        {"BattleaxeCrystal", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(0.0420462f, -0.4611228f, -0.002166f), new Quaternion(-0.7067199f, -0.0285104f, 0.0253146f, 0.7064654f)) } },
        {"BattleaxeGold", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(0.0026201f, -0.3846123f, -0.0023159f), new Quaternion(-0.7059057f, -0.0008872f, 0.0006447f, 0.708305f)) } },
        {"BattleaxeGold_BloodLightning", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(0.0026176f, -0.3846109f, -0.0023237f), new Quaternion(-0.7059051f, -0.0008858f, 0.0006449f, 0.7083056f)) } },
        {"BattleaxeGold_FrostFire", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(0.0026222f, -0.3846088f, -0.0023247f), new Quaternion(-0.7059052f, -0.0008866f, 0.0006447f, 0.7083054f)) } },
        {"BattleaxeSkullSplittur", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(0.0078585f, -0.4706304f, 0.0019974f), new Quaternion(-0.7068721f, -0.0182186f, 0.0182182f, 0.706872f)) } },
        {"BattleaxeWood", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(0.047195f, -0.45614f, 0.0191171f), new Quaternion(-0.7068396f, -0.0337236f, 0.0335817f, 0.705771f)) } },
        {"Bow", new[] { new Tuning(PackModelRules.CarrySlot.Bow, PackModelRules.CarrySlot.Bow, new Vector3(0.0015952f, -0.0798658f, -0.0451471f), new Quaternion(0.5050237f, 0.4740056f, 0.5692969f, -0.4429117f)) } },
        {"BowAshlands", new[] { new Tuning(PackModelRules.CarrySlot.Bow, PackModelRules.CarrySlot.Bow, new Vector3(-0.0134099f, 0.0749648f, -0.0706402f), new Quaternion(0.4777125f, 0.4196148f, 0.5940477f, -0.4927693f)) } },
        {"BowAshlandsBlood", new[] { new Tuning(PackModelRules.CarrySlot.Bow, PackModelRules.CarrySlot.Bow, new Vector3(-0.0345869f, 0.2784194f, -0.2352225f), new Quaternion(0.4769364f, 0.4210635f, 0.5945947f, -0.4916242f)) } },
        {"BowAshlandsRoot", new[] { new Tuning(PackModelRules.CarrySlot.Bow, PackModelRules.CarrySlot.Bow, new Vector3(-0.034177f, 0.1203797f, -0.0625287f), new Quaternion(0.4768775f, 0.4203076f, 0.5947177f, -0.492179f)) } },
        {"BowAshlandsStorm", new[] { new Tuning(PackModelRules.CarrySlot.Bow, PackModelRules.CarrySlot.Bow, new Vector3(-0.0120481f, 0.4495183f, -0.1179526f), new Quaternion(0.4812171f, 0.4216012f, 0.5933573f, -0.4884768f)) } },
        {"BowDraugrFang", new[] { new Tuning(PackModelRules.CarrySlot.Bow, PackModelRules.CarrySlot.Bow, new Vector3(0.0018308f, 0.1268978f, -0.3514673f), new Quaternion(0.4595769f, 0.4166257f, 0.6127428f, -0.4896513f)) } },
        {"BowFineWood", new[] { new Tuning(PackModelRules.CarrySlot.Bow, PackModelRules.CarrySlot.Bow, new Vector3(0.0018302f, 0.0185522f, -0.0550985f), new Quaternion(0.4595766f, 0.4166258f, 0.6127431f, -0.4896511f)) } },
        {"BowGold", new[] { new Tuning(PackModelRules.CarrySlot.Bow, PackModelRules.CarrySlot.Bow, new Vector3(0.0121744f, 0.1881735f, -0.1258773f), new Quaternion(0.4755149f, 0.4212074f, 0.5958179f, -0.4913969f)) } },
        {"BowGold_BloodLightning", new[] { new Tuning(PackModelRules.CarrySlot.Bow, PackModelRules.CarrySlot.Bow, new Vector3(0.0121738f, 0.1881748f, -0.1258697f), new Quaternion(0.4755149f, 0.4212073f, 0.5958179f, -0.491397f)) } },
        {"BowGold_FrostFire", new[] { new Tuning(PackModelRules.CarrySlot.Bow, PackModelRules.CarrySlot.Bow, new Vector3(0.0121694f, 0.1881751f, -0.1258709f), new Quaternion(0.4755143f, 0.4212077f, 0.5958183f, -0.4913968f)) } },
        {"BowHuntsman", new[] { new Tuning(PackModelRules.CarrySlot.Bow, PackModelRules.CarrySlot.Bow, new Vector3(0.0018331f, 0.3377638f, -0.0497624f), new Quaternion(0.4595751f, 0.4166269f, 0.6127443f, -0.4896501f)) } },
        {"BowSpineSnap", new[] { new Tuning(PackModelRules.CarrySlot.Bow, PackModelRules.CarrySlot.Bow, new Vector3(-0.0014858f, 0.0581439f, -0.2075523f), new Quaternion(0.4764614f, 0.4206491f, 0.5950511f, -0.4918873f)) } },
        {"Club", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(-0.0057993f, -0.4655665f, 0.0027295f), new Quaternion(-0.6923508f, -0.1503944f, -0.1628611f, 0.6866645f)) } },
        {"CrossbowGold", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Bow, new Vector3(-0.0325002f, 0.2346316f, -0.0804257f), new Quaternion(-0.4889899f, -0.5121597f, -0.4862259f, 0.5120212f)) } },
        {"CrossbowGold_BloodLightning", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Bow, new Vector3(-0.0324997f, 0.2346374f, -0.0804255f), new Quaternion(-0.4889898f, -0.5121598f, -0.4862259f, 0.5120211f)) } },
        {"CrossbowGold_FrostFire", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Bow, new Vector3(-0.0324916f, 0.2346327f, -0.0804249f), new Quaternion(-0.4889898f, -0.5121597f, -0.4862259f, 0.5120212f)) } },
        {"CrossbowRipper", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Bow, new Vector3(-0.0431899f, 0.2306912f, -0.624685f), new Quaternion(-0.4987267f, -0.5012073f, -0.498786f, 0.5012738f)) } },
        {"CrossbowRipperBlood", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Bow, new Vector3(-0.0181882f, -0.00649f, -0.882782f), new Quaternion(-0.0104034f, -0.0113377f, -0.7070081f, 0.7070381f)) } },
        {"CrossbowRipperLightning", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Bow, new Vector3(-0.0602933f, 0.2338608f, -0.0424185f), new Quaternion(-0.4957559f, -0.5091927f, -0.486698f, 0.5080099f)) } },
        {"CrossbowRipperNature", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Bow, new Vector3(-0.0757123f, 0.2321543f, -0.6112099f), new Quaternion(-0.4950175f, -0.5045634f, -0.4953926f, 0.5049353f)) } },
        {"Cultivator", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.Tool, new Vector3(-0.0227099f, -0.5873775f, 0.0062539f), new Quaternion(-0.7419959f, -0.113043f, 0.1552017f, 0.6423206f)) } },
        {"Hammer", new[] { new Tuning(PackModelRules.CarrySlot.Tool, PackModelRules.CarrySlot.Tool, new Vector3(-0.0000016f, -0.1329291f, 0.0020011f), new Quaternion(-0.5000028f, 0.4999974f, 0.4999994f, 0.5000004f)) } },
        {"Hoe", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Tool, new Vector3(-0.0086636f, -0.4960005f, 0.0530088f), new Quaternion(-0.4628362f, 0.3196428f, 0.5989353f, 0.5699893f)) } },
        {"KnifeBlackMetal", new[] { new Tuning(PackModelRules.CarrySlot.Tool, PackModelRules.CarrySlot.Tool, new Vector3(0.0002083f, -0.2067749f, 0.0357476f), new Quaternion(-0.4765373f, 0.478704f, 0.5226461f, 0.5201881f)) } },
        {"KnifeButcher", new[] { new Tuning(PackModelRules.CarrySlot.Tool, PackModelRules.CarrySlot.Tool, new Vector3(-0.0068569f, -0.2178155f, 0.0104531f), new Quaternion(-0.4999892f, 0.4940597f, 0.4976421f, 0.5082009f)) } },
        {"KnifeChitin", new[] { new Tuning(PackModelRules.CarrySlot.Tool, PackModelRules.CarrySlot.Tool, new Vector3(-0.0007557f, -0.157929f, 0.0104451f), new Quaternion(-0.5334624f, 0.5020544f, 0.4606665f, 0.5011443f)) } },
        {"KnifeCopper", new[] { new Tuning(PackModelRules.CarrySlot.Tool, PackModelRules.CarrySlot.Tool, new Vector3(-0.0000003f, -0.1063421f, -0.0035182f), new Quaternion(-0.5216026f, 0.5216558f, 0.4774257f, 0.477358f)) } },
        {"KnifeFlint", new[] { new Tuning(PackModelRules.CarrySlot.Tool, PackModelRules.CarrySlot.Tool, new Vector3(-0.0000072f, -0.1047734f, -0.0055056f), new Quaternion(-0.4629267f, 0.462924f, 0.5345131f, 0.5345053f)) } },
        {"KnifeGold", new[] { new Tuning(PackModelRules.CarrySlot.Tool, PackModelRules.CarrySlot.Tool, new Vector3(0.0001865f, -0.2335218f, 0.0022795f), new Quaternion(-0.5015723f, 0.4990822f, 0.4988103f, 0.5005301f)) } },
        {"KnifeGold_BloodLightning", new[] { new Tuning(PackModelRules.CarrySlot.Tool, PackModelRules.CarrySlot.Tool, new Vector3(0.0002067f, -0.233523f, 0.0022828f), new Quaternion(-0.5015642f, 0.4990909f, 0.4988188f, 0.5005212f)) } },
        {"KnifeGold_FrostFire", new[] { new Tuning(PackModelRules.CarrySlot.Tool, PackModelRules.CarrySlot.Tool, new Vector3(0.0001908f, -0.2335204f, 0.0022772f), new Quaternion(-0.5015722f, 0.4990836f, 0.4988117f, 0.5005275f)) } },
        {"KnifeSilver", new[] { new Tuning(PackModelRules.CarrySlot.Tool, PackModelRules.CarrySlot.Tool, new Vector3(0.0000682f, -0.2416845f, 0.0187012f), new Quaternion(-0.4454255f, 0.4448829f, 0.5494269f, 0.5493682f)) } },
        {"KnifeSkollAndHati", new[] { new Tuning(PackModelRules.CarrySlot.Tool, PackModelRules.CarrySlot.Tool, new Vector3(-0.0224892f, -0.1184462f, 0.0232908f), new Quaternion(-0.4664312f, 0.491752f, 0.5276638f, 0.5120476f)) } },
        {"KnifeVoid", new[] { new Tuning(PackModelRules.CarrySlot.Tool, PackModelRules.CarrySlot.Tool, new Vector3(-0.0000027f, -0.1063407f, -0.0035171f), new Quaternion(-0.5216183f, 0.5216395f, 0.4774039f, 0.4773804f)) } },
        {"KnifeWood", new[] { new Tuning(PackModelRules.CarrySlot.Tool, PackModelRules.CarrySlot.Tool, new Vector3(-0.0054113f, -0.2061442f, 0.0409059f), new Quaternion(-0.4358868f, 0.4355879f, 0.5538171f, 0.5599576f)) } },
        {"MaceBronze", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(0.0062534f, -0.2842026f, 0.0019997f), new Quaternion(-0.7071046f, -0.0015749f, 0.0017153f, 0.7071051f)) } },
        {"MaceEldner", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(-0.0014419f, -0.4572231f, 0.0134753f), new Quaternion(-0.5930926f, 0.3866201f, 0.3829705f, 0.5933798f)) } },
        {"MaceEldnerBlood", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(-0.0100066f, -0.4292f, 0.0121081f), new Quaternion(-0.6985202f, -0.1135411f, -0.1180022f, 0.6966014f)) } },
        {"MaceEldnerLightning", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(0.0002862f, -0.447377f, -0.0044596f), new Quaternion(-0.7060838f, 0.0091285f, 0.0070547f, 0.7080343f)) } },
        {"MaceEldnerNature", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(-0.0183137f, -0.4585879f, -0.0264882f), new Quaternion(-0.6539009f, 0.2368175f, 0.2389088f, 0.6776825f)) } },
        {"MaceGold", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(0.0099939f, -0.2883632f, -0.0064756f), new Quaternion(-0.7070231f, -0.0007343f, -0.0004445f, 0.7071899f)) } },
        {"MaceGold_BloodLightning", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(0.0100054f, -0.2883632f, -0.0064792f), new Quaternion(-0.7070231f, -0.0007342f, -0.0004447f, 0.70719f)) } },
        {"MaceGold_FrostFire", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(0.0099987f, -0.2883618f, -0.0064793f), new Quaternion(-0.7070233f, -0.0007338f, -0.0004438f, 0.7071898f)) } },
        {"MaceIron", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(0.0044673f, -0.3829359f, 0.0019999f), new Quaternion(-0.7071066f, -0.0007923f, 0.0007327f, 0.7071061f)) } },
        {"MaceNeedle", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(-0.0151503f, -0.4883956f, -0.001934f), new Quaternion(-0.7047134f, -0.0332634f, -0.0356554f, 0.7078144f)) } },
        {"MaceSilver", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(-0.0006064f, -0.3117379f, 0.0049983f), new Quaternion(-0.7071062f, -0.0000001f, 0.0000008f, 0.7071074f)) } },
        {"MaceWood", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(-0.0057854f, -0.2714747f, 0.0000658f), new Quaternion(-0.5466436f, -0.4469108f, -0.4496104f, 0.547085f)) } },
        {"PickaxeAntler", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.Tool, new Vector3(-0.000003f, -0.3346205f, -0.0632882f), new Quaternion(-0.4743692f, 0.4601691f, 0.5257177f, 0.5355737f)) } },
        {"PickaxeBlackMetal", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.Tool, new Vector3(-0.0049969f, -0.2342149f, -0.0308265f), new Quaternion(-0.4680018f, 0.4680046f, 0.5300695f, 0.5300683f)) } },
        {"PickaxeIron", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.Tool, new Vector3(-0.0000003f, -0.2854727f, 0.0130162f), new Quaternion(0.5130466f, -0.4995982f, -0.4883863f, -0.4986618f)) } },
        {"PickaxeStone", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.Tool, new Vector3(0.0000001f, -0.3359885f, -0.0202139f), new Quaternion(-0.3625693f, 0.6032587f, 0.5316797f, 0.4711041f)) } },
        {"ShieldBanded", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Shield, new Vector3(0.0236631f, -0.0248237f, 0.0440605f), new Quaternion(-0.104875f, 0.6905752f, 0.7075044f, 0.1074459f), 0.4952897f, 0.1233832f) } },
        {"ShieldBlackmetal", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Shield, new Vector3(-0.0723849f, 0.0286463f, 0.0366083f), new Quaternion(-0.1387932f, 0.6798818f, 0.7055165f, 0.1440264f), 0.5321556f, 0.1224032f) } },
        {"ShieldBlackmetalTower", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Shield, new Vector3(-0.0925721f, 0.0573487f, 0.0383893f), new Quaternion(-0.1644154f, 0.6944772f, 0.6816355f, 0.1613752f), 0.4947519f, 0.1321809f) } },
        {"ShieldBoneTower", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Shield, new Vector3(-0.0982324f, 0.3002918f, 0.0899198f), new Quaternion(-0.1134456f, 0.7010829f, 0.6949582f, 0.1124545f), 0.4490098f, 0.2299424f) } },
        {"ShieldBronzeBuckler", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Shield, new Vector3(0.0126916f, -0.0054598f, 0.0117473f), new Quaternion(-0.1753958f, 0.6682376f, 0.6992894f, 0.1835461f), 0.2899269f, 0.1115332f) } },
        {"ShieldCarapace", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Shield, new Vector3(-0.1219076f, 0.1395857f, 0.0275818f), new Quaternion(-0.0629145f, 0.697733f, 0.7107064f, 0.0640844f), 0.3552906f, 0.2636979f) } },
        {"ShieldCarapaceBuckler", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Shield, new Vector3(0.0212652f, 0.0653333f, -0.0754932f), new Quaternion(-0.2067852f, 0.5585572f, 0.7533105f, 0.2788854f), 0.4092388f, 0.3750901f) } },
        {"ShieldFlametal", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Shield, new Vector3(0.0035965f, 0.011987f, 0.0823087f), new Quaternion(-0.1169289f, 0.6973221f, 0.697419f, 0.1169452f), 0.5950444f, 0.1291598f) } },
        {"ShieldFlametalTower", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Shield, new Vector3(-0.1019683f, 0.0227838f, 0.0858057f), new Quaternion(-0.1621007f, 0.7070423f, 0.6709346f, 0.1538224f), 0.5475804f, 0.1292205f) } },
        {"ShieldGold", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Shield, new Vector3(0.0035938f, 0.0119821f, 0.0906763f), new Quaternion(-0.1169349f, 0.6973176f, 0.6974213f, 0.1169523f), 0.4742767f, 0.0820926f) } },
        {"ShieldGoldBuckler", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Shield, new Vector3(0.0130729f, -0.005867f, 0.053954f), new Quaternion(-0.1689681f, 0.6607732f, 0.7085218f, 0.181178f), 0.3779188f, 0.0596538f) } },
        {"ShieldGoldTower", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Shield, new Vector3(-0.080764f, 0.1260639f, 0.0994244f), new Quaternion(-0.1620893f, 0.7070142f, 0.6709663f, 0.153825f), 0.8016753f, 0.09608f) } },
        {"ShieldIronBuckler", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Shield, new Vector3(0.0127234f, -0.0060031f, 0.0113196f), new Quaternion(-0.173844f, 0.6628071f, 0.7045009f, 0.1847797f), 0.3179005f, 0.1691508f) } },
        {"ShieldIronSquare", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Shield, new Vector3(0.03003f, -0.5583814f, -0.4780842f), new Quaternion(-0.0011581f, 0.9999758f, 0.0068633f, 0.0000079f), 0.3495134f, 0.1506122f) } },
        {"ShieldIronTower", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Shield, new Vector3(-0.0778662f, 0.0909395f, 0.047932f), new Quaternion(-0.0773648f, 0.6794419f, 0.7249548f, 0.0825471f), 0.4762389f, 0.0983746f) } },
        {"ShieldKnight", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Shield, new Vector3(0.095155f, 0.0000001f, -0.0269857f), new Quaternion(-0.0527556f, 0.7051359f, 0.7051362f, 0.0527556f), 0.6521609f, 0.1231075f) } },
        {"ShieldRoots", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Shield, new Vector3(0.0077768f, 0.0156847f, 0.051667f), new Quaternion(-0.1067518f, 0.7014276f, 0.6966788f, 0.106029f), 0.4882488f, 0.1717593f) } },
        {"ShieldSerpentscale", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Shield, new Vector3(-0.0682551f, 0.3349124f, 0.0065855f), new Quaternion(-0.1337303f, 0.6977679f, 0.6911512f, 0.1324622f), 0.2949513f, 0.1971669f) } },
        {"ShieldSilver", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Shield, new Vector3(-0.0899293f, -0.01175f, 0.0779502f), new Quaternion(-0.0759434f, 0.6977307f, 0.708141f, 0.0770765f), 0.3835702f, 0.0850189f) } },
        {"ShieldWood", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Shield, new Vector3(0.0236401f, -0.0248149f, 0.0495259f), new Quaternion(-0.1050593f, 0.6905764f, 0.7074486f, 0.1076261f), 0.4189983f, 0.0750204f) } },
        {"ShieldWoodTower", new[] { new Tuning(PackModelRules.CarrySlot.Shield, PackModelRules.CarrySlot.Shield, new Vector3(-0.1251294f, 0.0736289f, 0.0363645f), new Quaternion(-0.1522795f, 0.7026169f, 0.6793116f, 0.1472285f), 0.4168162f, 0.0625775f) } },
        {"SledgeCheat", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(-0.0160016f, -0.3750728f, -0.0347486f), new Quaternion(-0.70683f, -0.0000001f, -0.0000015f, 0.7073835f)) } },
        {"SledgeDemolisher", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(-0.000812f, -0.3923307f, 0.0019999f), new Quaternion(-0.7071055f, 0.0005005f, -0.0005065f, 0.7071077f)) } },
        {"SledgeGold", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(0.0008249f, -0.2067846f, 0.0048096f), new Quaternion(-0.7094083f, -0.0007722f, 0.0006456f, 0.704797f)) } },
        {"SledgeGold_BloodLightning", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(0.0008255f, -0.2067864f, 0.0047996f), new Quaternion(-0.7094085f, -0.0007724f, 0.0006459f, 0.7047969f)) } },
        {"SledgeGold_FrostFire", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(0.0008355f, -0.2067852f, 0.0048074f), new Quaternion(-0.7094084f, -0.0007723f, 0.0006458f, 0.704797f)) } },
        {"SledgeIron", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(0.0000058f, -0.275105f, 0.0016801f), new Quaternion(-0.7068301f, -0.0000002f, -0.0000005f, 0.7073834f)) } },
        {"SledgeStagbreaker", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(0.8732661f, -0.0218558f, 0.0286265f), new Quaternion(0.5105907f, 0.5094793f, -0.4876821f, -0.4918274f)) } },
        {"SledgeWood", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(0.00022f, -0.3328728f, -0.0062998f), new Quaternion(-0.7085621f, -0.0048899f, -0.0078316f, 0.705588f)) } },
        {"SpearBronze", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(-0.000001f, 0.3264235f, 0.001941f), new Quaternion(-0.7071386f, -0.0000014f, -0.000001f, 0.707075f)) } },
        {"SpearCarapace", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(0.0030108f, 0.2768466f, 0.0057496f), new Quaternion(-0.7055891f, -0.0012182f, -0.0043972f, 0.7086065f)) } },
        {"SpearChitin", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(-0.0001083f, 0.2295519f, 0.0020001f), new Quaternion(0.5002696f, 0.499719f, 0.5002804f, -0.4997308f)) } },
        {"SpearElderbark", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(0.0081882f, 0.3137139f, 0.0196524f), new Quaternion(-0.7071626f, -0.0034996f, -0.0032871f, 0.7070346f)) } },
        {"SpearFlint", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(-0.0000241f, 0.3356905f, 0.0020204f), new Quaternion(-0.7071098f, -0.0064003f, -0.0064654f, 0.7070452f)) } },
        {"SpearGold", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(-0.0002409f, 0.1334608f, 0.0230045f), new Quaternion(-0.7068768f, 0.0035585f, 0.0023418f, 0.7073239f)) } },
        {"SpearGold_BloodLightning", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(-0.0002265f, 0.1334617f, 0.0230036f), new Quaternion(-0.7068771f, 0.0035548f, 0.0023388f, 0.7073236f)) } },
        {"SpearGold_FrostFire", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(-0.0002346f, 0.1334611f, 0.0230124f), new Quaternion(-0.7068767f, 0.0035531f, 0.002336f, 0.707324f)) } },
        {"SpearSplitner", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(0.0008798f, 0.7366157f, -0.0014293f), new Quaternion(-0.7071864f, -0.0109825f, -0.0116567f, 0.7068457f)) } },
        {"SpearSplitner_Blood", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(-0.0003249f, 0.7333884f, 0.0156751f), new Quaternion(-0.7073995f, -0.0017841f, -0.0024556f, 0.7068074f)) } },
        {"SpearSplitner_Lightning", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(0.0002806f, 0.7527895f, -0.0164212f), new Quaternion(-0.7075131f, -0.0041586f, -0.0049195f, 0.7066709f)) } },
        {"SpearSplitner_Nature", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(-0.000204f, 0.7346509f, 0.0154225f), new Quaternion(-0.7072919f, -0.002199f, -0.0028781f, 0.7069123f)) } },
        {"SpearWolfFang", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(-0.0039183f, 0.1364981f, 0.0073433f), new Quaternion(-0.5582336f, 0.4337353f, 0.4338486f, 0.5585914f)) } },
        {"SpearWood", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(-0.0129883f, 0.6963996f, 0.0002668f), new Quaternion(-0.6830479f, 0.1828843f, 0.1830591f, 0.6829994f)) } },
        {"SwordBlackmetal", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(0.0222491f, -0.5029919f, 0.0030943f), new Quaternion(-0.7079806f, 0.0030816f, -0.0035768f, 0.7062161f)) } },
        {"SwordBronze", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(-0.0000003f, -0.3638411f, 0.0020003f), new Quaternion(-0.707107f, -0.0000002f, 0.0000025f, 0.7071066f)) } },
        {"SwordCheat", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(-0.0000033f, -0.5422233f, 0.0019994f), new Quaternion(-0.7071067f, -0.0000005f, -0.0000005f, 0.7071068f)) } },
        {"SwordDyrnwyn", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(-0.0042011f, -0.5333133f, 0.0039958f), new Quaternion(-0.7071071f, 0.0000005f, 0.0000017f, 0.7071064f)) } },
        {"SwordGold", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(-0.003665f, -0.5371108f, 0.0036695f), new Quaternion(-0.706913f, 0.0003024f, 0.0002202f, 0.7073004f)) } },
        {"SwordGold_BloodLightning", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(-0.0036648f, -0.5371118f, 0.0036691f), new Quaternion(-0.7069132f, 0.0003024f, 0.0002209f, 0.7073002f)) } },
        {"SwordGold_FrostFire", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(-0.0036723f, -0.5371093f, 0.0036666f), new Quaternion(-0.7069133f, 0.0003003f, 0.0002189f, 0.7073001f)) } },
        {"SwordIron", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(0.0000012f, -0.5422246f, 0.0019994f), new Quaternion(-0.7071068f, -0.0000028f, -0.0000027f, 0.7071068f)) } },
        {"SwordIronFire", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(-0.0000022f, -0.5422292f, 0.0019996f), new Quaternion(-0.7071066f, 0.0000051f, 0.0000049f, 0.707107f)) } },
        {"SwordMistwalker", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(0.0009928f, -0.5388896f, 0.0005308f), new Quaternion(-0.7067596f, -0.0017201f, -0.0019977f, 0.7074489f)) } },
        {"SwordNiedhogg", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(-0.0029295f, -0.5563014f, 0.0039309f), new Quaternion(-0.7070532f, -0.0000006f, 0.0000003f, 0.7071603f)) } },
        {"SwordNiedhoggBlood", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(-0.0042026f, -0.5553141f, 0.0039999f), new Quaternion(-0.7071052f, -0.0001882f, -0.0001906f, 0.7071084f)) } },
        {"SwordNiedhoggLightning", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(-0.004216f, -0.5559389f, 0.0039595f), new Quaternion(-0.7070972f, -0.0037828f, -0.0037803f, 0.7070961f)) } },
        {"SwordNiedhoggNature", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(-0.004748f, -0.5562957f, 0.003938f), new Quaternion(-0.7070508f, 0.0004235f, -0.0004802f, 0.7071624f)) } },
        {"SwordSilver", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(0.0000054f, -0.5298765f, 0.0019998f), new Quaternion(-0.7071069f, 0.0000021f, 0.0000025f, 0.7071066f)) } },
        {"SwordWood", new[] { new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Melee, new Vector3(-0.000816f, -0.3920894f, 0.0081207f), new Quaternion(-0.7074762f, 0.0012583f, -0.0034553f, 0.7067276f)) } },
        {"THSwordGold", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(0.0006255f, -0.4214996f, 0.0019774f), new Quaternion(-0.707089f, 0.0001693f, 0.0001987f, 0.7071245f)) } },
        {"THSwordGold_BloodLightning", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(0.0006198f, -0.4214955f, 0.0019779f), new Quaternion(-0.7070894f, 0.0001659f, 0.0001952f, 0.7071241f)) } },
        {"THSwordGold_FrostFire", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(0.0006191f, -0.4215011f, 0.0019725f), new Quaternion(-0.7070889f, 0.0001667f, 0.0001954f, 0.7071246f)) } },
        {"THSwordKrom", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(0.0000319f, -0.4200057f, 0.0019632f), new Quaternion(-0.7070196f, -0.0000664f, 0.0000948f, 0.7071939f)) } },
        {"THSwordSlayer", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(-0.0006644f, -0.4162364f, 0.0008992f), new Quaternion(-0.7070172f, 0.0033569f, 0.0015616f, 0.7071867f)) } },
        {"THSwordSlayerBlood", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(0.0000004f, -0.414748f, 0.0010011f), new Quaternion(-0.707107f, 0.0000012f, 0.0000017f, 0.7071065f)) } },
        {"THSwordSlayerLightning", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(0.0000142f, -0.3984998f, 0.0009888f), new Quaternion(-0.7070978f, 0.000351f, 0.000392f, 0.7071156f)) } },
        {"THSwordSlayerNature", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(-0.0006334f, -0.4162425f, 0.0009486f), new Quaternion(-0.7070513f, 0.0043252f, 0.0029041f, 0.7071431f)) } },
        {"THSwordWood", new[] { new Tuning(PackModelRules.CarrySlot.TwoHand, PackModelRules.CarrySlot.TwoHand, new Vector3(0.0006973f, -0.4499221f, -0.0071121f), new Quaternion(-0.7068505f, -0.0022813f, 0.001703f, 0.7073573f)) } },
        {"Torch", new[]
        {
            new Tuning(PackModelRules.CarrySlot.Melee, PackModelRules.CarrySlot.Tool, new Vector3(0.0000006f, -0.2950487f, 0.0009632f), new Quaternion(-0.0001075f, 0.7057652f, 0.7084458f, 0.0001089f)),
            new Tuning(PackModelRules.CarrySlot.Tool, PackModelRules.CarrySlot.Tool, new Vector3(0.0000006f, -0.2950487f, 0.0009632f), new Quaternion(-0.0001075f, 0.7057652f, 0.7084458f, 0.0001089f))
        } }
    };

    /// <summary>
    /// Immutable placement entry. TryGet returns default(Tuning) when it fails, so callers must
    /// check its bool result rather than read the fields of a failed lookup.
    /// </summary>
    public readonly struct Tuning
    {
        /// <summary>
        /// Slot is what TryGet matches a request against. Seat plays no part in matching, and in
        /// this file its only use is to decide Scale.
        /// </summary>
        public readonly PackModelRules.CarrySlot Slot, Seat;
        /// <summary>
        /// Unscaled value exactly as written in the lookup. Read SeatedPosition to get it with the
        /// seat's scale applied.
        /// </summary>
        public readonly Vector3 Position;
        /// <summary>
        /// Used as stored. Nothing here normalises it or applies Scale to it.
        /// </summary>
        public readonly Quaternion Rotation;
        /// <summary>
        /// Both are 0 for every entry built without the two optional arguments, which here means
        /// every entry not seated on Shield. RetainerPoint returns its point unchanged for a
        /// halfWidth of 0 or less, so passing a 0 width there has no effect.
        /// </summary>
        public readonly float ShieldHalfWidth, ShieldDepth;
        /// <summary>
        /// Computed on each read from Seat, not from Slot: 0.8 for TwoHand or Atgeir seats, 1
        /// otherwise. Cultivator is matched in the TwoHand slot but seated on Tool, so it gets 1.
        /// BattleaxeWood is seated on TwoHand and gets 0.8.
        /// </summary>
        public float Scale => Seat == PackModelRules.CarrySlot.TwoHand
            || Seat == PackModelRules.CarrySlot.Atgeir ? 0.8f : 1f;
        /// <summary>
        /// Every component of Position is multiplied by Scale. SwordIron is seated on Melee and
        /// keeps (0.0000012, -0.5422246, 0.0019994). SledgeIron is seated on TwoHand, so
        /// (0.0000058, -0.275105, 0.0016801) × 0.8 gives about (0.0000046, -0.220084, 0.0013441).
        /// </summary>
        public Vector3 SeatedPosition => Position * Scale;

        /// <summary>
        /// The shield arguments are optional so entries that are not seated on Shield can omit them
        /// and get 0.
        /// </summary>
        public Tuning(PackModelRules.CarrySlot slot, PackModelRules.CarrySlot seat,
            Vector3 position, Quaternion rotation, float shieldHalfWidth = 0f,
            float shieldDepth = 0f)
        {
            // Every argument is stored as given with no checks, so a negative width or a non-unit
            // rotation is kept unchanged.
            Slot = slot;
            Seat = seat;
            Position = position;
            Rotation = rotation;
            ShieldHalfWidth = shieldHalfWidth;
            ShieldDepth = shieldDepth;
        }
    }

    /// <summary>
    /// Looks up the name, then scans that name's entries in array order and returns the first whose
    /// Slot equals slot. It returns false, with tuning left at default, for a null name, an unknown
    /// name, or a known name with no entry for that slot. For example, Torch with Melee returns its
    /// first entry, Torch with Tool returns its second, and Torch with Bow returns false.
    /// </summary>
    public static bool TryGet(string prefab, PackModelRules.CarrySlot slot, out Tuning tuning)
    {
        // The out value is set before any check so that every false path hands back default.
        tuning = default;
        // The null check must come first, because Dictionary.TryGetValue throws
        // ArgumentNullException for a null key. An empty string simply finds nothing and returns
        // false.
        if (prefab == null || !Items.TryGetValue(prefab, out Tuning[] values)) return false;
        // Linear scan. No array in the lookup holds more than two entries.
        foreach (Tuning candidate in values)
        {
            // Only Slot is compared, so an item is found under the slot it is listed for even when
            // its Seat is a different slot.
            if (candidate.Slot != slot) continue;
            // The first match wins, so the order of entries within an array decides the result.
            tuning = candidate;
            return true;
        }
        // Reached when the name is known but has no entry for the requested slot.
        return false;
    }

    /// <summary>
    /// True only when the item is packed and no tuning was found. Of the four input pairs, only
    /// (true, false) gives true: unpacked items are never hidden, and packed items that have a
    /// tuning stay visible.
    /// </summary>
    public static bool Hide(bool packed, bool tuned) => packed && !tuned;

    /// <summary>
    /// Concatenation calls the enum's ToString, so CarrySlot.Melee gives "Socket_Melee". A numeric
    /// value that is not a defined member gives its digits instead, for example "Socket_42".
    /// </summary>
    public static string Socket(PackModelRules.CarrySlot slot) => "Socket_" + slot;

    /// <summary>
    /// Maps run onto sectors 0 to 7 by rounding run × 7. It leaves the point alone in the end
    /// sectors or when halfWidth is not positive. Otherwise it moves x along its own sign by an
    /// amount derived from halfWidth, and in the four middle sectors it also moves z by an amount
    /// derived from frontDepth. Vector3 is a struct passed by value, so the caller's vector is not
    /// changed; the adjusted copy is returned.
    /// </summary>
    public static Vector3 RetainerPoint(Vector3 point, float run, float halfWidth, float frontDepth)
    {
        // run × 7 is widened to double and rounded with Math.Round's default to-even rule, so
        // exact halves go to the even sector: run 0.5 gives 3.5, which rounds to 4. A run below 0
        // or above 1 gives a sector below 0 or above 7, and the next line treats those like the
        // ends.
        int sector = (int)Math.Round(run * 7f);
        // The ends and non-positive widths return the input untouched. For example, run 0.05 gives
        // 0.35, which rounds to 0, and run 0.95 gives 6.65, which rounds to 7; both return the
        // point unchanged.
        if (halfWidth <= 0f || sector <= 0 || sector >= 7) return point;
        // Sectors 3 and 4 are the middle two of 0–7, covering run values of roughly 0.36 to 0.64.
        // They count as front and get the smaller x shift below.
        bool front = sector is 3 or 4;
        // Front sectors shift x by halfWidth / 2 − 0.09; other sectors shift it by halfWidth −
        // 0.125. With halfWidth 0.4952897, sector 4 adds 0.1576449 to a positive x (0.3 becomes
        // 0.4576449), while sector 1 adds 0.3702897. An x of exactly 0 stays 0 because Math.Sign
        // returns 0. A NaN x makes Math.Sign throw ArithmeticException. The shift is away from 0
        // only when halfWidth is above 0.18 in front sectors and above 0.125 in the others;
        // smaller widths move x toward 0.
        point.x += Math.Sign(point.x) * ((front ? halfWidth * .5f : halfWidth) - (front ? .09f : .125f));
        // Sectors 2 to 5 also add 0.015 − frontDepth to z. With frontDepth 0.1233832, z drops by
        // 0.1083832. A frontDepth below 0.015 raises z instead. Sectors 1 and 6 keep z, so only x
        // changes there.
        if (sector is >= 2 and <= 5) point.z += .015f - frontDepth;
        // Returns the adjusted copy. The caller must store this result to use it.
        return point;
    }

}
