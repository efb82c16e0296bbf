/*
 * Verifies what a fresh start sets up. The config file is written with its default values. Biddy
 * and the plushie are added to every level's enemy and scrap lists with their configured weights,
 * the gift joins the item list and the terminal answers "biddy". The test then checks that
 * BiddyAssets holds the game's own mesh, materials, flash prefab and sounds, taken from the gift
 * box and stun grenade items.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace CybeNia.Tests;

public class StartTests
{
    [Fact]
    public void TheStartRegistersBiddyTheGiftAndThePlushieAndBorrowsTheGamesAssets()
    {
        World.Fresh();
        string cfg = File.ReadAllText(Path.Combine(World.ConfigDir, "CybeNia.cfg"));
        foreach (string line in new[] { "GiftValue = 50", "CameoChance = 0.1", "PlushieMinValue = 20", "PlushieMaxValue = 40", "ModelScale = 1.5", "DriveBySpeed = 40", "SpawnWeight = 30" })
            Assert.Contains(line, cfg);

        StartOfRound round = StartOfRound.Instance;
        Assert.All(round.levels, l => Assert.Contains(l.Enemies, e => e.enemyType == BiddyAssets.BiddyType && e.rarity == Plugin.SpawnWeight.Value));
        Assert.All(round.levels, l => Assert.Contains(l.spawnableScrap, s => s.spawnableItem == BiddyAssets.PlushieItem && s.rarity == Plugin.PlushieRarity.Value));
        Assert.Contains(BiddyAssets.GiftItem, round.allItemsList.itemsList);
        Assert.StartsWith("CYBENIA", StandInGame.Terminal("biddy"));

        // The gift box is found by its GiftBoxItem component; the gift prefab must share its mesh
        // instance and have the same material list.
        Item giftBox = round.allItemsList.itemsList.First(i => i.spawnPrefab && i.spawnPrefab.GetComponent<GiftBoxItem>());
        Assert.Same(giftBox.spawnPrefab.GetComponent<MeshFilter>().sharedMesh, BiddyAssets.GiftPrefab.GetComponent<MeshFilter>().sharedMesh);
        Assert.Equal(giftBox.spawnPrefab.GetComponent<MeshRenderer>().sharedMaterials, BiddyAssets.GiftPrefab.GetComponent<MeshRenderer>().sharedMaterials);
        // The egg item also carries StunGrenadeItem, so it is excluded by name to reach the
        // grenade whose explosion prefab is shared; the egg then supplies the vanish pop sound.
        Item stun = round.allItemsList.itemsList.First(i => i.spawnPrefab && i.spawnPrefab.GetComponent<StunGrenadeItem>() && !i.itemName.ToLower().Contains("egg"));
        Assert.Same(stun.spawnPrefab.GetComponent<StunGrenadeItem>().stunGrenadeExplosion, BiddyAssets.FlashPrefab);
        Assert.NotNull(BiddyAssets.SfxGroup);
        Assert.NotNull(BiddyAssets.SpinUp);
        Item egg = round.allItemsList.itemsList.First(i => i.itemName.ToLower().Contains("egg"));
        Assert.Same(egg.spawnPrefab.GetComponent<StunGrenadeItem>().explodeSFX, BiddyAssets.VanishPop);
        Assert.Equal("Biddy's peace offering?", BiddyAssets.GiftItem.itemName);
    }
}
