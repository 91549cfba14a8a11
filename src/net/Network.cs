/*
 * Broadcasts for bite reports, bite visuals, respawn preparation and fish assignment between
 * clients and server.
 */
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using FishVsHunters.match;
using UnityEngine;

namespace FishVsHunters.net;

public struct C2S_BiteReport : IBroadcast
{
    public int XpAmount;
    public bool WasPreyEaten;
}

public struct S2C_PrepareRespawn : IBroadcast
{
    public int OwnerId;
}

/// <summary>
/// An empty request, because the server learns the sender from the incoming connection.
/// </summary>
public struct C2S_BiteVisual : IBroadcast { }

public struct S2C_BiteVisual : IBroadcast
{
    public int BodyObjectId;
}

public struct S2C_FishAssigned : IBroadcast
{
    public int BodyObjectId;
    public bool Removed;
}
