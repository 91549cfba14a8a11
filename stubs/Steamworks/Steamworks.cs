// Plain stand-in for Steamworks.NET (Steamworks): Steam is not running here, so leaving a lobby
// throws the library's "not initialized" error.
using System;

namespace Steamworks
{
    public struct CSteamID
    {
        public CSteamID(ulong id) { }
    }

    public static class SteamMatchmaking
    {
        public static void LeaveLobby(CSteamID steamIDLobby) => throw new InvalidOperationException("Steamworks is not initialized.");
    }
}
