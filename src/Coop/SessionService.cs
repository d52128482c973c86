/*
 * Implements the session contract on top of the shared GameProfile.I_GameHandler slot. Start
 * refuses while a session runs, finds the game, checks the player count and launches a
 * GameHandler. When that handler ends, it publishes an event with the game id and brings the
 * window forward. Problems are thrown, so through the bridge they reach the page as error replies.
 */
using Nucleus.Bridge;
using Nucleus.Bridge.Contracts;
using Nucleus.Gaming.Coop;
using System;
using System.Linq;

namespace Nucleus.Coop.Services
{
    /// <summary>Starts and ends game sessions; when one ends the window comes back to the front.</summary>
    internal sealed class SessionService : ISessionService
    {
        private readonly IHostShell shell;
        private readonly BridgeEvents events;

        public SessionService(IHostShell shell, BridgeEvents events)
        {
            this.shell = shell;
            this.events = events;
        }

        public GameInfo[] ListGames() => GameInfo.LoadAll();

        public void Start(string gameId, int players)
        {
            IGameHandler running = GameProfile.I_GameHandler;
            if (running != null && !running.HasEnded)
            {
                throw new InvalidOperationException("A session is already running.");
            }

            // Rereads every handler.json on each call; ids are compared ordinally and
            // case-sensitively.
            GameInfo game = GameInfo.LoadAll().FirstOrDefault(g => g.Id == gameId);
            if (game == null)
            {
                throw new ArgumentException("Unknown game: " + gameId + ".");
            }

            // E.g. with MaxPlayers 4, 1 to 4 is accepted and 0 or 5 throws.
            if (players < 1 || players > game.MaxPlayers)
            {
                throw new ArgumentException(game.Name + " takes 1 to " + game.MaxPlayers + " players.");
            }

            var handler = new GameHandler(game);
            handler.Ended += (sender, e) =>
            {
                events.Publish("ISessionService.Ended", game.Id);
                shell.BringToForeground();
            };
            // Stored before Start, so a session that fails part-way is still the one End and the
            // gamepad threads see.
            GameProfile.I_GameHandler = handler;
            handler.Start(players);
        }

        public void End()
        {
            // End(true) blocks the calling thread, here the bridge's worker, until every instance
            // has exited.
            GameProfile.I_GameHandler?.End(true);
        }
    }
}
