/*
 * Runs the add-on, loaded once with the example's rules, through the stand-in.
 */
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GetondabarMod
{
    public class Tests
    {
        /// <summary>
        /// These are HUD lines as the MessageHud stub writes them, type then text. Fluffy's is a
        /// rule message at TopLeft; Wolf is the game's own display under the clone's prefab name.
        /// </summary>
        const string Fluffy = "TopLeft: Fluffy wags its tail at the whole camp";
        const string Wolf = "Center: Wolf enjoys the petting";
        /// <summary>
        /// The static constructor sends all console output here, so each ShowMessage line can be
        /// read back.
        /// </summary>
        static readonly StringWriter hud = new();
        static readonly Tameable fluffy, rex, boar, wildBoar, farBoar;

        /// <summary>
        /// This runs once before the first test, so all tests share one world, one plug-in and
        /// these five pets. wildBoar is untamed, and farBoar stands at x 20.
        /// </summary>
        static Tests()
        {
            Console.SetOut(hud);
            Host.Start();
            fluffy = Host.Pet("Wolf", "Fluffy", 5);
            rex = Host.Pet("Wolf", "Rex", 6);
            boar = Host.Pet("Boar", "", 8);
            wildBoar = Host.Pet("Boar", "", 9, false);
            farBoar = Host.Pet("Boar", "", 20);
        }

        static string[] Pet(Tameable pet)
        {
            // Every petting here must report true, even one that shows nothing.
            Assert.True(Host.Pets(pet));
            return Shown();
        }

        static string[] Shown()
        {
            var lines = hud.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            // Clearing leaves the next call only the lines written after this one.
            hud.GetStringBuilder().Clear();
            return lines;
        }

        [Fact]
        public void HostBroadcastsTamedPetsWithARule()
        {
            Host.HostsTurn();
            Assert.Equal([Fluffy], Pet(fluffy));
            Assert.Equal(["Center: A tamed boar grunts happily"], Pet(boar));
            Assert.Equal([Wolf], Pet(rex));
            Assert.Empty(Pet(wildBoar));
        }

        [Fact]
        public void ClientReportsOnlyAfterTheHandshake()
        {
            Host.Connect(Host.Server);
            Assert.Equal([Fluffy], Pet(fluffy));
            Assert.Equal(["Center: Boar enjoys the petting"], Pet(farBoar));
            // A null server leaves the client with no server peer, so the petting falls back to
            // the game's own display.
            Host.Connect(null);
            Assert.Equal([Wolf], Pet(fluffy));
        }

        [Fact]
        public void FifthReportInASecondShowsTheGameDisplayAfterTwoSeconds()
        {
            Host.Connect(Host.Server);
            for (var i = 0; i < 4; i++)
                Assert.Equal([Fluffy], Pet(fluffy));
            Assert.Empty(Pet(fluffy));
            // The held display is not out after 1.9 s, but it is after 2.1 s.
            Time.Frame(1.9f);
            Assert.Empty(Shown());
            Time.Frame(0.2f);
            Assert.Equal([Wolf], Shown());
        }

        [Fact]
        public void PeerRequestsAcceptFourIncreasingIdsASecond()
        {
            var requests = new SharedPetMessages.PeerRequests();
            Assert.True(requests.Accept(1, 0f) && requests.Accept(2, 0.2f) && requests.Accept(3, 0.4f) && requests.Accept(4, 0.6f));
            // Within one second, the fifth id fails. Id 5 still fails at 1 s while 6 passes, and 2
            // fails at 1.2 s because it does not increase.
            Assert.False(requests.Accept(5, 0.8f) || requests.Accept(5, 1f));
            Assert.True(requests.Accept(6, 1f));
            Assert.False(requests.Accept(2, 1.2f));
        }

        [Fact]
        public void MatchGivesTheFirstFittingRuleIgnoringCase()
        {
            // The first rule needs both name and prefab, the second only the prefab and the third
            // only the name. Case is ignored, so FLUFFY fits Fluffy.
            List<Rule> rules = [new() { Name = "Fluffy", Prefab = "Wolf", Message = "1" },
                new() { Prefab = "wolf", Message = "2" }, new() { Name = "fluffy", Message = "3" }];
            Assert.Equal("1", RuleEngine.Match(rules, "FLUFFY", "Wolf"));
            Assert.Equal("2", RuleEngine.Match(rules, "Rex", "Wolf"));
            Assert.Equal("3", RuleEngine.Match(rules, "Fluffy", "Boar"));
            Assert.Null(RuleEngine.Match(rules, "Rex", "Boar"));
        }

        [Fact]
        public void StoreReadsTheRulesFileAndAMissingFileGivesNone()
        {
            // Rules[1] comes from the rules file that Plugin.Awake read from the config folder.
            Assert.Equal("Boar", Plugin.Instance.Store.Document.Rules[1].Prefab);
            var store = new RuleStore();
            store.Load("missing.json");
            Assert.Empty(store.Document.Rules);
        }
    }
}
