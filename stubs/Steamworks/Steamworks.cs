// Stand-in for the Steamworks.NET API (no Steam here): the persona name the Host gives, the invite overlay as a log line, CSteamID.
using System;

namespace Steamworks
{
    public static class SteamFriends
    {
        static string _personaName = "";

        public static string GetPersonaName() => _personaName;

        // Host API: what GetPersonaName answers (the acting player's name).
        public static void SetPersonaName(string name) => _personaName = name ?? "";

        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby) =>
            Console.WriteLine($"[Steam] Invite overlay opened for lobby {steamIDLobby}");
    }

    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID();

        public ulong m_SteamID;

        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object other) => other is CSteamID id && Equals(id);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => !(a == b);
    }
}
