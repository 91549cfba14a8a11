/*
 * Roster entries and the roster broadcast that describes the session, round state, winner and each
 * fish's owner, body and vital figures.
 */
using FishNet;
using FishNet.Broadcast;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishVsHunters.match;
using UnityEngine;

namespace FishVsHunters.net;

public struct FishRosterEntry
{
    public int OwnerId;
    public int BodyId;
    public bool Dead;
    public float Scale;
    public int MaxHp;
    public float Mass;
}

public struct S2C_Roster : IBroadcast
{
    public string Session;
    public int Revision;
    public int Round;
    public bool AutoRestart;
    public bool RoundLocked;
    public float Countdown;
    public byte Winner;
    public float WinnerSeconds;
    /// <summary>
    /// One entry per fish, keyed by OwnerId and BodyId.
    /// </summary>
    public FishRosterEntry[] Fish;
}
