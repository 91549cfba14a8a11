/*
 * Saves and restores match progress as versioned JSON checkpoints. SavedFish flattens a
 * FishRuntime into serializable fields and later rebuilds it, checking values against the skin and
 * mutation catalogs so unknown ids are dropped and levels and stacks are clamped. SavedMatch
 * groups the fish with round data under a format number. ProgressStore names the file from a hash
 * of the world and a platform flag, reads it with fallback to a backup, and writes through a
 * temporary file that replaces the old one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace FishVsHunters.match
{
    [DataContract]
    internal sealed class SavedFish
    {
        [DataMember] public string Id;
        [DataMember] public string Skin;
        [DataMember] public int Level;
        [DataMember] public int Xp;
        [DataMember] public int Hp;
        /// <summary>
        /// Stored as the integer value of EvolutionPath; Apply accepts only 1 or 2.
        /// </summary>
        [DataMember] public int Path;
        [DataMember] public bool Dead, PendingPath;
        /// <summary>
        /// Parallel to MutationStacks: index i in both arrays describes one mutation.
        /// </summary>
        [DataMember] public int[] MutationIds;
        [DataMember] public int[] MutationStacks;
        [DataMember] public int[] PendingMutations;
        [DataMember] public string[] PendingSkins;
        [DataMember] public float X, Y, Z;

        /// <summary>
        /// Flattens the stacks dictionary into two arrays filled in the same loop, so their indexes
        /// line up.
        /// </summary>
        internal static SavedFish Capture(FishRuntime fish)
        {
            var ids = new List<int>();
            var stacks = new List<int>();
            foreach (var pair in fish.Stacks)
            {
                ids.Add((int)pair.Key);
                stacks.Add(pair.Value);
            }
            var pending = new List<int>();
            if (fish.PendingChoice != null)
            {
                foreach (var id in fish.PendingChoice)
                    pending.Add((int)id);
            }
            // Without a body, the last recorded position is saved, so a fish that has no body yet
            // keeps its place.
            Vector3 position = fish.Body != null ? fish.Body.transform.position : fish.LastPosition;
            return new SavedFish
            {
                Id = fish.StableId,
                Skin = fish.SkinId,
                Level = fish.Level,
                Xp = fish.Xp,
                Hp = fish.Health,
                Path = (int)fish.Path,
                Dead = fish.Eliminated || (fish.Body != null && fish.Health <= 0),
                PendingPath = fish.PendingPathChoice,
                MutationIds = ids.ToArray(),
                MutationStacks = stacks.ToArray(),
                PendingMutations = pending.ToArray(),
                PendingSkins = fish.PendingSkinChoice,
                X = position.x,
                Y = position.y,
                Z = position.z,
            };
        }

        internal void Apply(FishRuntime fish)
        {
            // An unknown skin id falls back to the start skin, and every level and path check
            // below uses the resolved skin.
            var skin = SkinCatalog.Get(Skin) ?? SkinCatalog.StartSkin;
            fish.SkinId = skin.Id;
            fish.StableId = Id;
            // For a skin allowing levels 1 to 30, a saved 45 becomes 30 and a saved 0 becomes 1.
            fish.Level = Math.Max(skin.MinLevel, Math.Min(skin.MaxLevel, Level));
            fish.Xp = Math.Max(0, Xp);
            // Values other than 1 and 2 become None, and a skin with a RequiredPath then overrides
            // whatever was saved.
            fish.Path = Path == 1 || Path == 2 ? (EvolutionPath)Path : EvolutionPath.None;
            if (skin.RequiredPath != EvolutionPath.None)
                fish.Path = skin.RequiredPath;
            // A pending path choice survives only if no path is set yet.
            fish.PendingPathChoice = PendingPath && fish.Path == EvolutionPath.None;

            fish.Stacks.Clear();
            if (MutationIds != null && MutationStacks != null)
            {
                // Uses the shorter array, so mismatched lengths drop trailing entries instead of
                // indexing past the end.
                int count = Math.Min(MutationIds.Length, MutationStacks.Length);
                for (int i = 0; i < count; i++)
                {
                    var def = MutationCatalog.Get((MutationId)MutationIds[i]);
                    // Unknown ids and non-positive stacks are skipped. The cap uses the current
                    // MaxStacks, so MutationCatalog.ApplyConfig must have run first, or
                    // configurable mutations cap at 1.
                    if (def != null && MutationStacks[i] > 0)
                        fish.Stacks[def.Id] = Math.Min(def.MaxStacks, MutationStacks[i]);
                }
            }

            var pending = new List<MutationId>();
            if (PendingMutations != null)
            {
                foreach (int raw in PendingMutations)
                {
                    // Keeps at most the first three recognised ids; unrecognised ones do not use
                    // up a slot.
                    if (MutationCatalog.Get((MutationId)raw) != null && pending.Count < 3)
                        pending.Add((MutationId)raw);
                }
            }
            fish.PendingChoice = pending.Count == 0 ? null : pending.ToArray();

            var skins = new List<string>();
            if (PendingSkins != null)
            {
                foreach (string id in PendingSkins)
                {
                    if (SkinCatalog.Get(id) != null && skins.Count < 3)
                        skins.Add(id);
                }
            }
            // Empty lists become null, reversing Capture, which writes a missing choice as an
            // empty array.
            fish.PendingSkinChoice = skins.Count == 0 ? null : skins.ToArray();

            fish.Eliminated = Dead;
            // Saved health goes to LastHealth rather than Health, floored at zero.
            fish.LastHealth = Math.Max(0, Hp);
            fish.LastPosition = new Vector3(X, Y, Z);
        }
    }
    [DataContract]
    internal sealed class SavedMatch
    {
        /// <summary>
        /// Checkpoint version; Read and Write treat only 1 as valid.
        /// </summary>
        [DataMember] public int Format = 1;
        [DataMember] public int Round = 1;
        [DataMember] public bool AutoRestart = true;
        [DataMember] public List<SavedFish> Fish = new List<SavedFish>();
        [DataMember] public List<string> DeadHunters = new List<string>();
    }

    internal static class ProgressStore
    {
        /// <summary>
        /// The file name is the lowercase hex SHA-256 of the world, a bar and the bool's text. This
        /// gives a 64-character name that carries no path characters from the world string.
        /// </summary>
        internal static string PathFor(string directory, string world, bool steam)
        {
            using (var digest = SHA256.Create())
            {
                string key = world + "|" + steam;
                string name = BitConverter.ToString(digest.ComputeHash(Encoding.UTF8.GetBytes(key)))
                    .Replace("-", "").ToLowerInvariant();
                return System.IO.Path.Combine(directory, name + ".json");
            }
        }

        internal static SavedMatch Read(string path)
        {
            // With neither file present, a fresh default match is returned instead of an error.
            if (!File.Exists(path) && !File.Exists(path + ".bak")) return new SavedMatch();
            Exception failure = null;
            // Tries the main file, then the backup; the first that parses with format 1 and a fish
            // list wins.
            foreach (string candidate in new[] { path, path + ".bak" })
            {
                if (!File.Exists(candidate)) continue;
                try
                {
                    using (FileStream input = File.OpenRead(candidate))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(SavedMatch));
                        var saved = (SavedMatch)serializer.ReadObject(input);
                        if (saved == null || saved.Format != 1 || saved.Fish == null)
                            throw new SerializationException("Unsupported match checkpoint.");
                        return saved;
                    }
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            }
            // Reached only if every existing file failed, with the last failure attached as the
            // inner exception.
            throw new IOException("Cannot read match checkpoint or backup: " + path, failure);
        }

        internal static void Write(string path, SavedMatch data)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            // Data is written and flushed to disk in a sibling temp file first, so the live
            // checkpoint is swapped only once the new content is complete.
            string temp = path + ".tmp";
            using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var serializer = new DataContractJsonSerializer(typeof(SavedMatch));
                serializer.WriteObject(stream, data);
                stream.Flush(true);
            }
            if (File.Exists(path))
            {
                // Keep the previous known-good checkpoint if this overwrite is interrupted.
                bool knownGood = false;
                // Only serialization and XML parse errors mark the current file as not good. Other
                // exceptions propagate and leave the temp file in place.
                try
                {
                    using (FileStream input = File.OpenRead(path))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(SavedMatch));
                        var current = (SavedMatch)serializer.ReadObject(input);
                        knownGood = current != null && current.Format == 1 && current.Fish != null;
                    }
                }
                catch (SerializationException) { }
                catch (System.Xml.XmlException) { }
                // A valid current file becomes the .bak. An invalid one is replaced without a
                // backup, so an existing .bak is not overwritten with it.
                File.Replace(temp, path, knownGood ? path + ".bak" : null);
            }
            else
            {
                // On the first save there is no file to replace, so the temp file is renamed into
                // place.
                File.Move(temp, path);
            }
        }
    }
}
