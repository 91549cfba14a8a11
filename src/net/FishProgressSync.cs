/*
 * Client choice messages and the server's messages about fish evolution and private state. The
 * choices carry only an index, a path byte or a leave flag. The sender comes from the connection
 * FishNet hands to server broadcast handlers.
 */
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishVsHunters.match;
using UnityEngine;

namespace FishVsHunters.net;

// ─── Broadcasts ────────────────────────────────────────────────────────────────

public struct C2S_MutationChoice : IBroadcast { public byte OptionIndex; }

public struct C2S_SkinChoice : IBroadcast   { public byte OptionIndex; }

public struct C2S_PathChoice : IBroadcast
{
    /// <summary>
    /// A byte, the same size as EvolutionPath's underlying type.
    /// </summary>
    public byte Path;
}

public struct C2S_BecomeFishRequest : IBroadcast
{
    public bool Leave;
}

/// <summary>Evolución visual del pez poseído.</summary>
public struct FishEvolutionBroadcast : IBroadcast
{
    public int BodyObjectId;
    public byte Level;
    public float Scale;
}

/// <summary>
/// Estado privado del pez: stats aplicados, progresión, elecciones pendientes,
/// mutaciones y cuerpo.
/// </summary>
public struct S2C_FishPrivateState : IBroadcast
{
    // stats aplicados actualmente
    public FishStatsWire Stats;

    // progresión
    public int NextXp;
    /// <summary>
    /// The private snapshot carries level, XP, NextXp, the pending-choice flags and the body id, so
    /// the client can update its progression display from this one message.
    /// </summary>
    public int BodyObjectId;
    public int Level;
    public int Xp;
    public byte SkinIndex;
    public bool AwaitingSkinChoice;
    public bool AwaitingMutationChoice;
    public byte Path;
    public bool AwaitingPathChoice;

    // nivel de cada mutación
    public byte ThickSkin, Armor, Devourer, Regeneration;
    public byte SharpTeeth, FastJaw, Bleed, Predator;
    public byte FastFins, Maneuverability, Dash, ImprovedDash;
    public byte Growth, Gigantism, Ram;
    /// <summary>
    /// The field order differs from MutationId, where Manipulation comes before TidalWave, so map
    /// these fields to mutations by name, not by position.
    /// </summary>
    public byte Sonar, ImprovedSonar, BloodScent, TidalWave;
    public byte Manipulation;
}
