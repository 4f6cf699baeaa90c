/*
 * Checks that MW items never reach a save as themselves. An inventory writes each MW item as
 * several plain-material rows that each carry a single envelope entry. Loose drops and item stands
 * are rewritten only in the bytes handed to the save. Loading turns all of them back into the
 * original items. Damaged envelopes fall back to their plain materials, while container bytes the
 * reader refuses are kept as stored. Helpers save through ZPackage, reload into a scratch
 * inventory or a restarted game, and parse world saves. Each test restores the player's inventory
 * or restarts the game after spawning objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyriBex.Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CyriBex.Equipment.Tests
{
    /// <summary>MW items are saved as plain materials and load back as themselves.</summary>
    [Collection("game")]
    public class PersistenceTests
    {
        /// <summary>
        /// This is the one custom-data key every saved row carries. Raw rows must have exactly this
        /// key, and properly loaded items must not have it.
        /// </summary>
        private const string Envelope = "cyribex.equipment.envelope.v1";
        private readonly GameFixture _game;
        public PersistenceTests(GameFixture game) { _game = game; }

        /// <summary>
        /// Prefab and ZDO values are compared as the game's stable hash of a name.
        /// </summary>
        private static int Hash(string name) => name.GetStableHashCode();
        private static GameObject Prefab(string name) => ObjectDB.instance.GetItemPrefab(name);
        private static Dictionary<string, string> Data(ItemDrop.ItemData item) => new Dictionary<string, string>(item.m_customData);
        /// <summary>
        /// This is an expression-bodied property, so each use builds a new Rare value and no test
        /// can change another test's copy.
        /// </summary>
        private static RarityData Rare => new RarityData { Tier = Tier.Rare, Damage = 1.2f, Armor = 1f, Block = 1f, Durability = 1.1f };

        private static byte[] Save(Inventory inventory)
        {
            // Writes the inventory the same way the player's save path does and returns the bytes.
            var pkg = new ZPackage();
            inventory.Save(pkg);
            return pkg.GetArray();
        }

        private static Inventory Raw(byte[] bytes)
        {
            // Loads bytes into a separate 8 by 4 inventory named raw. The tests read and edit its
            // rows as they were stored.
            var raw = new Inventory("raw", null, 8, 4);
            raw.Load(new ZPackage(bytes));
            return raw;
        }

        /// <summary>Runs body with the player's inventory emptied, then puts the player's own items back.</summary>
        private void WithInventory(Action<Inventory> body)
        {
            Inventory inventory = _game.Player.GetInventory();
            // Kept is a copy of the player's items, so they survive the Clear. The finally block
            // puts them back and calls Changed, even if body threw.
            var kept = inventory.GetAllItems().ToList();
            inventory.m_inventory.Clear();
            try { body(inventory); }
            finally
            {
                inventory.m_inventory.Clear();
                inventory.m_inventory.AddRange(kept);
                inventory.Changed();
            }
        }

        /// <summary>A sword with rarity and sockets and a ring, saved through the player's save path.</summary>
        private static byte[] SaveTwoItems(Inventory inventory)
        {
            // The sword is given Rare and must also carry sockets. The ring is moved to cell 7,3,
            // so a non-default grid position has to survive the round trip.
            ItemDrop.ItemData sword = inventory.AddItem(Prefab("MW_SwordGale"), 1);
            Rarity.Set(sword, Rare);
            Assert.True(Sockets.TryGet(sword, out _));
            ItemDrop.ItemData ring = inventory.AddItem(Prefab("MW_RingHearth"), 1);
            // The player drags the ring to an empty cell.
            Assert.True(inventory.MoveItemToThis(inventory, ring, 1, 7, 3));
            return Save(inventory);
        }

        [Fact]
        public void PlayerInventorySavesMaterialsWithEnvelopesAndLoadsTheOriginals() => WithInventory(inventory =>
        {
            // Before is captured after saving, keyed by prefab name, so it holds exactly the state
            // the bytes describe.
            byte[] saved = SaveTwoItems(inventory);
            var before = inventory.GetAllItems().ToDictionary(i => i.m_dropPrefab.name, i => (Data(i), i.m_gridPos));
            Assert.Equal(2, inventory.NrOfItems());

            // Two items must come out as more than two rows. Every row must be a non-MW prefab
            // whose only custom-data key is the envelope.
            List<ItemDrop.ItemData> rows = Raw(saved).GetAllItems();
            Assert.True(rows.Count > 2);
            Assert.All(rows, row => Assert.False(row.m_dropPrefab.name.StartsWith("MW_", StringComparison.Ordinal)));
            Assert.All(rows, row => Assert.Equal(new[] { Envelope }, row.m_customData.Keys));

            // Loading the same bytes into the cleared player inventory must bring back both
            // prefabs. Each must have identical custom data and the same grid position.
            inventory.m_inventory.Clear();
            inventory.Load(new ZPackage(saved));
            var after = inventory.GetAllItems().ToDictionary(i => i.m_dropPrefab.name, i => (Data(i), i.m_gridPos));
            Assert.Equal(before.Keys.OrderBy(k => k), after.Keys.OrderBy(k => k));
            foreach (var pair in before)
            {
                Assert.Equal(pair.Value.Item1, after[pair.Key].Item1);
                Assert.Equal(pair.Value.m_gridPos, after[pair.Key].m_gridPos);
            }
        });

        /// <summary>Every broken bundle loads as its plain materials, each saved row kept.</summary>
        [Theory]
        [InlineData("flip-digest")]
        [InlineData("not-base64")]
        [InlineData("missing-fragment")]
        [InlineData("extra-fragment")]
        [InlineData("duplicate-fragment")]
        [InlineData("wrong-count")]
        public void BrokenEnvelopesLoadAsPlainMaterials(string damage) => WithInventory(inventory =>
        {
            // One sword is saved and reloaded as raw rows, so the test can damage those rows.
            inventory.AddItem(Prefab("MW_SwordGale"), 1);
            Inventory raw = Raw(Save(inventory));
            List<ItemDrop.ItemData> rows = raw.GetAllItems();
            ItemDrop.ItemData first = rows[0];
            string envelope = first.m_customData[Envelope];
            switch (damage)
            {
                // Flip-digest swaps the character ten places from the end of the first row's
                // envelope between A and B. The result always differs from the original character.
                case "flip-digest":
                    int at = envelope.Length - 10;
                    first.m_customData[Envelope] = envelope.Substring(0, at) + (envelope[at] == 'A' ? 'B' : 'A') + envelope.Substring(at + 1);
                    break;
                // Not-base64 replaces the first character with '#'.
                case "not-base64": first.m_customData[Envelope] = "#" + envelope.Substring(1); break;
                // Missing-fragment drops the last row. Extra-fragment adds a copy of the first row
                // at the free cell 7,3.
                case "missing-fragment": rows.RemoveAt(rows.Count - 1); break;
                case "extra-fragment":
                    ItemDrop.ItemData copy = first.Clone();
                    copy.m_gridPos = new Vector2i(7, 3);
                    rows.Add(copy);
                    break;
                // Duplicate-fragment puts a copy of row 2 in row 1's place, so one fragment
                // appears twice and another is gone.
                case "duplicate-fragment":
                    ItemDrop.ItemData twin = rows[2].Clone();
                    twin.m_gridPos = rows[1].m_gridPos;
                    rows[1] = twin;
                    break;
                // Wrong-count raises the first row's stack by one.
                case "wrong-count": first.m_stack++; break;
            }
            // Expected lists every damaged row as a sorted pair of prefab name and stack. The load
            // must yield exactly those rows as plain items, none merged, dropped or restored.
            var expected = rows.Select(r => (r.m_dropPrefab.name, r.m_stack)).OrderBy(r => r).ToList();

            inventory.m_inventory.Clear();
            // The damaged rows are saved again through raw and then loaded into the player's
            // inventory.
            inventory.Load(new ZPackage(Save(raw)));
            var loaded = inventory.GetAllItems().Select(i => (i.m_dropPrefab.name, i.m_stack)).OrderBy(r => r).ToList();
            Assert.Equal(expected, loaded);
        });

        /// <summary>
        /// Saves the world and hands the bytes to saved, removes what the test spawned, then loads the save into a
        /// fresh session; returns the objects the load created.
        /// </summary>
        private List<GameObject> SaveAndLoadFresh(Action<byte[]> saved, params GameObject[] spawned)
        {
            byte[] world;
            // World is assigned inside the call, so saved sees the very bytes that are loaded
            // later. Spawned objects are destroyed in finally so they never carry into the fresh
            // session.
            try { saved(world = ZNet.instance.SaveWorld()); }
            finally { foreach (GameObject go in spawned) Object.Destroy(go); }
            _game.Restart();
            ZNet.instance.LoadWorld(world);
            // Every loaded ZDO with a live instance yields its game object. ZDOs without one are
            // skipped.
            return ZDOMan.instance.m_objectsByID.Values.Select(z => ZNetScene.instance.FindInstance(z))
                .Where(view => view != null).Select(view => view.gameObject).ToList();
        }

        /// <summary>The saved objects as SaveChunks wrote them.</summary>
        private static Dictionary<ZDOID, ZDO> Written(byte[] world)
        {
            var pkg = new ZPackage(world);
            // The leading uint is skipped. Then comes a count of objects, each an id followed by
            // its serialized data. A repeated id replaces the earlier entry.
            pkg.ReadUInt();
            var result = new Dictionary<ZDOID, ZDO>();
            for (int n = pkg.ReadInt(); n > 0; n--)
            {
                var zdo = new ZDO { m_uid = pkg.ReadZDOID() };
                zdo.Deserialize(pkg);
                result[zdo.m_uid] = zdo;
            }
            return result;
        }

        private void EndFresh(List<GameObject> loaded)
        {
            // Unity's overloaded null check skips objects that are already destroyed.
            foreach (GameObject go in loaded) if (go != null) Object.Destroy(go);
            _game.Restart();
        }

        /// <summary>
        /// Each object is placed at its own x on the line z = 5, so the spawned objects stand
        /// apart.
        /// </summary>
        private static GameObject Spawn(string prefab, float x) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, 0f, 5f), Quaternion.identity);

        [Fact]
        public void ASingleStackDropLivesAsItsMaterialAndLoadsBackAsItself()
        {
            GameObject drop = Spawn("MW_Gem_Garnet", 3f);
            ItemDrop.ItemData gem = drop.GetComponent<ItemDrop>().m_itemData;
            // The mark lets the reloaded gem be picked out among every object the load creates.
            gem.m_customData["test.mark"] = "garnet";
            ZDO zdo = drop.GetComponent<ZNetView>().GetZDO();
            // Saving rewrites the live ZDO. Its prefab hash becomes Crystal's, and a non-empty
            // drop entry is stored beside it.
            ItemDrop.SaveToZDO(-1, gem, zdo);
            Assert.Equal(Hash("Crystal"), zdo.GetPrefab());
            Assert.NotEqual("", zdo.GetString("cyribex.equipment.drop.v1"));

            // This test has no checks on the written bytes. The drop is destroyed before the
            // restart, so only the save brings it back.
            List<GameObject> loaded = SaveAndLoadFresh(world => { }, drop);
            try
            {
                ItemDrop.ItemData back = loaded.Select(go => go.GetComponent<ItemDrop>()).Where(d => d != null)
                    .Select(d => d.m_itemData).Single(i => i.m_customData.TryGetValue("test.mark", out string mark) && mark == "garnet");
                Assert.Equal("MW_Gem_Garnet", back.m_dropPrefab.name);
                // The gem loads back as MW_Gem_Garnet, with no envelope left in its data.
                Assert.False(back.m_customData.ContainsKey(Envelope));
            }
            finally { EndFresh(loaded); }
        }

        [Fact]
        public void StandsAndMultiStackDropsAreProjectedOnlyInTheWrittenSave()
        {
            GameObject itemStand = Spawn("itemstand", 6f), armorStand = Spawn("ArmorStand", 9f), drop = Spawn("MW_SwordGale", 12f);
            // The sword data is a Rare clone of the prefab's data. Its drop prefab is set to the
            // sword, so the data names its own prefab.
            var sword = Prefab("MW_SwordGale").GetComponent<ItemDrop>().m_itemData.Clone();
            sword.m_dropPrefab = Prefab("MW_SwordGale");
            Rarity.Set(sword, Rare);
            ZDO item = itemStand.GetComponent<ZNetView>().GetZDO(), armor = armorStand.GetComponent<ZNetView>().GetZDO();
            ZDO loose = drop.GetComponent<ZNetView>().GetZDO();
            // The item stand saves with -1, and its item hash is set by hand. The armor stand
            // saves with 1, and the test expects the "1_item" and "1_itemData" keys.
            ItemDrop.SaveToZDO(-1, sword, item);
            item.Set(ZDOVars.s_item, Hash("MW_SwordGale"));
            ItemDrop.SaveToZDO(1, sword, armor);
            ItemDrop.ItemData lying = drop.GetComponent<ItemDrop>().m_itemData;
            // The loose drop gets the Rare sword's custom data before it is saved to its own ZDO.
            lying.m_customData = Data(sword);
            ItemDrop.SaveToZDO(-1, lying, loose);
            // Stored bytes and ids are copied before the save so they can be compared after the
            // reload.
            byte[] itemData = item.GetByteArray(ZDOVars.s_itemData), armorData = armor.GetByteArray("1_itemData");
            ZDOID itemId = item.m_uid, armorId = armor.m_uid, looseId = loose.m_uid;

            List<GameObject> loaded = SaveAndLoadFresh(world =>
            {
                // In the written bytes the stands have a zero item hash and null data, and the
                // loose drop's prefab is Bronze's. The live ZDOs still hold the sword at the same
                // moment.
                Dictionary<ZDOID, ZDO> written = Written(world);
                Assert.Equal(0, written[itemId].GetInt(ZDOVars.s_item));
                Assert.Null(written[itemId].GetByteArray(ZDOVars.s_itemData));
                Assert.Equal(0, written[armorId].GetInt("1_item"));
                Assert.Null(written[armorId].GetByteArray("1_itemData"));
                Assert.Equal(Hash("Bronze"), written[looseId].GetPrefab());
                Assert.Equal(Hash("MW_SwordGale"), item.GetInt(ZDOVars.s_item));
                Assert.Equal(armorData, armor.GetByteArray("1_itemData"));
                Assert.Equal(Hash("MW_SwordGale"), loose.GetPrefab());
            }, itemStand, armorStand, drop);
            try
            {

                // After the reload both stands hold the sword hash again, with byte-identical
                // data.
                ZDO itemBack = ZDOMan.instance.GetZDO(itemId), armorBack = ZDOMan.instance.GetZDO(armorId);
                Assert.Equal(Hash("MW_SwordGale"), itemBack.GetInt(ZDOVars.s_item));
                Assert.Equal(itemData, itemBack.GetByteArray(ZDOVars.s_itemData));
                Assert.Equal(Hash("MW_SwordGale"), armorBack.GetInt("1_item"));
                Assert.Equal(armorData, armorBack.GetByteArray("1_itemData"));
                // The loose drop is found by its saved id. It must come back as MW_SwordGale
                // carrying the same custom data as the Rare sword.
                ItemDrop dropBack = loaded.Single(go => go.GetComponent<ZNetView>().GetZDO().m_uid == looseId).GetComponent<ItemDrop>();
                Assert.Equal("MW_SwordGale", dropBack.m_itemData.m_dropPrefab.name);
                Assert.Equal(Data(sword), Data(dropBack.m_itemData));
            }
            finally { EndFresh(loaded); }
        }

        private static Container Chest(float x, out ZDO zdo)
        {
            // A wooden chest is placed at x on the line z = -5, and its ZDO is returned so tests
            // can write storage directly.
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), new Vector3(x, 0f, -5f), Quaternion.identity);
            zdo = go.GetComponent<ZNetView>().GetZDO();
            return go.GetComponent<Container>();
        }

        private static byte[] RingAndWood()
        {
            // One MW ring and seven Wood go into a 5 by 2 inventory, so a correct load yields
            // exactly two items.
            var source = new Inventory("source", null, 5, 2);
            source.AddItem(Prefab("MW_RingHearth"), 1);
            source.AddItem(Prefab("Wood"), 7);
            return Save(source);
        }

        [Fact]
        public void AContainerWithGarbageBytesIsLeftUntouchedWhileGoodAndLegacyOnesLoad()
        {
            byte[] stored = RingAndWood(), garbage = { 110, 0, 0, 0, 1, 0, 9, 9, 9 };
            Container good = Chest(15f, out ZDO goodZdo), legacy = Chest(18f, out ZDO legacyZdo), bad = Chest(21f, out ZDO badZdo);
            try
            {
                goodZdo.Set(ZDOVars.s_items, stored);
                Assert.True(good.Load());
                Assert.Equal(2, good.GetInventory().NrOfItems());

                // The legacy form stores the same bytes as a base64 string. Loading it rewrites
                // the entry as a byte array equal to stored and empties the string.
                legacyZdo.Set(ZDOVars.s_items, Convert.ToBase64String(stored));
                Assert.True(legacy.Load());
                Assert.Equal(2, legacy.GetInventory().NrOfItems());
                Assert.Equal(stored, legacyZdo.GetByteArray(ZDOVars.s_items));
                Assert.Equal("", legacyZdo.GetString(ZDOVars.s_items));

                // The bad chest first loads good bytes and so holds two items. Garbage then
                // replaces its storage, and Load returns false.
                badZdo.Set(ZDOVars.s_items, stored);
                Assert.True(bad.Load());
                badZdo.Set(ZDOVars.s_items, garbage);
                Assert.False(bad.Load());
                // After the refused load the chest rejects new items. Save leaves the very same
                // garbage array in place and the two earlier items stay. Exactly one warning names
                // the kept format.
                Assert.Null(bad.GetInventory().AddItem(Prefab("Stone"), 1));
                bad.Save();
                Assert.Equal(2, bad.GetInventory().NrOfItems());
                Assert.Same(garbage, badZdo.GetByteArray(ZDOVars.s_items));
                Assert.Single(GameStart.Warnings, w => w.Contains("Container keeps its stored format"));
            }
            finally
            {
                // The chests are destroyed and the game restarted, so the warning and the chest
                // state do not reach later tests.
                foreach (Container chest in new[] { good, legacy, bad }) Object.Destroy(chest.gameObject);
                _game.Restart();
            }
        }

        /// <summary>Each damaged record is refused as unreadable storage, which the container guards keep untouched.</summary>
        [Theory]
        [InlineData("version")]
        [InlineData("count")]
        [InlineData("truncated")]
        [InlineData("trailing")]
        [InlineData("flags")]
        [InlineData("prefab")]
        public void TheContainerReaderRefusesDamagedRecords(string damage)
        {
            var source = new Inventory("source", null, 5, 2);
            ItemDrop.ItemData wood = source.AddItem(Prefab("Wood"), 7);
            // Wood is given one custom-data entry, so its record carries custom data as well as
            // the prefab and stack.
            wood.m_customData["a"] = "1";
            List<byte> bytes = Save(source).ToList();
            // Names maps a prefab hash to its name through ObjectDB, or to null for an unknown
            // hash. The first Read checks that the undamaged bytes parse as a single Wood.
            Func<int, string> names = hash => ObjectDB.instance.GetItemPrefab(hash)?.name;
            Assert.Equal("Wood", ItemContainerRules.Read(bytes.ToArray(), names).Single().Prefab);
            // This is the offset of the first occurrence of Wood's hash, laid out by BitConverter.
            int woodAt = FindBytes(bytes, BitConverter.GetBytes(Hash("Wood")));
            switch (damage)
            {
                // Version sets the first byte to 99. Count rewrites bytes 4 and 5. Truncated cuts
                // the last three bytes. Trailing appends a zero. Flags sets the last byte to 2.
                // Prefab XORs the first byte of Wood's hash.
                case "version": bytes[0] = 99; break;
                case "count": bytes[4] = 0x01; bytes[5] = 0x20; break;
                case "truncated": bytes.RemoveRange(bytes.Count - 3, 3); break;
                case "trailing": bytes.Add(0); break;
                case "flags": bytes[bytes.Count - 1] = 2; break;
                case "prefab": bytes[woodAt] ^= 0x5A; break;
            }
            // Every kind of damage must make Read throw. The exception must also be one that
            // InvalidStorage classifies as unreadable, and its type name is the failure message.
            Exception error = Record.Exception(() => ItemContainerRules.Read(bytes.ToArray(), names));
            Assert.NotNull(error);
            Assert.True(ItemContainerRules.InvalidStorage(error), error.GetType().Name);
        }

        private static int FindBytes(List<byte> bytes, byte[] pattern)
        {
            // Scans every start position in order and returns the first full match. It throws when
            // the pattern is absent, so a layout change fails loudly.
            for (int i = 0; i + pattern.Length <= bytes.Count; i++)
                if (pattern.Select((b, j) => bytes[i + j] == b).All(x => x)) return i;
            throw new InvalidOperationException("pattern not found");
        }

        [Fact]
        public void RetiredRunesLoadAsCoal() => WithInventory(inventory =>
        {
            // Retired names resolve to the Coal prefab, whether looked up by name or by hash.
            Assert.Equal("Coal", ObjectDB.instance.GetItemPrefab("MW_RuneDust").name);
            Assert.Equal("Coal", ObjectDB.instance.GetItemPrefab(Hash("MW_Rune_Warding_II")).name);
            // A bare GameObject with a retired rune's name becomes the drop prefab of Coal's item
            // data, along with rune type and tier entries, so the save writes the rune's name. The
            // object is destroyed before loading.
            var retired = new GameObject("MW_Rune_Swiftness_III");
            var old = new Inventory("old", null, 8, 4);
            ItemDrop.ItemData rune = Prefab("Coal").GetComponent<ItemDrop>().m_itemData.Clone();
            rune.m_dropPrefab = retired;
            rune.m_customData[RuneRules.RuneItemTypeKey] = "Swiftness";
            rune.m_customData[RuneRules.RuneItemTierKey] = "3";
            old.m_inventory.Add(rune);
            byte[] saved = Save(old);
            Object.Destroy(retired);

            inventory.Load(new ZPackage(saved));
            ItemDrop.ItemData coal = Assert.Single(inventory.GetAllItems());
            Assert.Equal("Coal", coal.m_dropPrefab.name);
            // The rune loads as a single Coal, and every custom-data entry is removed.
            Assert.Empty(coal.m_customData);
        });
    }
}
