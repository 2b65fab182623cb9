/*
 * Drives the game headlessly through CoreHost and EngineLoop. Each test makes a well-fed player,
 * then brings creatures in either through the spawn console command or by instantiating their
 * prefab well ahead of the player. It then advances the world frame by frame until a condition
 * holds or a fixed time runs out. Tests that change a shared config entry save its value first and
 * put it back in a finally block, followed by Clear, so no later test inherits the setting, the
 * creatures or the loot. Creatures are found by prefab name among the living characters, and
 * ground loot is counted by summing the stacks of matching item drops.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using FennoTia.Bestiary;
using FennoTia.Core;
using FennoTia.Rules;
using UnityEngine;
using Xunit;

namespace Icewindheim.Tests;

// The Bestiary jobs: creatures with their configured health, damage and loot, hit statuses (root, drain, paralysis),
// the pudding split, undead fortitude and raised minions, bandit bands, mimic chests, a boss's phase two, scrolls and
// potions, and tw_bestiary with the spawn config it shows.
public class BestiaryTests
{
    /// <summary>
    /// Matching on the prefab name lets instantiated clones count as their prefab. Dead characters
    /// that are not yet removed are left out, so survivors can be counted right after a kill.
    /// </summary>
    private static Character[] Alive(string prefab)
    {
        return Character.GetAllCharacters().Where(c => c != null && !c.IsDead()
            && Utils.GetPrefabName(c.gameObject) == prefab).ToArray();
    }

    /// <summary>The creature that `spawn prefab` puts in front of the local player.</summary>
    private static Character SpawnCmd(string prefab)
    {
        Character[] before = Alive(prefab);
        // The console's reply must match exactly, so a refused or unknown prefab fails here rather
        // than at the lookup below.
        Assert.Equal("Spawning object " + prefab, CoreHost.Run("spawn " + prefab));
        // The new creature is found by set difference against the snapshot taken before the
        // command. Single throws if the command made none, or more than one of that prefab.
        return Alive(prefab).Except(before).Single();
    }

    /// <summary>A creature 45 m ahead: beyond its sight, so only the hits the test makes land.</summary>
    private static Character Far(string prefab)
    {
        Player p = CoreHost.Local;
        return UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab),
            p.transform.position + p.transform.forward * 45f, Quaternion.identity).GetComponent<Character>();
    }

    /// <summary>Runs frames until the condition holds (at most the given seconds); returns whether it held.</summary>
    private static bool Until(Func<bool> done, float seconds)
    {
        // The condition is checked before each step, so one that already holds returns without
        // advancing the world. For example, with a frame of 0.02 s, six seconds allow 300 steps.
        // The last check after the loop catches a condition that became true on the final step.
        for (float t = 0f; t < seconds; t += CoreHost.Frame)
        {
            if (done()) return true;
            EngineLoop.Step(CoreHost.Frame);
        }
        return done();
    }

    /// <summary>Removes every creature and every item lying on the ground, so no test leaves a fight behind, and gives
    /// the player back the game's base health.</summary>
    private static void Clear()
    {
        // Hiding the inventory first stops a container opened by a test from staying current in
        // the GUI.
        InventoryGui.instance.Hide();
        Player p = CoreHost.Local;
        // The base health is reset before the forced food update so that max health is recomputed
        // from it, and only then is the player filled to that maximum.
        p.m_baseHP = 25f;
        p.UpdateFood(0f, true);
        p.SetHealth(p.GetMaxHealth());
        // Loops over a copy, since destroying a character can take it out of the list being
        // walked; the player is kept.
        foreach (Character c in Character.GetAllCharacters().ToArray())
            if (c != null && !c.IsPlayer()) ZNetScene.instance.Destroy(c.gameObject);
        foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            if (d != null) ZNetScene.instance.Destroy(d.gameObject);
        // One frame lets the destroy calls take effect before the next test starts.
        EngineLoop.Step(CoreHost.Frame);
    }

    /// <summary>How many of the item lie on the ground.</summary>
    private static int OnGround(string prefab)
    {
        // Sums stack sizes, so a single drop holding 3 meat counts as 3.
        return UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => d != null && Utils.GetPrefabName(d.gameObject) == prefab).Sum(d => d.m_itemData.m_stack);
    }

    /// <summary>A Fighter with a well-fed health pool, so the fights here never knock them down.</summary>
    private static Player Fighter(ClassId cls = ClassId.Fighter)
    {
        CoreHost.NewCharacter(cls);
        Player p = CoreHost.Local;
        // A base of 5000 dwarfs any hit in these tests. The forced food update recomputes max
        // health before the player is filled to it.
        p.m_baseHP = 5000f;
        p.UpdateFood(0f, true);
        p.SetHealth(p.GetMaxHealth());
        return p;
    }

    /// <summary>The health the player loses to the creature's first real attack.</summary>
    private static float Bite(Player p, Character c)
    {
        // Full health first means the measured loss is exactly one hit. Until stops at the first
        // drop in health, so later hits are never counted.
        p.SetHealth(p.GetMaxHealth());
        float before = p.GetHealth();
        Assert.True(Until(() => p.GetHealth() < before, 6f), Utils.GetPrefabName(c.gameObject) + " never hit");
        float lost = before - p.GetHealth();
        // The creature is removed right after its hit so it cannot strike during the next
        // measurement. Health is then refilled for the next call.
        ZNetScene.instance.Destroy(c.gameObject);
        EngineLoop.Step(CoreHost.Frame);
        p.SetHealth(p.GetMaxHealth());
        return lost;
    }

    [Fact]
    public void Creature_HasItsConfiguredHealthAndDamage_AndDropsItsLoot()
    {
        Player p = Fighter();
        CreatureDef def = Catalog.ById("GiantBoar");
        // The current config values are kept so the finally block can restore them for later
        // tests.
        float health = def.HealthCfg.Value, damage = def.DamageCfg.Value;
        try
        {
            Character giant = SpawnCmd("TW_GiantBoar");
            // The giant's health with its config at the value it had when the test began.
            Assert.Equal(120f, giant.GetMaxHealth());
            ZNetScene.instance.Destroy(giant.gameObject);
            def.HealthCfg.Value = 90f;
            def.DamageCfg.Value = 1.5f;
            giant = SpawnCmd("TW_GiantBoar");
            Assert.Equal(90f, giant.GetMaxHealth());
            // The same claws as the plain boar's, times its damage multiplier.
            float bite = Bite(p, giant);
            // Dividing the two bites cancels the player's armour and resistances: a 15-point giant
            // bite against a 10-point boar bite gives 1.5, checked to two decimals. The giant is
            // destroyed inside the first Bite before the boar is spawned, so only one creature
            // attacks at a time.
            Assert.Equal(1.5f, bite / Bite(p, SpawnCmd("Boar")), 2);

            // Its loot: the boar's table x2.5 (1 -> 3) plus 1-2 more of each.
            SpawnCmd("TW_GiantBoar").Damage(CoreHost.Hit(1000f, p));
            // Drops appear over time after the death, so the test waits for the first meat and
            // then runs one more second for the rest.
            Assert.True(Until(() => OnGround("RawMeat") > 0, 12f));
            EngineLoop.Run(1f, CoreHost.Frame);
            // Three from the scaled table plus one or two extra gives between 4 and 5.
            Assert.InRange(OnGround("RawMeat"), 4, 5);
            Assert.InRange(OnGround("LeatherScraps"), 4, 5);
        }
        finally
        {
            // Restored even when an assert fails, since the config is shared with every later
            // test.
            def.HealthCfg.Value = health;
            def.DamageCfg.Value = damage;
            Clear();
        }
    }

    [Fact]
    public void HitStatus_RootsThePlayerAVineBlightHits_ForItsConfiguredSeconds()
    {
        Player p = Fighter();
        try
        {
            Character blight = SpawnCmd("TW_VineBlight");
            // The blight is spawned right in front of the player and attacks on its own; the test
            // waits for the root to land.
            Assert.True(Until(() => p.GetSEMan().HaveStatusEffect(TWStatus.RootedHash), 6f));
            // The blight is removed so that no new hit can renew the root while its length is
            // measured.
            ZNetScene.instance.Destroy(blight.gameObject);
            // Measured from the frame the root landed: with a 4 s root, it must still hold at 3.7
            // s and be gone at 4.3 s.
            EngineLoop.Run(Cfg.VineBlightRootSeconds.Value - 0.3f, CoreHost.Frame);
            Assert.True(p.GetSEMan().HaveStatusEffect(TWStatus.RootedHash));
            EngineLoop.Run(0.6f, CoreHost.Frame);
            Assert.False(p.GetSEMan().HaveStatusEffect(TWStatus.RootedHash));
        }
        finally
        {
            Clear();
        }
    }

    [Fact]
    public void SpecterHits_DrainMaxHealthUpToThreeStacks_UntilALongRest()
    {
        Player p = Fighter();
        try
        {
            // Placed far away so it never attacks by itself; only the 1-point hits below, which
            // name it as attacker, carry the drain.
            Character specter = Far("TW_Specter");
            float full = p.GetMaxHealth();
            for (int i = 1; i <= 4; i++)
            {
                p.Damage(CoreHost.Hit(1f, specter));
                // Max health follows the food total once a second.
                EngineLoop.Run(1.1f, CoreHost.Frame);
                // Each stack takes 10% of the starting max, capped at three. With a full max of
                // 200, the checks are 180, 160, 140 and again 140 after the fourth hit.
                Assert.Equal(full * (1f - Mathf.Min(i, 3) * 0.1f), p.GetMaxHealth(), 2);
            }
            ZNetScene.instance.Destroy(specter.gameObject);
            // The console sleep command stands in for the long rest that the test name says clears
            // the drain.
            CoreHost.Run("sleep");
            EngineLoop.Run(1.1f, CoreHost.Frame);
            Assert.Equal(full, p.GetMaxHealth(), 2);
        }
        finally
        {
            Clear();
        }
    }

    [Fact]
    public void GhoulHits_ParalyseAHuman_ThenGiveImmunity_ButNeverAnElf()
    {
        Player p = Fighter();
        // The chance is forced to 1 so every hit can paralyse; the old value is restored in
        // finally.
        float chance = SwampCfg.ParalyzeChance.Value;
        SwampCfg.ParalyzeChance.Value = 1f;
        try
        {
            Character ghoul = Far("TW_Ghoul");
            SEMan se = p.GetSEMan();
            p.Damage(CoreHost.Hit(1f, ghoul));
            // Damage applies the paralysis at once, without a frame being stepped.
            Assert.True(se.HaveStatusEffect(SwampStatus.ParalyzedHash));
            // A hit while paralysed does not lengthen the paralysis.
            EngineLoop.Run(SwampCfg.ParalyzeSeconds.Value / 2f, CoreHost.Frame);
            p.Damage(CoreHost.Hit(1f, ghoul));
            // This ends just past the original paralysis end, so a paralysis lengthened by the
            // second hit would still be active.
            EngineLoop.Run(SwampCfg.ParalyzeSeconds.Value / 2f + 0.2f, CoreHost.Frame);
            Assert.False(se.HaveStatusEffect(SwampStatus.ParalyzedHash));
            // Straight after the paralysis the player is immune, so this hit paralyses no one.
            p.Damage(CoreHost.Hit(1f, ghoul));
            Assert.False(se.HaveStatusEffect(SwampStatus.ParalyzedHash));
            // Once the immunity time plus a margin has passed, a hit can paralyse again.
            EngineLoop.Run(SwampCfg.ParalyzeImmunitySeconds.Value + 0.2f, CoreHost.Frame);
            p.Damage(CoreHost.Hit(1f, ghoul));
            Assert.True(se.HaveStatusEffect(SwampStatus.ParalyzedHash));

            CoreHost.NewCharacter(ClassId.Fighter, RaceId.Elf);
            // Effects left over from the human checks are removed by hand, so the Elf check starts
            // with neither paralysis nor immunity.
            se.RemoveStatusEffect(SwampStatus.ParalyzedHash, true);
            se.RemoveStatusEffect(SwampStatus.ParalyzeImmuneHash, true);
            p.Damage(CoreHost.Hit(1f, ghoul));
            Assert.False(se.HaveStatusEffect(SwampStatus.ParalyzedHash));
        }
        finally
        {
            SwampCfg.ParalyzeChance.Value = chance;
            Clear();
        }
    }

    [Fact]
    public void BlackPudding_SplitsOnSlashNotBlunt_IntoHalves_ForTwoGenerations()
    {
        Player p = Fighter();
        try
        {
            Character pudding = SpawnCmd("TW_BlackPudding");
            // A zero-damage base with only blunt damage added, which must not split the pudding.
            HitData blunt = CoreHost.Hit(0f, p);
            blunt.m_damage.m_blunt = 20f;
            pudding.Damage(blunt);
            EngineLoop.Step(CoreHost.Frame);
            Assert.Single(Alive("TW_BlackPudding"));
            // Health and scale are taken after the blunt hit, as the baseline for the split.
            float before = pudding.GetHealth();
            Vector3 size = pudding.transform.localScale;

            // The plain hit from CoreHost.Hit is the kind that splits it, unlike the blunt one
            // above.
            pudding.Damage(CoreHost.Hit(20f, p));
            EngineLoop.Step(CoreHost.Frame);
            Character[] halves = Alive("TW_BlackPudding");
            Assert.Equal(2, halves.Length);
            // Each half gets half of what is left after the hit: from 90 health, (90 - 20) / 2 =
            // 35 each, with a max health of 35 too.
            Assert.Equal((before - 20f) / 2f, halves[0].GetHealth(), 2);
            Assert.Equal((before - 20f) / 2f, halves[1].GetHealth(), 2);
            Assert.Equal((before - 20f) / 2f, halves[1].GetMaxHealth(), 2);
            // The original shrinks as it splits.
            Assert.True(pudding.transform.localScale.x < size.x);

            // The second generation splits once more; the third does not.
            pudding.Damage(CoreHost.Hit(10f, p));
            EngineLoop.Step(CoreHost.Frame);
            Assert.Equal(3, Alive("TW_BlackPudding").Length);
            pudding.Damage(CoreHost.Hit(10f, p));
            EngineLoop.Step(CoreHost.Frame);
            // The original is now third generation, so this hit splits nothing and the count stays
            // at 3.
            Assert.Equal(3, Alive("TW_BlackPudding").Length);
        }
        finally
        {
            Clear();
        }
    }

    [Fact]
    public void Bandit_NaturalSpawn_BringsItsCaptain_WhoRalliesTheBand_ButASpawnCommandBringsNoBand()
    {
        Player p = Fighter();
        float captainChance = Cfg.BanditCaptainChance.Value;
        try
        {
            // A bandit from the spawn command comes alone: after half a second there is still one
            // bandit and no captain.
            Character lone = SpawnCmd("TW_Bandit");
            EngineLoop.Run(0.5f, CoreHost.Frame);
            Assert.Single(Alive("TW_Bandit"));
            Assert.Empty(Alive("TW_BanditCaptain"));
            ZNetScene.instance.Destroy(lone.gameObject);
            EngineLoop.Step(CoreHost.Frame);

            // The captain chance is forced to 1 so the natural spawn below always brings one.
            Cfg.BanditCaptainChance.Value = 1f;
            SpawnSystem.SpawnData data = Catalog.ById("Bandit").LiveSpawns[0];
            // Spawns through the first spawn system with the creature's own live spawn data, 8 m
            // ahead, not as an event spawn, as the world would.
            SpawnSystem.m_instances[0].Spawn(data, p.transform.position + p.transform.forward * 8f, false);
            // Single proves that only one bandit appeared; its captain shows up a few frames
            // later.
            Character leader = Alive("TW_Bandit").Single();
            EngineLoop.Run(0.2f, CoreHost.Frame);
            Character captain = Alive("TW_BanditCaptain").Single();
            // The captain appears near the bandit, between 1.5 and 4.5 m away.
            Assert.InRange(Vector3.Distance(captain.transform.position, leader.transform.position), 1.5f, 4.5f);

            // In a fight the captain rallies its band.
            Assert.True(Until(() => leader.GetSEMan().HaveStatusEffect(TWStatus.RallyHash), 8f));
        }
        finally
        {
            Cfg.BanditCaptainChance.Value = captainChance;
            Clear();
        }
    }

    /// <summary>
    /// Fire only: the base hit carries no other damage, so the fire alone decides the kill.
    /// </summary>
    private static HitData Burn(Player p)
    {
        HitData hit = CoreHost.Hit(0f, p);
        hit.m_damage.m_fire = 10000f;
        return hit;
    }

    [Fact]
    public void Zombie_ShrugsOffAKillingBlowButNotFire_AndOneAWightRaisesGivesNoXp()
    {
        Player p = Fighter();
        float fortitude = SwampCfg.FortitudeChance.Value;
        try
        {
            // The chance is forced to 1 so fortitude always saves the zombie from a plain killing
            // blow.
            SwampCfg.FortitudeChance.Value = 1f;
            Character zombie = SpawnCmd("TW_Zombie");
            zombie.Damage(CoreHost.Hit(10000f, p));
            Assert.False(zombie.IsDead());
            // A killing blow leaves exactly 1 health.
            Assert.Equal(1f, zombie.GetHealth());
            // XP is read before the fire kill so the gain can be seen; a normal zombie gives some.
            long xp = CharacterApi.Local.Xp;
            zombie.Damage(Burn(p));
            Assert.True(zombie.IsDead());
            EngineLoop.Step(CoreHost.Frame);
            Assert.True(CharacterApi.Local.Xp > xp);

            // A Wight in a fight raises a zombie beside it within a few seconds.
            Character wight = SpawnCmd("TW_Wight");
            wight.Damage(CoreHost.Hit(1f, p));
            // Waits for exactly one zombie, since the first one is already dead.
            Assert.True(Until(() => Alive("TW_Zombie").Length == 1, 7f));
            Character raised = Alive("TW_Zombie").Single();
            Assert.InRange(Vector3.Distance(raised.transform.position, wight.transform.position), 1f, 3.5f);
            xp = CharacterApi.Local.Xp;
            raised.Damage(Burn(p));
            Assert.True(raised.IsDead());
            EngineLoop.Step(CoreHost.Frame);
            // A raised zombie gives no XP, so the total is unchanged.
            Assert.Equal(xp, CharacterApi.Local.Xp);

            // Its Life Drain heals it by its share of the health its hit takes through the player's armour.
            ItemDrop.ItemData chest = CoreHost.Item("ArmorIronChest");
            p.GetInventory().AddItem(chest);
            p.EquipItem(chest);
            // The Wight is put at 1 health so the heal shows in full and is not cut off by its max
            // health.
            wight.SetHealth(1f);
            float health = p.GetHealth();
            p.Damage(CoreHost.Hit(30f, wight));
            // The player's loss is measured after armour: losing 12 with a fraction of 0.5 puts
            // the Wight at 7, that is 6 above the 1 it started at.
            Assert.Equal((health - p.GetHealth()) * SwampCfg.LifeDrainFraction.Value, wight.GetHealth() - 1f, 2);
        }
        finally
        {
            SwampCfg.FortitudeChance.Value = fortitude;
            Clear();
        }
    }

    private static Container Chest(Player p)
    {
        // A crypt treasure chest placed 2 m ahead of the player.
        GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("TreasureChest_forestcrypt"),
            p.transform.position + p.transform.forward * 2f, Quaternion.identity);
        Container chest = go.GetComponent<Container>();
        // Emptied and given one Ruby, so the hoard the mimic must drop is known.
        chest.GetInventory().RemoveAll();
        chest.GetInventory().AddItem(CoreHost.Item("Ruby"));
        return chest;
    }

    [Fact]
    public void MimicChest_WakesAsAMimicOnTheOpener_AndDropsTheChestsHoard()
    {
        Player p = Fighter();
        float chance = Cfg.MimicChance.Value;
        try
        {
            Cfg.MimicChance.Value = 0f;
            Container plain = Chest(p);
            // With the chance at 0 the chest opens as a plain container: it survives and becomes
            // the GUI's current container.
            Assert.True(plain.Interact(p, false, false));
            EngineLoop.Step(CoreHost.Frame);
            Assert.True(plain != null);
            Assert.Same(plain, InventoryGui.instance.m_currentContainer);
            Assert.Empty(Alive("TW_Mimic"));
            ZNetScene.instance.Destroy(plain.gameObject);

            Cfg.MimicChance.Value = 1f;
            Container chest = Chest(p);
            Vector3 at = chest.transform.position;
            Assert.True(chest.Interact(p, false, false));
            EngineLoop.Step(CoreHost.Frame);
            // A destroyed Unity object compares equal to null, so this proves that opening the
            // chest removed it.
            Assert.True(chest == null);
            Character mimic = Alive("TW_Mimic").Single();
            Assert.True(Vector3.Distance(at, mimic.transform.position) < 1f);
            // The mimic targets whoever opened it.
            Assert.Same(p, mimic.GetBaseAI().GetTargetCreature());

            mimic.Damage(CoreHost.Hit(10000f, p));
            // The single Ruby put in the chest is what the mimic drops.
            Assert.True(Until(() => OnGround("Ruby") == 1, 12f));
        }
        finally
        {
            Cfg.MimicChance.Value = chance;
            Clear();
        }
    }

    [Fact]
    public void Eikthyr_BelowHalfHealth_SummonsTwoStormDeer_ThatCrumbleWhenItDies()
    {
        Player p = Fighter();
        try
        {
            // Far enough that it is still on its way when it dies.
            Character boss = Far("Eikthyr");
            // A short run lets the boss be renamed before its name is read.
            EngineLoop.Run(0.2f, CoreHost.Frame);
            Assert.Equal("Storm Stag", boss.m_name);
            // A 30% hit leaves it above half health, so no deer come.
            boss.Damage(CoreHost.Hit(boss.GetMaxHealth() * 0.3f, p));
            EngineLoop.Run(0.5f, CoreHost.Frame);
            Assert.Empty(Alive("TW_StormDeer"));

            // A further 40% leaves 30% of max: 500 health falls to 350 and then to 150, which is
            // below half, and two deer must appear within a second.
            boss.Damage(CoreHost.Hit(boss.GetMaxHealth() * 0.4f, p));
            Assert.True(Until(() => Alive("TW_StormDeer").Length == 2, 1f));
            Character[] deer = Alive("TW_StormDeer");
            // Each deer records the boss's ZDOID as its master, which is how they are tied to it.
            Assert.All(deer, d => Assert.Equal(boss.GetZDOID(), SwampUtil.MasterOf(d)));

            boss.Damage(CoreHost.Hit(100000f, p));
            Assert.True(boss.IsDead());
            // The deer array keeps its references, and each becomes null under Unity's comparison
            // once it is destroyed.
            Assert.True(Until(() => deer.All(d => d == null), 4f));
        }
        finally
        {
            Clear();
        }
    }

    [Fact]
    public void Scroll_DropsFromANecromancer_AndReadingOneTeachesTheSpellAndUsesItUp()
    {
        // A Wizard, because reading a scroll checks whether the spell belongs to the reader's
        // class.
        Player p = Fighter(ClassId.Wizard);
        string read = null;
        Action<string> onRead = id => read = id;
        // The handler records the id of the spell read. It is removed in finally so later tests do
        // not write to this local.
        Loot.OnScrollRead += onRead;
        try
        {
            // Killing a necromancer must drop at least one scroll.
            SpawnCmd("TW_Necromancer").Damage(CoreHost.Hit(100000f, p));
            Assert.True(Until(() => OnGround("TW_SpellScroll") >= 1, 12f));

            Assert.StartsWith("Unknown spell id 'nope'. Try: ", CoreHost.Run("tw_scroll nope"));
            // The id is matched regardless of case and trailing space.
            Assert.Equal("Added: Spell Scroll: Magic Missile (level 1)", CoreHost.Run("tw_scroll Magic_Missile "));
            Assert.Equal("Added: Spell Scroll: Cure Wounds (level 1)", CoreHost.Run("tw_scroll cure_wounds"));
            Inventory inv = p.GetInventory();
            // In the order they were added: the first is Magic Missile and the second Cure Wounds.
            ItemDrop.ItemData[] scrolls = inv.GetAllItems().Where(i => i.m_dropPrefab.name == "TW_SpellScroll").ToArray();
            Assert.Equal(2, scrolls.Length);

            // Not a Wizard spell: the scroll stays and nothing is learned.
            p.UseItem(inv, scrolls[1], true);
            Assert.Contains(scrolls[1], inv.GetAllItems());
            Assert.Null(read);

            // One message on reading: the spellbook does not learn the spell a second time.
            var printed = new StringWriter();
            TextWriter stdout = System.Console.Out;
            System.Console.SetOut(printed);
            try { p.UseItem(inv, scrolls[0], true); }
            finally { System.Console.SetOut(stdout); }
            // Only lines starting with the MessageHud tag are kept; exactly one means the spell
            // was learned and announced once.
            Assert.Equal(new[] { "[MessageHud:Center] Learned Magic Missile." },
                printed.ToString().Split('\n').Where(l => l.StartsWith("[MessageHud")).Select(l => l.TrimEnd()));
            Assert.DoesNotContain(scrolls[0], inv.GetAllItems());
            // The spell is stored under its lower-case id, and the read event reports that same
            // id.
            Assert.Contains("magic_missile", CharacterApi.Local.KnownSpells);
            Assert.Equal("magic_missile", read);
        }
        finally
        {
            Loot.OnScrollRead -= onRead;
            Clear();
        }
    }

    [Fact]
    public void Potion_Drunk_HealsTwoD4PlusTwoPoints_AndIsUsedUp()
    {
        Player p = Fighter();
        try
        {
            // Asked for 25, the reply shows 10 added.
            Assert.Equal("Added: Potion of Healing x10", CoreHost.Run("tw_potion 25"));
            Inventory inv = p.GetInventory();
            ItemDrop.ItemData potion = inv.GetAllItems().Single(i => i.m_dropPrefab.name == "TW_PotionHealing");
            // At 1 health the heal cannot be capped by max health.
            p.SetHealth(1f);
            p.UseItem(inv, potion, true);
            Assert.InRange(p.GetHealth() - 1f, 16f, 40f);
            // Drinking uses one potion of the ten.
            Assert.Equal(9, potion.m_stack);
        }
        finally
        {
            // The potions would otherwise stay in the inventory of later tests.
            p.GetInventory().RemoveAll();
            Clear();
        }
    }

    [Fact]
    public void TwBestiary_ListsDropsDetailsAndExportsTheNearestMesh()
    {
        Fighter();
        CreatureDef boar = Catalog.ById("GiantBoar");
        // The giant boar has exactly one live spawn entry; its fields show what the config does.
        SpawnSystem.SpawnData spawn = boar.LiveSpawns.Single();
        try
        {
            string list = CoreHost.Run("tw_bestiary");
            Assert.StartsWith("Icewindheim bestiary (39 creatures)", list);
            Assert.DoesNotContain("NOT REGISTERED", list);
            // The row ends in a newline, so this checks the whole line and proves no flags such as
            // disabled or spawn follow it.
            Assert.Contains("TW_GiantBoar       CR 1/2  HP   120 dmg x2  registered, enabled" + Environment.NewLine, list);
            Assert.Equal(10f, spawn.m_spawnChance);

            // The config steers the natural spawns, and the list shows it.
            boar.SpawnMultiplier.Value = 2f;
            boar.Enabled.Value = false;
            Assert.Contains("TW_GiantBoar       CR 1/2  HP   120 dmg x2  registered, disabled, spawn x2" + Environment.NewLine,
                CoreHost.Run("tw_bestiary"));
            Assert.False(spawn.m_enabled);
            Assert.Equal(20f, spawn.m_spawnChance);
            Assert.Equal(2, spawn.m_maxSpawned);

            string drops = CoreHost.Run("tw_bestiary drops");
            // The drops list shows the scaled table plus the extra rolls, and chance drops with
            // their percentage.
            Assert.Contains("TW_GiantBoar       RawMeat x3, LeatherScraps x3, RawMeat x1-2, LeatherScraps x1-2", drops);
            Assert.Contains("TW_Stirge          Entrails x1 @50%, Bloodbag x1 @25%", drops);

            // The creature is looked up regardless of case.
            string one = CoreHost.Run("tw_bestiary tw_giantboar");
            Assert.StartsWith("TW_GiantBoar - Giant Boar (CR 1/2, built from Boar)", one);
            // The detail view shows the base spawn values, max 1 at 10%, not the doubled live ones
            // set above.
            Assert.Contains("spawn: Meadows max 1, every 2000s @ 10%", one);
            Assert.StartsWith("Unknown creature 'Nobody'. Try: Bandit, BanditArcher,", CoreHost.Run("tw_bestiary Nobody"));

            // Nothing is exported until a live Bjorn stands within 40 m.
            Assert.StartsWith("No live 'Bjorn' within 40 m.", CoreHost.Run("tw_bestiary exportmesh"));
            SpawnCmd("Bjorn");
            Assert.StartsWith("Wrote ", CoreHost.Run("tw_bestiary exportmesh"));
            // The export is written under the BepInEx root, in the FennoTia-dump folder.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(Paths.BepInExRootPath, "FennoTia-dump"), "creature_bjorn*"));

            SpawnCmd("TW_Owlbear");
            // One frame is stepped before the owlhead check looks for the newly spawned Owlbear.
            EngineLoop.Step(CoreHost.Frame);
            Assert.Contains("nearest: TW_Owlbear(Clone), 2", CoreHost.Run("tw_bestiary owlhead"));
            Assert.StartsWith("Owlbear look rebuilt on 1 Owlbear(s) within 40 m", CoreHost.Run("tw_bestiary owlhead refresh"));
            // An unknown subcommand gives the usage line.
            Assert.Equal("usage: tw_bestiary owlhead [info|refresh]", CoreHost.Run("tw_bestiary owlhead bogus"));
        }
        finally
        {
            // Put back so the shared spawn config no longer holds the disabled and doubled boar.
            boar.SpawnMultiplier.Value = 1f;
            boar.Enabled.Value = true;
            Clear();
        }
    }
}
