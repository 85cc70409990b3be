// Stand-in for Steamworks.NET: Steam ids, lobby data kept in this process, and the global
// networking settings (values read from the caller's pinned memory and held).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Steamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;

        public CSteamID(ulong id) { m_SteamID = id; }

        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID other && Equals(other);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
    }

    public static class SteamMatchmaking
    {
        /// <summary>
        /// Lobby data lives only in this dictionary in this process, while Steamworks.NET stores it
        /// with Steam, where other lobby members can read it.
        /// </summary>
        private static readonly Dictionary<ulong, Dictionary<string, string>> Lobbies = new Dictionary<ulong, Dictionary<string, string>>();

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) =>
            Lobbies.TryGetValue(steamIDLobby.m_SteamID, out var data) && data.TryGetValue(pchKey, out string value) ? value : "";

        // Lobby 0 is no lobby.
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            if (steamIDLobby.m_SteamID == 0 || pchKey == null) return false;
            if (!Lobbies.TryGetValue(steamIDLobby.m_SteamID, out var data)) Lobbies[steamIDLobby.m_SteamID] = data = new Dictionary<string, string>();
            data[pchKey] = pchValue ?? "";
            return true;
        }
    }

    public enum ESteamNetworkingConfigScope { k_ESteamNetworkingConfig_Global = 1 }

    public enum ESteamNetworkingConfigDataType { k_ESteamNetworkingConfig_Int32 = 1, k_ESteamNetworkingConfig_Float = 3 }

    public enum ESteamNetworkingConfigValue { k_ESteamNetworkingConfig_FakePacketLoss_Send = 2, k_ESteamNetworkingConfig_FakePacketLag_Send = 4 }

    public static class SteamNetworkingUtils
    {
        private static readonly Dictionary<ESteamNetworkingConfigValue, object> Global = new Dictionary<ESteamNetworkingConfigValue, object>();

        public static bool SetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType, IntPtr scopeObj,
            ESteamNetworkingConfigDataType eDataType, IntPtr pArg)
        {
            // The value is only recorded for the global scope and scopeObj is unused; unlike
            // Steam, no networking behaviour changes.
            if (eScopeType != ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global || pArg == IntPtr.Zero) return false;
            int bits = Marshal.ReadInt32(pArg);
            if (eDataType == ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32) Global[eValue] = bits;
            else if (eDataType == ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Float) Global[eValue] = BitConverter.Int32BitsToSingle(bits);
            else return false;
            return true;
        }
    }
}
