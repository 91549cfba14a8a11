/*
 * Sets up custom FishNet codecs for the match's message structs, so each one is sent as a bare
 * sequence of primitive values with no field names or lengths. RegisterAll gives every type a
 * writer and a matching reader through GenericWriter and GenericReader. Some are short inline
 * lambdas and the rest are private write/read pairs defined below it. Each reader must take values
 * in exactly the order its writer puts them down, so the two halves of a pair change together. The
 * fish private-state message embeds the FishStatsWire block, which makes that struct's layout part
 * of this one.
 */
using FishVsHunters.match;
using System;
using System.Collections.Generic;
using FishNet.Serializing;

namespace FishVsHunters.net
{
    /// <summary>
    /// Keeps no state of its own; its only effect is the codec setup done in RegisterAll. Both ends
    /// of a connection need identical layouts, because nothing in the stream lets a reader check
    /// which layout produced it.
    /// </summary>
    internal static class CustomSerializers
    {
        /// <summary>
        /// Has to run before any of these message types is serialized or deserialized on a peer
        /// that sends or receives them. Each SetWrite/SetRead pair covers one type, and the pairs
        /// are independent of each other's order.
        /// </summary>
        public static void RegisterAll()
        {
            // Roster message codecs are handled by RosterWire before the types below.
            RosterWire.Register();

            // Current goes down as one byte, then the Builds string; the reader below takes them
            // back in that order.
            GenericWriter<S2C_IslandResidency>.SetWrite((writer, v) =>
            {
                writer.WriteUInt8Unpacked(v.Current);
                writer.WriteString(v.Builds);
            });
            // ReadStringAllocated gives Builds its own newly allocated string on every read.
            GenericReader<S2C_IslandResidency>.SetRead(reader => new S2C_IslandResidency
            {
                Current = reader.ReadUInt8Unpacked(),
                Builds = reader.ReadStringAllocated()
            });

            // 参加か魚立候補の意思をサーバーに送る
            GenericWriter<C2S_BecomeFishRequest>.SetWrite(WriteBecomeFishRequest);
            // The read side mirrors the single-field layout of WriteBecomeFishRequest.
            GenericReader<C2S_BecomeFishRequest>.SetRead(ReadBecomeFishRequest);

            // An assignment is sent as the body's object id followed by the Removed flag.
            GenericWriter<S2C_FishAssigned>.SetWrite(WriteFishAssigned);
            GenericReader<S2C_FishAssigned>.SetRead(ReadFishAssigned);

            // 魚ステータス情報（魚が自分のステータス確認）
            GenericWriter<S2C_FishPrivateState>.SetWrite(WriteFishPrivateState);
            GenericReader<S2C_FishPrivateState>.SetRead(ReadFishPrivateState);

            // An offer always carries three option slots plus a count, while the choice sent back
            // is a single byte.
            GenericWriter<S2C_MutationOffer>.SetWrite(WriteMutationOffer);
            GenericReader<S2C_MutationOffer>.SetRead(ReadMutationOffer);

            GenericWriter<C2S_MutationChoice>.SetWrite(WriteMutationChoice);
            GenericReader<C2S_MutationChoice>.SetRead(ReadMutationChoice);

            // Bite reports carry an XP amount and an eaten flag, in that order.
            GenericWriter<C2S_BiteReport>.SetWrite(WriteBiteReport);
            GenericReader<C2S_BiteReport>.SetRead(ReadBiteReport);

            // Neither side touches the stream. Nothing is written, and the reader builds an
            // instance with default field values, so only the message type itself is transmitted.
            GenericWriter<C2S_BiteVisual>.SetWrite((writer, v) =>
            {
                // 空の値
            });
            GenericReader<C2S_BiteVisual>.SetRead(reader => new C2S_BiteVisual
            {
                // 空の値
            });

            // The body's Int32 object id is the whole payload.
            GenericWriter<S2C_BiteVisual>.SetWrite((writer, v) =>
            {
                writer.WriteInt32(v.BodyObjectId);
            });
            GenericReader<S2C_BiteVisual>.SetRead(reader => new S2C_BiteVisual
            {
                BodyObjectId = reader.ReadInt32()
            });

            // Same empty layout: nothing is written, and the reader hands back default(C2S_Wave).
            GenericWriter<C2S_Wave>.SetWrite((writer, v) => { });
            GenericReader<C2S_Wave>.SetRead(reader => default);

            // The object id comes first, then Stack as a single byte.
            GenericWriter<S2C_Wave>.SetWrite((writer, v) =>
            {
                writer.WriteInt32(v.BodyObjectId);
                writer.WriteUInt8Unpacked(v.Stack);
            });
            GenericReader<S2C_Wave>.SetRead(reader => new S2C_Wave
            {
                BodyObjectId = reader.ReadInt32(),
                Stack = reader.ReadUInt8Unpacked()
            });

            // The evolution broadcast pairs an object id with a level byte and a float scale.
            GenericWriter<FishEvolutionBroadcast>.SetWrite(WriteFishEvolution);
            GenericReader<FishEvolutionBroadcast>.SetRead(ReadFishEvolution);

            // Skin offers share the mutation offer's fixed five-value layout.
            GenericWriter<S2C_SkinOffer>.SetWrite(WriteSkinOffer);
            GenericReader<S2C_SkinOffer>.SetRead(ReadSkinOffer);

            GenericWriter<C2S_SkinChoice>.SetWrite(WriteSkinChoice);
            GenericReader<C2S_SkinChoice>.SetRead(ReadSkinChoice);

            // A body swap carries two object ids and a skin byte.
            GenericWriter<S2C_FishBodySwapped>.SetWrite(WriteFishBodySwapped);
            GenericReader<S2C_FishBodySwapped>.SetRead(ReadFishBodySwapped);

            // サーバーから魚のエボルブ分岐のデータを送る
            GenericWriter<S2C_PathOffer>.SetWrite((writer, v) =>
            {
                // Only the body's object id is written; no other branch data is part of this
                // payload.
                writer.WriteInt32(v.BodyObjectId);
            });
            GenericReader<S2C_PathOffer>.SetRead(reader => new S2C_PathOffer
            {
                BodyObjectId = reader.ReadInt32()
            });

            // The chosen path is a single byte, and the reader stores it into Path without any
            // range check.
            GenericWriter<C2S_PathChoice>.SetWrite((writer, v) =>
            {
                writer.WriteUInt8Unpacked(v.Path);
            });
            GenericReader<C2S_PathChoice>.SetRead(reader => new C2S_PathChoice
            {
                Path = reader.ReadUInt8Unpacked()
            });

        }

        /// <summary>
        /// Leave is the only field, so the payload is one boolean.
        /// </summary>
        private static void WriteBecomeFishRequest(Writer writer, C2S_BecomeFishRequest value)
        {
            writer.WriteBoolean(value.Leave);
        }

        private static C2S_BecomeFishRequest ReadBecomeFishRequest(Reader reader)
        {
            return new C2S_BecomeFishRequest
            {
                Leave = reader.ReadBoolean(),
            };
        }

        /// <summary>
        /// Id first, then the flag; ReadFishAssigned reads them back in the same order.
        /// </summary>
        private static void WriteFishAssigned(Writer writer, S2C_FishAssigned value)
        {
            writer.WriteInt32(value.BodyObjectId);
            writer.WriteBoolean(value.Removed);
        }

        private static S2C_FishAssigned ReadFishAssigned(Reader reader)
        {
            return new S2C_FishAssigned
            {
                BodyObjectId = reader.ReadInt32(),
                Removed = reader.ReadBoolean(),
            };
        }

        /// <summary>
        /// The layout is the whole FishStatsWire block, then four Int32 values, then byte and
        /// boolean fields interleaved, then twenty one-byte ability levels. Nothing marks where one
        /// field ends, so any reordering here has to be mirrored line for line in
        /// ReadFishPrivateState.
        /// </summary>
        private static void WriteFishPrivateState(Writer writer, S2C_FishPrivateState v)
        {
            // All twenty-nine stats fields are written first, so a change to FishStatsWire's
            // layout shifts every value written after it.
            FishStatsWire.Write(writer, v.Stats);
            writer.WriteInt32(v.NextXp);
            writer.WriteInt32(v.BodyObjectId);
            writer.WriteInt32(v.Level);
            writer.WriteInt32(v.Xp);
            // SkinIndex is followed by two awaiting flags, and Path below by one.
            writer.WriteUInt8Unpacked(v.SkinIndex);
            writer.WriteBoolean(v.AwaitingSkinChoice);
            writer.WriteBoolean(v.AwaitingMutationChoice);
            writer.WriteUInt8Unpacked(v.Path);
            writer.WriteBoolean(v.AwaitingPathChoice);

            // 各能力の所持レベルをすべて書き出す
            writer.WriteUInt8Unpacked(v.ThickSkin);
            writer.WriteUInt8Unpacked(v.Armor);
            writer.WriteUInt8Unpacked(v.Devourer);
            writer.WriteUInt8Unpacked(v.Regeneration);
            writer.WriteUInt8Unpacked(v.SharpTeeth);
            writer.WriteUInt8Unpacked(v.FastJaw);
            writer.WriteUInt8Unpacked(v.Bleed);
            writer.WriteUInt8Unpacked(v.Predator);
            writer.WriteUInt8Unpacked(v.FastFins);
            writer.WriteUInt8Unpacked(v.Maneuverability);
            writer.WriteUInt8Unpacked(v.Dash);
            writer.WriteUInt8Unpacked(v.ImprovedDash);
            writer.WriteUInt8Unpacked(v.Growth);
            writer.WriteUInt8Unpacked(v.Gigantism);
            writer.WriteUInt8Unpacked(v.Ram);
            writer.WriteUInt8Unpacked(v.Sonar);
            writer.WriteUInt8Unpacked(v.ImprovedSonar);
            writer.WriteUInt8Unpacked(v.BloodScent);
            writer.WriteUInt8Unpacked(v.TidalWave);
            writer.WriteUInt8Unpacked(v.Manipulation);
        }

        /// <summary>
        /// Object initializer assignments run in the order they are written, so these reads happen
        /// top to bottom and line up with WriteFishPrivateState.
        /// </summary>
        private static S2C_FishPrivateState ReadFishPrivateState(Reader reader)
        {
            return new S2C_FishPrivateState
            {
                Stats = FishStatsWire.Read(reader),
                NextXp = reader.ReadInt32(),
                BodyObjectId = reader.ReadInt32(),
                Level = reader.ReadInt32(),
                Xp = reader.ReadInt32(),
                SkinIndex = reader.ReadUInt8Unpacked(),
                AwaitingSkinChoice = reader.ReadBoolean(),
                AwaitingMutationChoice = reader.ReadBoolean(),
                Path = reader.ReadUInt8Unpacked(),
                AwaitingPathChoice = reader.ReadBoolean(),

                // 各能力の所持レベルを読み込む
                ThickSkin = reader.ReadUInt8Unpacked(),
                Armor = reader.ReadUInt8Unpacked(),
                Devourer = reader.ReadUInt8Unpacked(),
                Regeneration = reader.ReadUInt8Unpacked(),
                SharpTeeth = reader.ReadUInt8Unpacked(),
                FastJaw = reader.ReadUInt8Unpacked(),
                Bleed = reader.ReadUInt8Unpacked(),
                Predator = reader.ReadUInt8Unpacked(),
                FastFins = reader.ReadUInt8Unpacked(),
                Maneuverability = reader.ReadUInt8Unpacked(),
                Dash = reader.ReadUInt8Unpacked(),
                ImprovedDash = reader.ReadUInt8Unpacked(),
                Growth = reader.ReadUInt8Unpacked(),
                Gigantism = reader.ReadUInt8Unpacked(),
                Ram = reader.ReadUInt8Unpacked(),
                Sonar = reader.ReadUInt8Unpacked(),
                ImprovedSonar = reader.ReadUInt8Unpacked(),
                BloodScent = reader.ReadUInt8Unpacked(),
                TidalWave = reader.ReadUInt8Unpacked(),
                Manipulation = reader.ReadUInt8Unpacked()
            };
        }

        /// <summary>
        /// Count and all three option slots are always written, whatever Count says. With Count 2,
        /// for example, Option2 still goes out holding whatever value it has, so the reader must
        /// always take all five values.
        /// </summary>
        private static void WriteMutationOffer(Writer writer, S2C_MutationOffer value)
        {
            writer.WriteInt32(value.BodyObjectId);
            writer.WriteUInt8Unpacked(value.Count);
            writer.WriteUInt8Unpacked(value.Option0);
            writer.WriteUInt8Unpacked(value.Option1);
            writer.WriteUInt8Unpacked(value.Option2);
        }

        /// <summary>
        /// Reads the fixed five-value layout; any unused slot comes back as whatever the writer put
        /// there.
        /// </summary>
        private static S2C_MutationOffer ReadMutationOffer(Reader reader)
        {
            return new S2C_MutationOffer
            {
                BodyObjectId = reader.ReadInt32(),
                Count = reader.ReadUInt8Unpacked(),
                Option0 = reader.ReadUInt8Unpacked(),
                Option1 = reader.ReadUInt8Unpacked(),
                Option2 = reader.ReadUInt8Unpacked()
            };
        }

        /// <summary>
        /// The index is one byte, and nothing here checks it against the Count of the offer it
        /// answers.
        /// </summary>
        private static void WriteMutationChoice(Writer writer, C2S_MutationChoice value)
        {
            writer.WriteUInt8Unpacked(value.OptionIndex);
        }

        private static C2S_MutationChoice ReadMutationChoice(Reader reader)
        {
            return new C2S_MutationChoice
            {
                OptionIndex = reader.ReadUInt8Unpacked()
            };
        }

        private static void WriteBiteReport(Writer writer, C2S_BiteReport value)
        {
            writer.WriteInt32(value.XpAmount);
            writer.WriteBoolean(value.WasPreyEaten);
        }

        /// <summary>
        /// Reads the Int32 amount before the boolean, matching WriteBiteReport.
        /// </summary>
        private static C2S_BiteReport ReadBiteReport(Reader reader)
        {
            return new C2S_BiteReport
            {
                XpAmount = reader.ReadInt32(),
                WasPreyEaten = reader.ReadBoolean()
            };
        }

        /// <summary>
        /// Level travels as a single byte and Scale as a single-precision float, after the object
        /// id.
        /// </summary>
        private static void WriteFishEvolution(Writer writer, FishEvolutionBroadcast v)
        {
            writer.WriteInt32(v.BodyObjectId);
            writer.WriteUInt8Unpacked(v.Level);
            writer.WriteSingle(v.Scale);
        }

        private static FishEvolutionBroadcast ReadFishEvolution(Reader reader)
        {
            return new FishEvolutionBroadcast
            {
                BodyObjectId = reader.ReadInt32(),
                Level = reader.ReadUInt8Unpacked(),
                Scale = reader.ReadSingle()
            };
        }

        /// <summary>
        /// Same layout as the mutation offer: id, Count, then all three option bytes regardless of
        /// Count.
        /// </summary>
        private static void WriteSkinOffer(Writer writer, S2C_SkinOffer value)
        {
            writer.WriteInt32(value.BodyObjectId);
            writer.WriteUInt8Unpacked(value.Count);
            writer.WriteUInt8Unpacked(value.Option0);
            writer.WriteUInt8Unpacked(value.Option1);
            writer.WriteUInt8Unpacked(value.Option2);
        }

        private static S2C_SkinOffer ReadSkinOffer(Reader reader)
        {
            return new S2C_SkinOffer
            {
                BodyObjectId = reader.ReadInt32(),
                Count = reader.ReadUInt8Unpacked(),
                Option0 = reader.ReadUInt8Unpacked(),
                Option1 = reader.ReadUInt8Unpacked(),
                Option2 = reader.ReadUInt8Unpacked()
            };
        }

        /// <summary>
        /// The index is the only value, one byte.
        /// </summary>
        private static void WriteSkinChoice(Writer writer, C2S_SkinChoice value)
        {
            writer.WriteUInt8Unpacked(value.OptionIndex);
        }

        private static C2S_SkinChoice ReadSkinChoice(Reader reader)
        {
            return new C2S_SkinChoice
            {
                OptionIndex = reader.ReadUInt8Unpacked()
            };
        }

        /// <summary>
        /// The old id comes before the new id. Swapping them in only one of the two methods would
        /// make receivers read the new body as the old one.
        /// </summary>
        private static void WriteFishBodySwapped(Writer writer, S2C_FishBodySwapped value)
        {
            writer.WriteInt32(value.OldObjectId);
            writer.WriteInt32(value.NewObjectId);
            writer.WriteUInt8Unpacked(value.SkinIndex);
        }

        /// <summary>
        /// Reads the old id, the new id and the skin byte in the order WriteFishBodySwapped wrote
        /// them.
        /// </summary>
        private static S2C_FishBodySwapped ReadFishBodySwapped(Reader reader)
        {
            return new S2C_FishBodySwapped
            {
                OldObjectId = reader.ReadInt32(),
                NewObjectId = reader.ReadInt32(),
                SkinIndex = reader.ReadUInt8Unpacked()
            };
        }
    }
}
