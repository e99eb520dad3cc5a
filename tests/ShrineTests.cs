/*
 * Exercises the shrine side of the wayshrine plug-in in the shared session. It covers who becomes
 * admin and how a waking scene and the hammer get the shrine prefabs. It also covers how shrine
 * ZDOs are forced to sync and answered by RPC, how shrine pins are built and shown on the minimap,
 * and the admin console command that removes shrines. Most cases drive the game through
 * SendMessage with its own method names, then read the resulting global state.
 */
using System;
using System.Linq;
using DordaLio;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("session")]
    public class ShrineTests
    {
        private readonly Session session;

        public ShrineTests(Session session)
        {
            this.session = session;
            session.Reset();
        }

        [Fact]
        public void OnlyAListenServerHostWithALocalPlayerBecomesAdmin()
        {
            // Each tuple is (server, dedicated, has local player, expected admin). Only the
            // listen-server row with a local player ends as admin; a dedicated host, a non-server
            // or a missing player each leave it false.
            foreach (var (server, dedicated, player, admin) in new[] { (true, false, true, true), (true, true, true, false), (false, false, true, false), (true, false, false, false) })
            {
                // Cleared before every row so that a true left by the previous row cannot pass the
                // next one.
                DordaLioPlugin.isAdmin = false;
                ZNet.instance.m_isServer = server;
                ZNet.instance.m_isDedicated = dedicated;
                Player.m_localPlayer = player ? session.Player : null;
                session.Manager.SendMessage("Update");
                Assert.Equal(admin, DordaLioPlugin.isAdmin);
            }
        }

        [Fact]
        public void AWakingSceneGetsTheShrinesFromTheBundleLoadedOnce()
        {
            GameObject firstLoaded = DordaLioPlugin.wayshrine;
            var rock = new GameObject("rock");
            ZNetScene scene = Host.WakeScene(rock);

            Assert.Same(firstLoaded, DordaLioPlugin.wayshrine);
            // The scene's own prefab stays first, followed by the six shrines in ShrineNames order
            // and then the bifrost effect.
            Assert.Equal(new[] { "rock" }.Concat(Session.ShrineNames).Append("vfx_bifrost"), scene.m_prefabs.Select(prefab => prefab.name));
            Assert.Same(DordaLioPlugin.wayshrine_frost, scene.GetPrefab("wayshrine_frost"));
            var pieces = Session.ShrineNames.Select(name => scene.GetPrefab(name).GetComponent<Piece>()).ToArray();
            // The sixth prefab, wayshrine_skull_2, carries the piece name wayshrine_skull, so the
            // expected names repeat it.
            Assert.Equal(Session.ShrineNames.Take(5).Append("wayshrine_skull"), pieces.Select(piece => piece.m_name));
            Assert.All(pieces, piece => Assert.Equal(("wayshrine_desc", false, false, true, true),
                (piece.m_description, piece.m_canBeRemoved, piece.m_primaryTarget, piece.m_randomTarget, piece.m_enabled)));

            // The plug-in adds nothing to a second waking scene, and the bundle object checked
            // above is not replaced.
            Assert.Empty(Host.WakeScene().m_prefabs);
        }

        [Fact]
        public void TheHostsSpawnAddsTheShrinesToTheHammerOnceAndAClientsDoesNot()
        {
            DordaLioPlugin.isAdmin = false;
            DordaLioPlugin.hammerAdded = false;
            session.Hammer.m_pieces.Clear();
            // Spawning twice must still leave each shrine on the hammer once, in ShrineNames
            // order.
            Host.SpawnPlayer("Host");
            Host.SpawnPlayer("Host");
            Assert.Equal(Session.ShrineNames, session.Hammer.m_pieces.Select(piece => piece.name));
            session.Player.SendMessage("FixedUpdate");
            var pieces = session.Hammer.m_pieces.Select(piece => piece.GetComponent<Piece>()).ToArray();
            Assert.All(pieces, piece => Assert.True(piece.m_canBeRemoved));
            // Prefab pieces are shared by every test and Reset does not restore them, so the
            // removable flag is put back here.
            foreach (Piece piece in pieces)
                piece.m_canBeRemoved = false;

            DordaLioPlugin.isAdmin = false;
            DordaLioPlugin.hammerAdded = false;
            session.Hammer.m_pieces.Clear();
            // As a client, the spawn adds no pieces and does not grant admin.
            ZNet.instance.m_isServer = false;
            Host.SpawnPlayer("Client");
            Assert.Empty(session.Hammer.m_pieces);
            Assert.False(DordaLioPlugin.isAdmin);
        }

        [Fact]
        public void AnAdminsTickMakesTheShrinesRemovableAndAddsThem()
        {
            DordaLioPlugin.hammerAdded = false;
            session.Hammer.m_pieces.Clear();
            // Reset leaves the player as admin, so one FixedUpdate alone must add the pieces and
            // set hammerAdded.
            session.Player.SendMessage("FixedUpdate");

            Assert.Equal(Session.ShrineNames, session.Hammer.m_pieces.Select(piece => piece.name));
            var pieces = session.Hammer.m_pieces.Select(piece => piece.GetComponent<Piece>()).ToArray();
            Assert.All(pieces, piece => Assert.True(piece.m_canBeRemoved));
            Assert.True(DordaLioPlugin.hammerAdded);
            foreach (Piece piece in pieces)
                piece.m_canBeRemoved = false;
        }

        [Fact]
        public void ASpawnsRequestsReachTheServerWhichSyncsEveryShrine()
        {
            // Six shrine ZDOs plus a rock. The spawn must force-send only the shrine ids, in
            // creation order, and the sync list must hold the same ones.
            var shrines = Session.ShrineNames.Select(name => ZDOMan.instance.CreateNewZDO(name, default, Quaternion.identity).m_uid).ToArray();
            ZDOMan.instance.CreateNewZDO("rock", default, Quaternion.identity);
            Host.SpawnPlayer("Ragnar");
            Assert.Equal(shrines, ZDOMan.instance.m_forceSendList);

            var toSync = new System.Collections.Generic.List<ZDO>();
            ZDOMan.instance.CreateSyncList(toSync);
            Assert.Equal(shrines, toSync.Select(zdo => zdo.m_uid));

            // The message is a count followed by that many ZDO ids. The handler has to read all of
            // it, so the read position ends at the package size.
            var package = new ZPackage();
            package.Write(2);
            package.Write(shrines[0]);
            package.Write(shrines[1]);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), DordaLioPlugin.ProcessWayZDOs_RPC, package);
            Assert.Equal(package.Size(), package.GetPos());
        }

        [Fact]
        public void TheMapHasShrineIconsAndAClientRebuildsOnePinPerShrineOnEachBatch()
        {
            Assert.Equal(Session.ShrinePinTypes, Minimap.instance.m_icons.Select(icon => icon.m_name));
            // The six pin types are distinct, and none is a named PinType member. The minimap
            // icons use them as names, in the same order.
            Assert.Equal(6, Session.ShrinePinTypes.Distinct().Count());
            Assert.DoesNotContain(Session.ShrinePinTypes, type => Enum.IsDefined(type));

            // As a client, each ZDO batch rebuilds the shrine pins. Two batches still leave one
            // pin per shrine beside the player's own pin, which is left untouched.
            ZNet.instance.m_isServer = false;
            Session.Pins().Clear();
            Minimap.PinData own = Minimap.instance.AddPin(new Vector3(5f, 0f, 5f), Minimap.PinType.Icon0, "home", true, false);
            ZDOMan.instance.CreateNewZDO("wayshrine_ash", new Vector3(10f, 0f, 20f), Quaternion.identity);
            ZDOMan.instance.CreateNewZDO("wayshrine_skull_2", new Vector3(-10f, 0f, 40f), Quaternion.identity);
            ZDOMan.instance.RPC_ZDOData();
            ZDOMan.instance.RPC_ZDOData();

            // Shrine pins are compared as (type, x, z) and the player's own pin by reference.
            Assert.Equal(new object[] { own, (WayExt.way_pin_type_ash, 10f, 20f), (WayExt.way_pin_type_skull_2, -10f, 40f) },
                Session.Pins().Select(pin => pin == own ? pin : (object)(pin.m_type, pin.m_pos.x, pin.m_pos.z)));
        }

        [Fact]
        public void ShrinePinsShowOnlyInHeimdallModeOrWhenAlwaysShown()
        {
            Session.Pins().Clear();
            Minimap.PinData own = Minimap.instance.AddPin(default, Minimap.PinType.Icon0, "home", true, false);
            ZDOMan.instance.CreateNewZDO("wayshrine", new Vector3(10f, 0f, 20f), Quaternion.identity);
            // Using a waystone fills WayExt.way_list from the shrine ZDO, giving the single shrine
            // pin to watch.
            new GameObject("waystone").AddComponent<WayStone>().Interact(session.Player, false, false);
            Minimap.PinData shrine = Assert.Single(WayExt.way_list.Values);

            // Rows are (shrine mode, always show, own pin shown, shrine pin shown). In shrine mode
            // only the shrine pin shows. Outside it, the own pin shows and the shrine pin is
            // hidden unless AlwaysShowPins is on.
            foreach (var (heimdall, always, ownShown, shrineShown) in new[] { (true, false, false, true), (false, false, true, false), (false, true, true, true) })
            {
                WayExt.isHeimdallMode = heimdall;
                DordaLioPlugin.AlwaysShowPins.Value = always;
                Minimap.instance.SendMessage("Update");
                Assert.Equal((ownShown, shrineShown), (own.m_uiElement.gameObject.activeSelf, shrine.m_uiElement.gameObject.activeSelf));
            }
        }

        /// <summary>
        /// For an admin, /wayshrine_rg, /wayshrine_alt1 with an argument and /WayShrine_Alt2 alone
        /// run. /wayshrine_alt2 with an argument, the all-caps /WAYSHRINE_RG and any input from a
        /// non-admin do not.
        /// </summary>
        [Theory]
        [InlineData("/wayshrine_rg", true, true)]
        [InlineData("/wayshrine_alt1 here", true, true)]
        [InlineData("/WayShrine_Alt2", true, true)]
        [InlineData("/wayshrine_alt2 here", true, false)]
        [InlineData("/WAYSHRINE_RG", true, false)]
        [InlineData("/wayshrine_rg", false, false)]
        public void TheAdminCommandDeletesEveryShrineAndRegeneratesLocations(string input, bool admin, bool runs)
        {
            DordaLioPlugin.isAdmin = admin;
            var shrines = new[] { "wayshrine", "wayshrine_plains" }.Select(name => ZDOMan.instance.CreateNewZDO(name, default, Quaternion.identity)).ToArray();
            Minimap.instance.AddPin(default, WayExt.way_pin_type_plains, "", false, false);
            int generated = ZoneSystem.instance.m_locationsGenerated;
            var console = new GameObject("console").AddComponent<Console>();
            console.m_input.text = input;
            console.InputText();

            // A run shows up four ways: a Relocating Wayshrine chat line, both shrine ids queued
            // for destruction, the plains pin gone and the location generation count up by one. A
            // refused command changes none of these.
            Assert.Equal(runs, console.m_chatBuffer.Any(line => line.StartsWith("Relocating Wayshrine")));
            Assert.Equal(runs ? shrines.Select(zdo => zdo.m_uid) : Array.Empty<ZDOID>(), ZDOMan.instance.m_destroySendList);
            Assert.Equal(runs, !Session.Pins().Any(pin => pin.m_type == WayExt.way_pin_type_plains));
            Assert.Equal(generated + (runs ? 1 : 0), ZoneSystem.instance.m_locationsGenerated);
        }

        [Fact]
        public void TheServerRefusesADeleteRequestFromAClient()
        {
            ZDOMan.instance.CreateNewZDO("wayshrine", default, Quaternion.identity);
            // A delete request from peer 2 with an empty package must not queue the existing
            // shrine for destruction.
            WayExt.DeleteWayZDOs(2, new ZPackage());
            Assert.Empty(ZDOMan.instance.m_destroySendList);
        }

        [Fact]
        public void LocationPinsGetTheirLocalizedNames()
        {
            Localization.instance.AddWord("location_crypt", "Burial Chambers");
            ZoneSystem.instance.m_locationInstances.Add(new ZoneSystem.LocationInstance { m_name = "$location_crypt", m_position = new Vector3(3f, 0f, 4f) });
            // Location pins take the localized text, so $location_crypt must show as the word
            // added above.
            Minimap.instance.SendMessage("UpdateLocationPins", 0f);
            Assert.Contains(Session.Pins(), pin => pin.m_type == Minimap.PinType.Location && pin.m_name == "Burial Chambers");
        }
    }
}
