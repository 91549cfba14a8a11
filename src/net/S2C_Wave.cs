/*
 * An empty client wave request and the server's reply naming the body and the stack level.
 */
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Transporting;
using FishVsHunters.match;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FishVsHunters.net;

public struct C2S_Wave : IBroadcast { }

public struct S2C_Wave : IBroadcast
{
    public int BodyObjectId;
    /// <summary>
    /// TidalWaveEffect clamps this to 1–3 for the wave itself.
    /// </summary>
    public byte Stack;
}
