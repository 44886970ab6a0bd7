/*
 * Registers bridge as a game type and creates a BridgeGame for each client-side game.
 */
using System;
using TelvoNo.Net;
using TelvoNo.Net.Games;

namespace TelvoNo.GameClient.GameTypes.Bridge
{
    public class BridgeGameType : BaseGameType
    {
        public override string URL
        {
            get
            {
                return "http://www.gamehost.example/GameType/Bridge";
            }
        }

        public override string Version
        {
            get
            {
                return "1.0.1";
            }
        }

        public override IGame CreateClientsideGame(ClientLobbyProxy cl, GameInfo gi)
        {
            return new BridgeGame(cl, gi);
        }
    }
}
