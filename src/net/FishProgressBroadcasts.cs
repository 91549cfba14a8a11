/*
 * Server-to-client messages about island residency, mutation, skin and path offers, and body
 * swaps. Fish bodies are identified by network object id.
 */
using FishNet.Broadcast;
using FishVsHunters.match;

namespace FishVsHunters.net;

public struct S2C_IslandResidency : IBroadcast
{
    public byte Current;
    public string Builds;
}

/// <summary>
/// The options are three fixed byte fields beside a Count byte, not an array.
/// </summary>
public struct S2C_MutationOffer : IBroadcast
{
    public int BodyObjectId;
    public byte Count;
    public byte Option0;
    public byte Option1;
    public byte Option2;
}

public struct S2C_SkinOffer : IBroadcast
{
    public int BodyObjectId;
    public byte Count;
    public byte Option0;
    public byte Option1;
    public byte Option2;
}

public struct S2C_PathOffer : IBroadcast
{
    public int BodyObjectId;
}

public struct S2C_FishBodySwapped : IBroadcast
{
    public int OldObjectId;
    public int NewObjectId;
    public byte SkinIndex;
}
