/*
 * Hand-written FishNet serializers for the S2C_Roster and S2C_PrepareRespawn messages. Register
 * installs them into FishNet's GenericWriter and GenericReader so both types use these delegates,
 * and it must run before either message is sent or received.
 */
using System.IO;
using FishNet.Serializing;

namespace FishVsHunters.net
{
    internal static class RosterWire
    {
        internal static void Register()
        {
            GenericWriter<S2C_Roster>.SetWrite(Write);
            GenericReader<S2C_Roster>.SetRead(Read);

            // PrepareRespawn carries only the owner id, written as a 32-bit int.
            GenericWriter<S2C_PrepareRespawn>.SetWrite((w, v) =>
            {
                w.WriteInt32(v.OwnerId);
            });
            GenericReader<S2C_PrepareRespawn>.SetRead(r => new S2C_PrepareRespawn { OwnerId = r.ReadInt32() });
        }

        /// <summary>
        /// The field order here is the wire format: Read must consume the same fields with the same
        /// types in the same order, so any added or reordered field has to change both methods
        /// together.
        /// </summary>
        internal static void Write(Writer w, S2C_Roster v)
        {
            w.WriteString(v.Session);
            w.WriteInt32(v.Revision);
            w.WriteInt32(v.Round);
            w.WriteBoolean(v.AutoRestart);
            w.WriteSingle(v.Countdown);
            w.WriteBoolean(v.RoundLocked);
            w.WriteUInt8Unpacked(v.Winner);
            w.WriteSingle(v.WinnerSeconds);

            // The entry count goes before the entries so Read can size its array; Read refuses
            // counts above 128, so a larger roster cannot be decoded.
            w.WriteInt32(v.Fish.Length);
            for (int i = 0; i < v.Fish.Length; i++)
            {
                FishRosterEntry e = v.Fish[i];
                w.WriteInt32(e.OwnerId);
                w.WriteInt32(e.BodyId);
                w.WriteBoolean(e.Dead);
                w.WriteSingle(e.Scale);
                w.WriteInt32(e.MaxHp);
                w.WriteSingle(e.Mass);
            }
        }

        internal static S2C_Roster Read(Reader r)
        {
            S2C_Roster v = new S2C_Roster();
            v.Session = r.ReadStringAllocated();
            v.Revision = r.ReadInt32();
            v.Round = r.ReadInt32();
            v.AutoRestart = r.ReadBoolean();
            v.Countdown = r.ReadSingle();
            v.RoundLocked = r.ReadBoolean();
            v.Winner = r.ReadUInt8Unpacked();
            v.WinnerSeconds = r.ReadSingle();

            int n = r.ReadInt32();
            // The length is checked before allocating, so a corrupt count cannot cause a negative
            // size or a huge array; zero entries is valid and yields an empty array.
            if (n < 0 || n > 128) throw new InvalidDataException("Invalid fish roster length.");
            v.Fish = new FishRosterEntry[n];
            for (int i = 0; i < n; i++)
            {
                v.Fish[i] = new FishRosterEntry
                {
                    OwnerId = r.ReadInt32(),
                    BodyId = r.ReadInt32(),
                    Dead = r.ReadBoolean(),
                    Scale = r.ReadSingle(),
                    MaxHp = r.ReadInt32(),
                    Mass = r.ReadSingle(),
                };
            }
            return v;
        }
    }
}
