/*
 * Drives the player-facing teleport flow in the shared session. A waystone or a murder-hole
 * trigger opens the shrine map when the player may teleport, and a pick on that map moves the
 * player beside the nearest shrine. Map inputs either leave the mode or are kept from the game.
 * Cases set plug-in settings and player state, send game messages to the minimap or triggers, then
 * check WayExt.isHeimdallMode, the map mode, messages and position.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DordaLio;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("session")]
    public class TeleportTests
    {
        private readonly Session session;
        private readonly Player player;

        public TeleportTests(Session session)
        {
            this.session = session;
            session.Reset();
            player = session.Player;
        }

        private static bool PanelsShown()
        {
            // The object three parents up from the first selected-icon image is taken as the
            // large-map root. Its third and fourth children are expected to be hidden exactly
            // while the shrine map is open.
            Transform largeMap = Minimap.instance.m_selectedIcon0.transform.parent.parent.parent;
            return largeMap.GetChild(2).gameObject.activeSelf && largeMap.GetChild(3).gameObject.activeSelf;
        }

        private bool UseWayStone() => new GameObject("waystone").AddComponent<WayStone>().Interact(player, false, false);

        [Fact]
        public void AWayStoneOpensTheShrineMapForWhoeverMayTeleport()
        {
            // Rows are (non-teleportable items carried, teleportable setting, original behaviour,
            // opens, message). One carried item blocks the map with TeleProm unless the
            // teleportable setting is on, and original behaviour opens nothing and shows no
            // message. Interact returns false in every row.
            foreach (var (carried, teleportable, original, opens, message) in new[]
            {
                (0, false, false, true, DordaLioPlugin.SkullPrompt), (1, true, false, true, DordaLioPlugin.SkullPrompt),
                (1, false, false, false, DordaLioPlugin.TeleProm), (0, false, true, false, null)
            })
            {
                session.Reset();
                player.m_nonTeleportableItems = carried;
                DordaLioPlugin.teleportable.Value = teleportable;
                DordaLioPlugin.originalFunc.Value = original;

                Assert.False(UseWayStone());
                Assert.Equal(opens, WayExt.isHeimdallMode);
                Assert.Equal(opens ? Minimap.MapMode.Large : Minimap.MapMode.Small, Minimap.instance.m_mode);
                Assert.Equal(!opens, PanelsShown());
                Assert.Equal(message, player.m_messages.SingleOrDefault());
            }
        }

        [Fact]
        public void OnlyTheLocalPlayerEnteringAMurderHoleOpensTheShrineMapAndShouts()
        {
            var murderHole = new GameObject("Murder_hole(Clone)").AddComponent<TeleportWorldTrigger>();
            var other = Host.SpawnPlayer("Other");
            Player.m_localPlayer = player;
            // A plain portal entered by the local player and a murder hole entered by another
            // player must both do nothing.
            new GameObject("portal_wood").AddComponent<TeleportWorldTrigger>().SendMessage("OnTriggerEnter", player.GetComponent<Collider>());
            murderHole.SendMessage("OnTriggerEnter", other.GetComponent<Collider>());
            Assert.False(WayExt.isHeimdallMode);
            Assert.Empty(player.m_messages.Concat(other.m_messages));

            DordaLioPlugin.customShout.Value = "To Valhalla!";
            murderHole.SendMessage("OnTriggerEnter", player.GetComponent<Collider>());
            Assert.True(WayExt.isHeimdallMode);
            // The shout is posted as the player's name followed by the custom text.
            Assert.Equal("Ragnar: To Valhalla!", Chat.instance.m_chatBuffer.Last());
            Assert.Equal(DordaLioPlugin.SkullPrompt, player.m_messages.Single());

            session.Reset();
            DordaLioPlugin.disableShout.Value = true;
            // With shouting disabled, the map still opens but the chat buffer must not grow.
            int heard = Chat.instance.m_chatBuffer.Count;
            murderHole.SendMessage("OnTriggerEnter", player.GetComponent<Collider>());
            Assert.True(WayExt.isHeimdallMode);
            Assert.Equal(heard, Chat.instance.m_chatBuffer.Count);

            session.Reset();
            // Carrying one non-teleportable item keeps the map shut and shows TeleProm instead.
            player.m_nonTeleportableItems = 1;
            murderHole.SendMessage("OnTriggerEnter", player.GetComponent<Collider>());
            Assert.False(WayExt.isHeimdallMode);
            Assert.Equal(DordaLioPlugin.TeleProm, player.m_messages.Single());
        }

        /// <summary>A shrine turned a quarter to the right at (100, 0, 50): its front is +x, so the player lands at (102.5, 1, 51.5).</summary>
        private async Task AssertTeleportToShrine(Action pick, bool effect)
        {
            // The two shrines are 200 apart on x. The pick point (98, 52) lies beside the frost
            // shrine at (100, 50), so that shrine is the nearest.
            ZDOMan.instance.CreateNewZDO("wayshrine_frost", new Vector3(100f, 0f, 50f), new Quaternion(0f, 0.70710677f, 0f, 0.70710677f));
            ZDOMan.instance.CreateNewZDO("wayshrine", new Vector3(300f, 0f, 50f), Quaternion.identity);
            // The effect prefabs are woken into the scene so that a teleport can spawn them.
            // Clones are counted beforehand because earlier tests may have left some.
            Host.WakeScene(new GameObject("wayshrine_bifrost"), new GameObject("wayshrine_beam"));
            int effects = Resources.FindObjectsOfTypeAll(typeof(GameObject)).Count(go => go.name == "wayshrine_bifrost(Clone)");
            UseWayStone();
            ZInput.mousePosition = new Vector3(98f, 52f, 0f);
            pick();

            Assert.False(WayExt.isHeimdallMode);
            Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
            // The move may arrive after pick returns, so this polls every 100 ms, for at most 100
            // tries, until x leaves 0, where Reset placed the player.
            for (int waited = 0; player.transform.position.x == 0f && waited < 100; waited++)
                await Task.Delay(100);
            Vector3 at = player.transform.position;
            // Rounding to three decimals absorbs float error. The landing point is offset from the
            // shrine by 2.5 on x, 1 up and 1.5 on z.
            Assert.Equal((102.5f, 1f, 51.5f), (MathF.Round(at.x, 3), MathF.Round(at.y, 3), MathF.Round(at.z, 3)));
            Assert.Equal(DordaLioPlugin.Bif_1, player.m_messages.Last());
            Assert.Equal(effects + (effect ? 1 : 0), Resources.FindObjectsOfTypeAll(typeof(GameObject)).Count(go => go.name == "wayshrine_bifrost(Clone)"));
        }

        [Fact]
        public Task ALeftClickOnTheShrineMapTeleportsBesideTheNearestShrineWithTheBifrost() =>
            AssertTeleportToShrine(() => Minimap.instance.SendMessage("OnMapLeftClick"), effect: true);

        [Fact]
        public Task JoyButtonATeleportsTooAndTheBifrostCanBeDisabled()
        {
            DordaLioPlugin.disableBifrostEffect.Value = true;
            return AssertTeleportToShrine(() =>
            {
                ZInput.m_pressed.Add("JoyButtonA");
                Minimap.instance.SendMessage("Update");
            }, effect: false);
        }

        [Fact]
        public void AClickWithNoShrineInRangeDoesNothing()
        {
            ZDOMan.instance.CreateNewZDO("wayshrine", new Vector3(100f, 0f, 50f), Quaternion.identity);
            UseWayStone();
            // Shrinking the zoom puts the same mouse point out of any shrine's range. The zoom is
            // set back afterwards because Reset does not touch it.
            Minimap.instance.m_largeZoom = 0.001f;
            ZInput.mousePosition = new Vector3(98f, 52f, 0f);
            Minimap.instance.SendMessage("OnMapLeftClick");
            Minimap.instance.m_largeZoom = 0.1f;
            Assert.True(WayExt.isHeimdallMode);
            // The only message is the one from opening the map, so no teleport happened.
            Assert.Single(player.m_messages);
        }

        [Fact]
        public void MapEscapeAndJoyButtonBLeaveTheShrineMap()
        {
            // Each of these four inputs, pressed for one Update, must close the shrine map, return
            // to the small map and show the panels again.
            foreach (string input in new[] { "Map", "JoyMap", "Escape", "JoyButtonB" })
            {
                session.Reset();
                UseWayStone();
                ZInput.m_pressed.Add(input);
                Minimap.instance.SendMessage("Update");
                Assert.False(WayExt.isHeimdallMode);
                Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
                Assert.True(PanelsShown());
            }
        }

        [Fact]
        public void DoubleRightAndMiddleClicksReachTheGameOnlyOutsideTheShrineMap()
        {
            Session.Pins().Clear();
            ZInput.mousePosition = new Vector3(7f, 9f, 0f);
            UseWayStone();
            // Inside the shrine map, none of these three clicks may add a pin, remove one or move
            // the player.
            foreach (string click in new[] { "OnMapDblClick", "OnMapRightClick", "OnMapMiddleClick" })
                Minimap.instance.SendMessage(click);
            Assert.Empty(Session.Pins());
            Assert.Equal(0f, player.transform.position.x);

            WayExt.isHeimdallMode = false;
            // Outside it the game handles them. Right-click adds a pin, middle-click removes it,
            // and double-click moves the player to the mouse point's x and z.
            Minimap.instance.SendMessage("OnMapRightClick");
            Assert.Single(Session.Pins());
            Minimap.instance.SendMessage("OnMapMiddleClick");
            Assert.Empty(Session.Pins());
            Minimap.instance.SendMessage("OnMapDblClick");
            Assert.Equal((7f, 9f), (player.transform.position.x, player.transform.position.z));
        }

        [Fact]
        public void TheTeleportableSettingLetsAnyoneTeleport()
        {
            player.m_nonTeleportableItems = 1;
            Assert.False(player.IsTeleportable());
            DordaLioPlugin.teleportable.Value = true;
            // Turning the setting on makes the same player teleportable despite the carried item.
            Assert.True(player.IsTeleportable());
        }

        [Fact]
        public void LoadSpriteGivesASpriteOfThePngsSizeAndNullForAnEmptyFile()
        {
            // These bytes are expected to give a 64 by 32 sprite, and an emptied file to give
            // null. The temp file is removed at the end.
            string path = Path.GetTempFileName();
            byte[] png = { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 64, 0, 0, 0, 32, 8, 6, 0, 0, 0 };
            File.WriteAllBytes(path, png);
            Sprite sprite = WayExt.LoadSprite(path);
            Assert.Equal((64f, 32f), (sprite.rect.width, sprite.rect.height));

            File.WriteAllBytes(path, Array.Empty<byte>());
            Assert.Null(WayExt.LoadSprite(path));
            File.Delete(path);
        }
    }
}
