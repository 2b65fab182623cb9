using System.Linq;
using FennoTia.Core;
using FennoTia.Spells;
using Icewindheim.Example;
using UnityEngine;
using Xunit;

namespace Icewindheim.Tests;

// Revivify (JOBS.md 18) between two players on two peers, played through the host example's lines: the host plays the
// fallen ally while the Cleric 5's client (Tester) aims at the ally's tombstone and casts; the ally's client is asked,
// is brought to the stone, takes the gear back and gets the skills the death cost.
public class RevivifyTests
{
    private const Skills.SkillType Skill = Skills.SkillType.Swords;

    /// <summary>A second player joins on the peer, 20 m out with a sword and 40 in Swords, and dies for real from a
    /// hit; frames run until the game respawns them at the spawn point. Returns the stone of that death.</summary>
    private static TombStone Fall(ZNetPeer peer)
    {
        Player ally = null;
        ZNet.instance.RunAs(peer, () => ally = Game.SpawnLocalPlayer(peer.m_playerName));
        ally.transform.position = new Vector3(0f, ZoneSystem.instance.GetGroundHeight(new Vector3(0f, 0f, 20f)), 20f);
        ally.GetSkills().GetSkill(Skill).m_level = 40f;
        ally.GetInventory().AddItem(CoreHost.Item("SwordIron"));
        long id = ally.GetPlayerID();
        ally.Damage(CoreHost.Hit(ally.GetMaxHealth() + 50f));
        EngineLoop.Step(CoreHost.Frame);
        Assert.True(ally == null);
        for (int i = 0; i < 400 && peer.m_player == null; i++) EngineLoop.Step(CoreHost.Frame);
        Assert.True(peer.m_player.GetSkills().GetSkill(Skill).m_level < 40f);
        return Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Single(s => s.GetOwner() == id);
    }

    /// <summary>The Cleric stands 2.5 m from the point and turns to look at it (/look on Tester's client).</summary>
    private static void Face(Player cleric, Vector3 at)
    {
        Vector3 feet = at + new Vector3(2.5f, 0f, 0f);
        cleric.transform.position = new Vector3(feet.x, ZoneSystem.instance.GetGroundHeight(feet), feet.z);
        CoreHost.LookAt("Tester", cleric, at);
    }

    /// <summary>Tester's client casts Revivify (devcommands on), every cast instant as the README says for /as lines;
    /// returns the console's answer.</summary>
    private static string Cast()
    {
        float scale = SpellCfg.CastTimeScale.Value;
        SpellCfg.CastTimeScale.Value = 0f;
        bool cheat = Terminal.m_cheat;
        Terminal.m_cheat = true;
        try
        {
            Host.Execute("/as Tester tw_cast revivify");
            return Console.instance.m_chatBuffer.Last();
        }
        finally
        {
            SpellCfg.CastTimeScale.Value = scale;
            Terminal.m_cheat = cheat;
        }
    }

    /// <summary>Tester is the local player again; the second player leaves.</summary>
    private static void Leave(ZNetPeer peer)
    {
        if (UnifiedPopup.IsVisible()) Host.Click("No");
        Host.Execute("/as Tester");
        // Its stone would stand in the way of other tests' aim and sight.
        CoreHost.RemoveTombstones(peer.m_profile.GetPlayerID());
        if (peer.m_player != null) ZNetScene.instance.Destroy(peer.m_player.gameObject);
        ZNet.instance.m_peers.Remove(peer);
        EngineLoop.Step(CoreHost.Frame);
    }

    [Fact]
    public void ACleric5_BringsAFallenAllyToTheirStone_WhereGearAndLostSkillsReturn()
    {
        CoreHost.Ensure();
        ZNetPeer peer = ZNet.instance.AddPeer("Revived");
        try
        {
            TombStone stone = Fall(peer);
            Vector3 at = stone.transform.position;
            CoreHost.NewCharacter(ClassId.Cleric, RaceId.Human, 5);
            CoreHost.Run("tw_pick revivify");
            Face(CoreHost.Local, at);
            Host.Execute("/as Revived");
            Assert.Equal("Casting Revivify.", Cast());

            // The ally's client: asked, Yes, brought to the stone, takes all back.
            Host.Execute("/tick 0.5");
            Assert.Contains("Revivify: Return to your tombstone?", Host.Screen());
            Assert.True(Host.Click("Yes"));
            Host.Execute("/tick 4");
            Player ally = Player.m_localPlayer;
            Assert.True(Vector3.Distance(ally.transform.position, at) < 5f);
            Assert.True(stone == null);
            Assert.Contains(ally.GetInventory().GetAllItems(), i => i.m_shared.m_name == CoreHost.Item("SwordIron").m_shared.m_name);
            Assert.Equal(40f, ally.GetSkills().GetSkill(Skill).m_level, 3);
            Assert.Equal("Revivify: your lost skills are restored.", MessageHud.instance.m_lastCenterMessage);
        }
        finally { Leave(peer); }
    }

    [Fact]
    public void Revivify_Refuses_NoStoneAimed_OwnStone_PastTheWindow_NotACleric()
    {
        CoreHost.Ensure();
        ZNetPeer peer = ZNet.instance.AddPeer("Fallen");
        GameObject own = null;
        try
        {
            TombStone stone = Fall(peer);
            Vector3 at = stone.transform.position;
            CoreHost.NewCharacter(ClassId.Cleric, RaceId.Human, 5);
            Player p = CoreHost.Local;
            CoreHost.Run("tw_pick revivify");
            Face(p, at);
            Host.Execute("/as Tester /look 0 90");
            Assert.Equal("Aim at a fallen ally's tombstone.", Cast());

            // The caster's own stone, as the game leaves one.
            own = Object.Instantiate(ZNetScene.instance.GetPrefab("Player_tombstone"), at + new Vector3(0f, 0f, -4f), Quaternion.identity);
            own.GetComponent<TombStone>().Setup(p.GetPlayerName(), p.GetPlayerID());
            Face(p, own.transform.position);
            Assert.Equal("Revivify needs a fallen ally.", Cast());

            // The ally's stone, had they fallen 301 s ago.
            ZDO zdo = stone.GetComponent<ZNetView>().GetZDO();
            long death = zdo.GetLong(ZDOVars.s_timeOfDeath, 0);
            zdo.Set(ZDOVars.s_timeOfDeath, death - 301L * System.TimeSpan.TicksPerSecond);
            Face(p, at);
            Assert.Equal("This tombstone is outside Revivify's return window.", Cast());
            zdo.Set(ZDOVars.s_timeOfDeath, death);

            // A Wizard 5 who learnt it casts, but the stone's owner sends the ally no offer.
            CoreHost.NewCharacter(ClassId.Wizard, RaceId.Human, 5);
            CoreHost.Run("tw_learn revivify");
            Face(CoreHost.Local, at);
            Host.Execute("/as Fallen");
            Assert.Equal("Casting Revivify.", Cast());
            Host.Execute("/tick 0.5");
            Assert.DoesNotContain("Revivify", Host.Screen());
        }
        finally
        {
            if (own != null) ZNetScene.instance.Destroy(own);
            Leave(peer);
        }
    }
}
