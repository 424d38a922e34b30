using System;
using System.IO;
using TelreVia.Logic;
using TelreVia.Ship;
using UnityEngine;
using Xunit;

namespace TelreVia.Tests
{
    /// <summary>
    /// Hand-built hex boards on HeadlessMatchRunner. Every sector is a team spawn, as the standard
    /// board makes its neutral and start-zone sectors, so formations can form.
    /// </summary>
    internal static class TestBoard
    {
        public static HeadlessMatchRunner Hex(int radius = 3)
        {
            HeadlessMatchRunner runner = new HeadlessMatchRunner(Faction.Red, "test");
            for (int q = -radius; q <= radius; q++)
            {
                for (int r = Math.Max(-radius, -q - radius); r <= Math.Min(radius, -q + radius); r++)
                {
                    runner.AddSector(new Vector2Int(q, r)).SetIsTeamSpawn(true);
                }
            }

            return runner;
        }

        public static void Ship(this HeadlessMatchRunner runner, int q, int r, ShipType type, Faction faction) =>
            Assert.True(runner.PlaceShip(new Vector2Int(q, r), type, faction, HeadlessShipCatalog.Create(type)));

        public static ILogicSector At(this HeadlessMatchRunner runner, int q, int r) =>
            runner.GridMap[new Vector2Int(q, r)];

        public static void Hazard(this HeadlessMatchRunner runner, int q, int r) =>
            ((HeadlessLogicSector)runner.At(q, r)).SetSurvivalTurnLimit(true);

        /// <summary>A click as the board's input gives it: single-selection mode.</summary>
        public static MatchCommitResult Click(this HeadlessMatchRunner runner, int q, int r,
            bool remoteAttack = false, bool formationIntent = false) =>
            runner.Match.ResolveClickOnSector(runner.At(q, r), true, remoteAttack, formationIntent);

        /// <summary>Selects the ship at the source, then clicks the target.</summary>
        public static MatchCommitResult Play(this HeadlessMatchRunner runner, int fq, int fr, int tq, int tr,
            bool remoteAttack = false)
        {
            Assert.False(runner.Click(fq, fr).IsRejected, $"select {fq},{fr}");
            return runner.Click(tq, tr, remoteAttack);
        }
    }

    /// <summary>
    /// The game writes under the user profile ($HOME); each test gets its own temporary one.
    /// </summary>
    public abstract class TempHomeTest : IDisposable
    {
        private readonly string _savedHome = Environment.GetEnvironmentVariable("HOME");

        protected TempHomeTest()
        {
            Home = Path.Combine(Path.GetTempPath(), "telrevia-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("HOME", Home);
        }

        protected string Home { get; }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("HOME", _savedHome);
            try
            {
                Directory.Delete(Home, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
