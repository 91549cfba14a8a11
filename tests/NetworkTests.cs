/*
 * Checks the plugin's network messages. Every broadcast struct in the plugin assembly is filled
 * with distinct sample values and sent through FishNet's ServerManager.Broadcast to a joined
 * client. The test then compares what that client's inbox received with what was sent. The roster
 * reader is checked to reject fish counts of -1 and 129 while still reading 128 entries.
 */
using System;
using System.IO;
using System.Linq;
using FishNet;
using FishNet.Broadcast;
using FishNet.Serializing;
using FishVsHunters.Example;
using FishVsHunters.net;
using Xunit;

namespace FishVsHunters.Tests
{
    [Collection("plugin")]
    public class NetworkTests
    {
        /// <summary>
        /// Builds a value for a type by recursion, bumping seed on every call so each primitive
        /// differs: ints are 1000 plus seed, floats carry .25, bools alternate, strings are "s"
        /// plus seed. Arrays get two elements, and any other type gets each public field filled in
        /// turn. The struct itself uses one seed, so from seed 0 a struct holding an int then a
        /// string becomes 1002 and "s3".
        /// </summary>
        private static object Sample(Type type, ref int seed)
        {
            seed++;
            if (type == typeof(int)) return 1000 + seed;
            if (type == typeof(float)) return seed + 0.25f;
            if (type == typeof(bool)) return seed % 2 == 0;
            if (type == typeof(byte)) return (byte)seed;
            if (type == typeof(string)) return "s" + seed;
            if (type.IsArray)
            {
                var arr = Array.CreateInstance(type.GetElementType(), 2);
                for (int i = 0; i < 2; i++) arr.SetValue(Sample(type.GetElementType(), ref seed), i);
                return arr;
            }
            var value = Activator.CreateInstance(type);
            foreach (var f in type.GetFields()) f.SetValue(value, Sample(f.FieldType, ref seed));
            return value;
        }

        [Fact]
        public void EveryRegisteredMessageSurvivesTheWireWithAllItsFields()
        {
            World.Fresh("join Wire", "wait 0.1");
            var conn = GameSession.Connection("Wire");
            var types = typeof(Plugin).Assembly.GetTypes().Where(t => t.IsValueType && typeof(IBroadcast).IsAssignableFrom(t)).ToList();
            // Picks the three-parameter Broadcast overload by reflection so it can be made generic
            // for each message type found at runtime.
            var broadcast = typeof(FishNet.Managing.Server.ServerManager).GetMethods()
                .Single(m => m.Name == "Broadcast" && m.GetParameters().Length == 3);
            int seed = 0;
            foreach (var type in types)
            {
                var sent = Sample(type, ref seed);
                broadcast.MakeGenericMethod(type).Invoke(InstanceFinder.ServerManager, new[] { conn, sent, true });
                // The last inbox message is the one just sent, and comparing Describe output
                // checks every field, arrays included.
                var received = conn.ReadInbox().Last();
                Assert.Equal(Host.Describe(sent), Host.Describe(received));
            }
        }

        [Fact]
        public void RosterReadRejectsAFishCountOutsideTheLimit()
        {
            foreach (var count in new[] { -1, 129 })
            {
                var w = new Writer();
                RosterWire.Write(w, new S2C_Roster { Session = "x", Fish = new FishRosterEntry[0] });
                var bytes = w.ToArray();
                // Replaces the last four bytes of the written roster, where the empty fish array
                // leaves its count, with the out-of-range value.
                BitConverter.GetBytes(count).CopyTo(bytes, bytes.Length - 4);
                Assert.Throws<InvalidDataException>(() => RosterWire.Read(new Reader(bytes)));
            }
            var ok = new Writer();
            RosterWire.Write(ok, new S2C_Roster { Session = "x", Fish = new FishRosterEntry[128] });
            Assert.Equal(128, RosterWire.Read(new Reader(ok.ToArray())).Fish.Length);
        }
    }
}
