/*
 * Caches the world map a client generates after joining a server, so that a later join to the same
 * world can restore it from disk. A prefix on Minimap.GenerateWorldMap calls TryLoad and skips
 * generation on a hit. A prefix on SaveMapTextureDataToDisk copies the three textures and writes
 * them on a thread-pool worker. The key is a SHA-256 over the world fields, the game version, the
 * texture size and formats, and a grid of generator samples. Each file holds an uncompressed
 * header followed by one gzip stream of raw texture bytes. When the nested ExpandWorldSize hooks
 * are active, the two plain prefixes stand aside and those hooks load and save instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ValheimCommunityPatch.Patches.Performance
{
    /// Keeps the world map a client generates on joining a server, so a later join to the same world restores
    /// it from disk instead of generating it again. The cache file is named after the world and carries a hash
    /// of the world's identity, the game version, the texture layout, and a sample of the generation itself, so
    /// any change to those is a miss. With Expand World Size loaded, its asynchronous fill is answered from the
    /// cache instead: the stored texture bytes are decoded on a worker thread. Bad cache files are deleted and
    /// the map is generated as usual.
    [HarmonyPatch(typeof(Minimap))]
    [PatchSide(Side.Client)]
    [ModDisableable]
    internal static class ServerMapCachePatch
    {
        internal const string ExpandWorldSizeGuid = "expand_world_size";
        private const string ExpandWorldDataGuid = "expand_world_data";
        private const string ValheimAvxMinimapOwner = "com.kewb.valheimavx.minimap";
        private const string FixName = "Fix Server Map Rebuild";
        /// <summary>
        /// Written into both the file header and the key hash, so raising it turns every existing
        /// cache file into a miss.
        /// </summary>
        private const int FormatVersion = 3;
        /// <summary>
        /// Sets the sampling step in Samples as size / SampleGrid, which gives about 64 sample
        /// cells per side.
        /// </summary>
        private const int SampleGrid = 64;
        /// <summary>
        /// Trim keeps this many .map files, counted from the most recently written.
        /// </summary>
        private const int KeepFiles = 10;
        private const string FolderName = "vcp_map_cache";
        private const string Extension = ".map";
        /// <summary>
        /// Write fills this file first and then moves it over the .map file, so a reader never
        /// opens a half-written map; Trim removes any that are left behind.
        /// </summary>
        private const string TempExtension = ".map.tmp";
        /// <summary>
        /// Written as the first field of every file and checked first by ReadHeader.
        /// </summary>
        private const uint Magic = 0x4D504356u;
        /// <summary>
        /// Built once on the first Applies call, which reads ExpandWorldSize.Active at that moment.
        /// </summary>
        private static TakeoverCheck[] _takeovers;
        /// <summary>
        /// Set from 0 to 1 by WarnOnce through Interlocked, because Write and Fill run off the main
        /// thread.
        /// </summary>
        private static int _warned;
        /// <summary>
        /// The pair caches the reflection lookup in MinimapHeight; after the first call the stored
        /// delegate, or null, is returned without searching again.
        /// </summary>
        private static bool _minimapHeightResolved;
        private static System.Func<float, Heightmap.Biome, float> _minimapHeight;
        private static readonly FixSwitch ApiSwitch = FixRegistry.SwitchOf(typeof(ServerMapCachePatch));
        /// <summary>
        /// Makes Write calls run one at a time, so two saves cannot share the temp file or run Trim
        /// at the same time.
        /// </summary>
        private static readonly object WriteGate = new object();

        /// <summary>
        /// Priority.Last runs this after other prefixes, so __runOriginal already shows whether one
        /// of them skipped generation. Returning false skips the game's generation, and it does so
        /// only when TryLoad has filled all three textures.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(nameof(Minimap.GenerateWorldMap))]
        [HarmonyPriority(Priority.Last)]
        private static bool GenerateWorldMapPrefix(Minimap __instance, bool __runOriginal)
        {
            // With Expand World Size carried, its own fill is answered by GenerateHook instead.
            if (!__runOriginal || ExpandWorldSize.Active || !Applies()) return true;
            return !TryLoad(__instance);
        }

        /// <summary>
        /// Runs before the game writes its own map data. The key is computed again here from the
        /// current generator, so the saved file carries the same key a later TryLoad will compute.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(nameof(Minimap.SaveMapTextureDataToDisk))]
        private static void SaveMapTextureDataToDiskPrefix(Minimap __instance)
        {
            // With Expand World Size carried, UploadHook saves the map instead.
            if (ExpandWorldSize.Active || !Applies()) return;
            try
            {
                Texture2D[] textures = Textures(__instance);
                Save(textures, Key(__instance, __instance.m_textureSize, __instance.m_pixelSize, textures));
            }
            catch (System.Exception ex) { WarnOnce($"the map could not be saved for the next join. {ex.GetType().Name}: {ex.Message}"); }
        }

        /// Only on a client connected to a server, and only while no other plugin takes over map generation or
        /// map loading.
        private static bool Applies()
        {
            // Only a client with a live connection and a world qualifies; a host or dedicated
            // server (IsServer) never uses the cache.
            if (ApiSwitch.Off || ZNet.instance == null || ZNet.instance.IsServer() || ZNet.World is null) return false;
            if (WorldGenerator.instance is null) return false;
            if (_takeovers is null)
            {
                // The owner IDs passed as carries to each TakeoverCheck. The ExpandWorldSizeGuid
                // owner is added only when the nested hooks are active.
                string[] carries = ExpandWorldSize.Active
                    ? new[] { ExpandWorldSizeGuid, ValheimAvxMinimapOwner }
                    : new[] { ValheimAvxMinimapOwner };
                _takeovers = new[]
                {
                    new TakeoverCheck(typeof(ServerMapCachePatch), AccessTools.DeclaredMethod(typeof(Minimap), nameof(Minimap.GenerateWorldMap)),
                        HookKinds.BoolPrefixes,
                        owners => $"Map generation is handled by {owners}, so '{FixName}' stands down.",
                        carries),
                    new TakeoverCheck(typeof(ServerMapCachePatch), AccessTools.DeclaredMethod(typeof(Minimap), nameof(Minimap.TryLoadMinimapTextureData)),
                        HookKinds.BoolPrefixes,
                        owners => $"Map caching is handled by {owners}, so '{FixName}' stands down.",
                        carries),
                };
            }
            // The `|=` evaluates every check instead of stopping at the first one that is taken
            // over.
            bool takenOver = false;
            foreach (TakeoverCheck check in _takeovers) takenOver |= check.TakenOver;
            return !takenOver;
        }

        /// <summary>
        /// The order is fixed: index 0 is the map colors, 1 the forest mask and 2 the heights. The
        /// file layout, Formats and PixelDecoder.Build (formats[2]) all depend on this order.
        /// </summary>
        private static Texture2D[] Textures(Minimap map) => new[] { map.m_mapTexture, map.m_forestMaskTexture, map.m_heightTexture };

        private static int[] Formats(Texture2D[] textures) => System.Array.ConvertAll(textures, t => (int)t.graphicsFormat);

        /// <summary>
        /// Returns true only when a file with a matching key and layout has been decoded into all
        /// three textures. A missing or mismatched file returns false and keeps the file. Any
        /// exception deletes the file.
        /// </summary>
        private static bool TryLoad(Minimap map)
        {
            Stopwatch watch = Stopwatch.StartNew();
            string path = null;
            try
            {
                Texture2D[] textures = Textures(map);
                int size = map.m_textureSize;
                byte[] key = Key(map, size, map.m_pixelSize, textures);
                path = PathFor(key);
                if (!File.Exists(path)) { LogMiss(); return false; }
                byte[][] data;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
                {
                    // ReadHeader checks the magic, version, key and formats. The loop also
                    // requires each texture to be size by size and its stored length to equal the
                    // texture's current raw byte count.
                    int[] lengths = ReadHeader(stream, key, Formats(textures), size);
                    for (int i = 0; lengths != null && i < textures.Length; i++)
                        if (textures[i].width != size || textures[i].height != size || lengths[i] != textures[i].GetRawTextureData().Length)
                            lengths = null;
                    if (lengths == null) { LogMismatch(); return false; }
                    data = ReadPayload(stream, lengths);
                }
                for (int i = 0; i < textures.Length; i++)
                {
                    // LoadRawTextureData replaces the CPU-side bytes and Apply uploads them to the
                    // GPU; without Apply the map would show stale content.
                    textures[i].LoadRawTextureData(data[i]);
                    textures[i].Apply();
                }
                // Marks the file as recently used, so Trim, which sorts by write time, keeps maps
                // that are still being loaded.
                File.SetLastWriteTimeUtc(path, System.DateTime.UtcNow);
            }
            catch (System.Exception ex)
            {
                WarnOnce($"the cached map could not be loaded, so it is generated again. {ex.GetType().Name}: {ex.Message}");
                if (path != null) TryDelete(path);
                return false;
            }
            LogHit(watch);
            return true;
        }

        private static void LogMiss() => Logger.LogInfo($"{FixName}: this server's world map is not cached yet, so it is generated and saved for the next join.");
        private static void LogMismatch() => Logger.LogInfo($"{FixName}: the cached map for this server's world does not fit this map, so it is generated again.");
        private static void LogHit(Stopwatch watch) => Logger.LogInfo($"{FixName}: loaded this server's world map from the cache in {watch.ElapsedMilliseconds} ms.");

        /// A hash of the world's identity, the game version, the map size and texture formats, and a grid sample
        /// of the generation's biomes, heights, and colors.
        private static byte[] Key(Minimap map, int size, float pixelSize, Texture2D[] textures)
        {
            // The writer leaves the stream open, and the hash below reads the stream's buffer
            // directly.
            using var stream = new MemoryStream(1 << 17);
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                World world = ZNet.World;
                // Every field changes the hash. Reordering, adding or removing a write invalidates
                // all existing files unless FormatVersion is raised as well.
                writer.Write(FormatVersion);
                writer.Write(Version.CurrentVersion.ToString());
                writer.Write(world.m_name ?? "");
                writer.Write(world.m_seedName ?? "");
                writer.Write(world.m_seed);
                writer.Write(world.m_uid);
                writer.Write(world.m_worldGenVersion);
                writer.Write(size);
                writer.Write(pixelSize);
                foreach (Texture2D texture in textures) writer.Write((int)texture.graphicsFormat);
                foreach (float sample in Samples(map, size, pixelSize)) writer.Write(sample);
                writer.Flush();
                using SHA256 sha256 = SHA256.Create();
                // GetBuffer returns the whole backing array, which can be larger than the data
                // written, so only the first Length bytes are hashed.
                return sha256.ComputeHash(stream.GetBuffer(), 0, (int)stream.Length);
            }
        }

        /// <summary>
        /// The number of floats per sample cell: biome, height, four pixel color channels, four
        /// mask color channels and the minimap height.
        /// </summary>
        private const int SampleValues = 11;

        /// Grid samples of the generation: biome, height, pixel color, mask color, and, when Expand World Data
        /// provides it, the minimap height, per grid cell.
        private static float[] Samples(Minimap map, int size, float pixelSize)
        {
            System.Func<float, Heightmap.Biome, float> minimapHeight = MinimapHeight();
            WorldGenerator generator = WorldGenerator.instance;
            int center = size / 2;
            float half = pixelSize / 2f;
            // Worked example for size 2048: step = 2048 / 64 = 32, and cells = (2048 - 16 + 31) /
            // 32 = 64. That gives 64 × 64 × 11 = 45056 floats, one sample near the middle of each
            // 32-pixel block.
            int step = System.Math.Max(1, size / SampleGrid);
            int cells = (size - step / 2 + step - 1) / step;
            var samples = new float[cells * cells * SampleValues];
            for (int y = 0; y < cells; y++)
            {
                // Converts the pixel index to world units around the map center, with half a pixel
                // added. For example, y = 0, step 32, center 1024 gives (16 - 1024) * pixelSize +
                // half.
                float wy = (y * step + step / 2 - center) * pixelSize + half;
                for (int x = 0; x < cells; x++)
                {
                    float wx = (x * step + step / 2 - center) * pixelSize + half;
                    Heightmap.Biome biome = generator.GetBiome(wx, wy, 0.02f, false);
                    float height = generator.GetBiomeHeight(biome, wx, wy, out _, false, true);
                    Color color = map.GetPixelColor(biome);
                    Color masked = map.GetMaskColor(wx, wy, height, biome);
                    int i = (y * cells + x) * SampleValues;
                    samples[i] = (int)biome;
                    samples[i + 1] = height;
                    samples[i + 2] = color.r;
                    samples[i + 3] = color.g;
                    samples[i + 4] = color.b;
                    samples[i + 5] = color.a;
                    samples[i + 6] = masked.r;
                    samples[i + 7] = masked.g;
                    samples[i + 8] = masked.b;
                    samples[i + 9] = masked.a;
                    // 0 when the minimap height function is not found, so the key stays stable
                    // without it.
                    samples[i + 10] = minimapHeight != null ? minimapHeight(height, biome) : 0f;
                }
            }
            return samples;
        }

        /// ExpandWorldData.Api.GetMinimapHeight over reflection against the loaded instance, so the key needs no
        /// compile-time dependency on the plugin; resolved once (null when the plugin or the method is absent).
        private static System.Func<float, Heightmap.Biome, float> MinimapHeight()
        {
            // Resolved on the first call only; later calls return the stored result.
            if (_minimapHeightResolved) return _minimapHeight;
            _minimapHeightResolved = true;
            // Matches only a public static GetMinimapHeight(float, Heightmap.Biome) that returns
            // float. Any other shape leaves the delegate null.
            if (Chainloader.PluginInfos.TryGetValue(ExpandWorldDataGuid, out PluginInfo info) && info.Instance != null
                && info.Instance.GetType().Assembly.GetType("ExpandWorldData.Api")?.GetMethod("GetMinimapHeight",
                    BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(float), typeof(Heightmap.Biome) }, null) is MethodInfo method
                && method.ReturnType == typeof(float))
                _minimapHeight = (System.Func<float, Heightmap.Biome, float>)System.Delegate.CreateDelegate(typeof(System.Func<float, Heightmap.Biome, float>), method);
            return _minimapHeight;
        }

        private static string Folder() => Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy), FolderName);

        /// The world's name, cut to 32 safe characters, followed by the start of the key.
        private static string PathFor(byte[] key)
        {
            // Builds the file name as up to 32 characters of the world name, each character that
            // is not a letter, digit, '-' or '_' replaced by '_', then '_' and the first 8 key
            // bytes as 16 hex digits. For example, "My World!" becomes "My_World__" followed by
            // the hex digits and ".map".
            var name = new StringBuilder();
            string world = ZNet.World.m_name ?? "";
            for (int i = 0; i < world.Length; i++)
            {
                char c = world[i];
                if (name.Length >= 32) break;
                name.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            }
            name.Append('_');
            for (int i = 0; i < 8; i++) name.Append(key[i].ToString("x2"));
            return Path.Combine(Folder(), name + Extension);
        }

        /// Returns the stored uncompressed lengths, or null when the header is not for this world's key and
        /// texture layout.
        private static int[] ReadHeader(Stream stream, byte[] key, int[] formats, int size)
        {
            // The reader is left open, so after a successful header the stream sits at the first
            // gzip byte, where ReadPayload starts.
            using var reader = new BinaryReader(stream, Encoding.UTF8, true);
            if (reader.ReadUInt32() != Magic || reader.ReadInt32() != FormatVersion) return null;
            byte[] stored = reader.ReadBytes(key.Length);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing. Here
            // that counts as a mismatch, but the ReadInt32 calls still throw EndOfStreamException
            // on a short file.
            if (stored.Length != key.Length) return null;
            for (int i = 0; i < key.Length; i++)
                if (stored[i] != key[i]) return null;
            if (reader.ReadInt32() != formats.Length) return null;
            long expected = (long)size * size;
            var lengths = new int[formats.Length];
            for (int i = 0; i < formats.Length; i++)
            {
                int format = reader.ReadInt32();
                int width = reader.ReadInt32();
                int height = reader.ReadInt32();
                int length = reader.ReadInt32();
                // The stored length must be a positive multiple of size * size, which is bytes per
                // pixel times pixel count. For example, 2048 × 2048 × 4 = 16777216 passes for a
                // 4-byte format.
                if (format != formats[i] || width != size || height != size || length <= 0 || length % expected != 0) return null;
                lengths[i] = length;
            }
            return lengths;
        }

        /// <summary>
        /// The payload is a single gzip stream holding the textures back to back in header order.
        /// It is split purely by the lengths the header supplied.
        /// </summary>
        private static byte[][] ReadPayload(Stream stream, int[] lengths)
        {
            var data = new byte[lengths.Length][];
            using (var gzip = new GZipStream(stream, CompressionMode.Decompress, true))
                for (int i = 0; i < lengths.Length; i++)
                {
                    data[i] = new byte[lengths[i]];
                    ReadExactly(gzip, data[i]);
                }
            return data;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, especially from GZipStream, so the loop
        /// keeps reading. A return of 0 before the buffer is full means the payload is truncated.
        /// </summary>
        private static void ReadExactly(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int count = stream.Read(buffer, read, buffer.Length - read);
                if (count <= 0) throw new EndOfStreamException("the cache file is cut short");
                read += count;
            }
        }

        /// Copies the textures' bytes on the calling thread and writes the file on a worker thread.
        private static void Save(Texture2D[] textures, byte[] key)
        {
            // GetRawTextureData copies each texture's bytes here, on the calling thread. The
            // worker only touches these arrays and never the Texture2D objects. Size assumes all
            // three textures are square and share textures[0].width.
            var snapshot = new Snapshot
            {
                Path = PathFor(key),
                Key = key,
                Formats = Formats(textures),
                Size = textures[0].width,
                Data = System.Array.ConvertAll(textures, texture => texture.GetRawTextureData()),
            };
            // The save runs in the background so the join does not wait for compression and disk
            // writes; errors are reported inside Write.
            ThreadPool.QueueUserWorkItem(_ => Write(snapshot));
        }

        private static void Write(Snapshot snapshot)
        {
            lock (WriteGate)
            {
                // For example, ".../World_0123456789abcdef.map" becomes
                // ".../World_0123456789abcdef.map.tmp".
                string temp = snapshot.Path.Substring(0, snapshot.Path.Length - Extension.Length) + TempExtension;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(snapshot.Path));
                    using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                    {
                        // The header is written uncompressed, so ReadHeader can check it without
                        // decompressing anything and HeaderLength can skip it by a fixed offset.
                        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                        {
                            writer.Write(Magic);
                            writer.Write(FormatVersion);
                            writer.Write(snapshot.Key);
                            writer.Write(snapshot.Data.Length);
                            for (int i = 0; i < snapshot.Data.Length; i++)
                            {
                                writer.Write(snapshot.Formats[i]);
                                writer.Write(snapshot.Size);
                                writer.Write(snapshot.Size);
                                writer.Write(snapshot.Data[i].Length);
                            }
                        }
                        // The GZipStream is disposed before the file stream so the compressed
                        // trailer is flushed into the file before it is closed.
                        using (var gzip = new GZipStream(stream, CompressionLevel.Fastest, true))
                            foreach (byte[] data in snapshot.Data) gzip.Write(data, 0, data.Length);
                    }
                    // The old file is deleted first because File.Move throws when the destination
                    // already exists.
                    if (File.Exists(snapshot.Path)) File.Delete(snapshot.Path);
                    File.Move(temp, snapshot.Path);
                    Logger.LogInfo($"{FixName}: saved this server's world map for the next join ({new FileInfo(snapshot.Path).Length / 1024} KiB).");
                    // Trim runs after the move, still under WriteGate, so the new file counts as
                    // the newest.
                    Trim(Path.GetDirectoryName(snapshot.Path));
                }
                catch (Exception ex)
                {
                    // A failed save leaves no temp file behind, and any older .map file is kept
                    // unless it was already deleted above.
                    TryDelete(temp);
                    WarnOnce($"the map could not be saved for the next join. {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        /// Keeps the most recently used maps and removes leftover temporary files.
        private static void Trim(string folder)
        {
            // Handles every file in the folder: temp files are always removed, and only the newest
            // KeepFiles .map files stay.
            FileInfo[] files = new DirectoryInfo(folder).GetFiles();
            // Sorts newest first, so ++kept reaches KeepFiles + 1 at the first file that is older
            // than the ones kept.
            System.Array.Sort(files, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
            int kept = 0;
            foreach (FileInfo file in files)
            {
                if (file.Name.EndsWith(TempExtension, StringComparison.OrdinalIgnoreCase)) TryDelete(file.FullName);
                else if (file.Name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase) && ++kept > KeepFiles) TryDelete(file.FullName);
            }
        }

        /// <summary>
        /// Ignores any failure, such as a file locked by another process; the next Trim or load
        /// tries again.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { File.Delete(path); }
            catch (Exception) { }
        }

        /// <summary>
        /// Logs only the first problem as a warning. Later ones go to the debug level, so a failure
        /// repeated on every join does not flood the log.
        /// </summary>
        private static void WarnOnce(string message)
        {
            if (Interlocked.Exchange(ref _warned, 1) == 0) Logger.LogWarning($"{FixName}: {message}");
            else Logger.LogDebug($"{FixName}: {message}");
        }

        /// <summary>
        /// Holds everything Write needs, so the worker reads no live game state.
        /// </summary>
        private sealed class Snapshot
        {
            internal string Path;
            internal byte[] Key;
            internal int[] Formats;
            internal int Size;
            internal byte[][] Data;
        }

        /// Expand World Size fills the map asynchronously through its own generation; when it is loaded, that
        /// fill is answered from the cache and its result is saved once Valheim uploads it.
        internal static class ExpandWorldSize
        {
            /// <summary>
            /// _resolved makes Resolve run its lookup once. _active caches Active on its first
            /// read.
            /// </summary>
            private static bool _resolved;
            private static bool? _active;
            internal static MethodInfo Generate;
            private static FieldInfo _fakeGenerate;
            private static PendingSave _pending;
            /// <summary>
            /// True only when Generate was found and both GenerateHook and UploadHook are patched
            /// onto their targets. The result is fixed after the first read.
            /// </summary>
            internal static bool Active => (_active ??= Generate != null && PatchHelper.HasHook(Generate, typeof(GenerateHook))
                && PatchHelper.HasHook(AccessTools.DeclaredMethod(typeof(Minimap), nameof(Minimap.GenerateWorldMap)), typeof(UploadHook)));

            /// <summary>
            /// Finds the plugin's MapGeneration.Generate and its DoFakeGenerate field by
            /// reflection. Both must be static with the expected types, otherwise the hooks are not
            /// patched, because Prepare returns false.
            /// </summary>
            internal static bool Resolve()
            {
                if (_resolved) return Generate != null;
                _resolved = true;
                if (!Chainloader.PluginInfos.TryGetValue(ExpandWorldSizeGuid, out PluginInfo info) || info.Instance == null) return false;
                Assembly assembly = info.Instance.GetType().Assembly;
                Type generation = assembly.GetType("ExpandWorldSize.MapGeneration");
                MethodInfo generate = generation == null ? null : AccessTools.DeclaredMethod(generation, nameof(Generate), GenerateParameters);
                FieldInfo fake = generation == null ? null : AccessTools.DeclaredField(generation, "DoFakeGenerate");
                if (generate == null || !generate.IsStatic || generate.ReturnType != typeof(Task) || fake == null || !fake.IsStatic || fake.FieldType != typeof(bool))
                {
                    Logger.LogInfo($"{FixName}: this Expand World Size version generates the map in a way this fix does not know, so its maps are not cached.");
                    return false;
                }
                Generate = generate;
                _fakeGenerate = fake;
                return true;
            }

            /// <summary>
            /// Stores the key, texture size and pixel size from a fill that missed the cache.
            /// UploadHook saves the map only when the uploaded map still has this size and pixel
            /// size.
            /// </summary>
            private sealed class PendingSave
            {
                internal byte[] Key;
                internal int Size;
                internal float PixelSize;
            }

            /// <summary>
            /// Runs on a Task.Run worker. It reads the payload from the bytes read on the main
            /// thread, starting right after the header, and decodes it straight into the plugin's
            /// output arrays.
            /// </summary>
            private static void Fill(byte[] file, int[] lengths, PixelDecoder decoder, Color32[] biome, Color32[] mask,
                Color[] heightColors, float[] heights, string path, Stopwatch watch)
            {
                try
                {
                    byte[][] data;
                    using (var memory = new MemoryStream(file, false))
                    {
                        memory.Position = HeaderLength(lengths.Length);
                        data = ReadPayload(memory, lengths);
                    }
                    decoder.Decode(data, biome, mask, heightColors, heights);
                }
                catch (Exception ex)
                {
                    // The bad file is removed and the map is generated again on the main thread.
                    WarnOnce($"the cached map could not be loaded, so it is generated again. {ex.GetType().Name}: {ex.Message}");
                    TryDelete(path);
                    // The regeneration is queued on the main thread, because Minimap must not be
                    // called from this worker.
                    BepInEx.ThreadingHelper.Instance.StartSyncInvoke(() => { if (Minimap.instance != null) Minimap.instance.GenerateWorldMap(); });
                    // Rethrows so the returned task ends as faulted instead of as a finished fill.
                    throw;
                }
                LogHit(watch);
            }

            /// <summary>
            /// Must match the plugin's Generate signature exactly. Prefix receives these parameters
            /// positionally as __0 through __7.
            /// </summary>
            private static readonly Type[] GenerateParameters = { typeof(Minimap), typeof(int), typeof(float), typeof(Color32[]), typeof(Color32[]), typeof(Color[]), typeof(float[]), typeof(CancellationToken) };

            /// <summary>
            /// 44 bytes = magic (4) + version (4) + 32-byte SHA-256 key + texture count (4), then
            /// four ints (format, width, height, length) per texture. For three textures that is 44
            /// + 48 = 92.
            /// </summary>
            private static int HeaderLength(int textures) => 44 + textures * 16;

            /// Swaps the fill with a decode of the cached bytes when a matching copy exists.
            [HarmonyPatch]
            internal static class GenerateHook
            {
                /// <summary>
                /// When Resolve fails, the patch is not applied, so Active stays false and the
                /// plain prefixes handle the map.
                /// </summary>
                private static bool Prepare() => ExpandWorldSize.Resolve();
                private static MethodBase TargetMethod() => ExpandWorldSize.Generate;

                /// <summary>
                /// Returns false, with __result set to a decoding task, only when a cached file
                /// matches. Every other path returns true and lets the plugin generate.
                /// </summary>
                private static bool Prefix(Minimap __0, int __1, float __2, Color32[] __3, Color32[] __4, Color[] __5, float[] __6,
                    ref Task __result)
                {
                    // Cleared on every fill, so a key left from an earlier fill cannot be saved
                    // against this map.
                    ExpandWorldSize._pending = null;
                    if (!Applies()) return true;

                    Stopwatch watch = Stopwatch.StartNew();
                    Texture2D[] textures = Textures(__0);
                    int[] formats = Formats(textures);
                    PixelDecoder decoder = PixelDecoder.For(formats);
                    // With no decoder for this device's formats, the map is generated and no save
                    // is queued, because a saved file could never be decoded here.
                    if (decoder == null) return true;

                    byte[] key, file;
                    string path;
                    try
                    {
                        key = Key(__0, __1, __2, textures);
                        path = PathFor(key);
                        // The whole file is read on the main thread, so Fill only parses memory.
                        file = File.Exists(path) ? File.ReadAllBytes(path) : null;
                    }
                    catch (Exception ex)
                    {
                        WarnOnce($"the cached map could not be read, so it is generated. {ex.GetType().Name}: {ex.Message}");
                        return true;
                    }
                    int[] lengths = null;
                    if (file != null)
                    {
                        try
                        {
                            using var memory = new MemoryStream(file, false);
                            // A truncated header throws EndOfStreamException here; it is treated
                            // as a mismatch, and a fresh save then replaces the file.
                            lengths = ReadHeader(memory, key, formats, __1);
                        }
                        catch (EndOfStreamException) { lengths = null; }
                        // Beyond ReadHeader's check, the stored lengths must equal size² times the
                        // bytes per pixel the decoder measured for each texture.
                        if (lengths != null && !decoder.Fits(lengths, __1)) lengths = null;
                    }
                    if (lengths == null)
                    {
                        // The map generates as usual and UploadHook saves it.
                        if (file == null) LogMiss();
                        else LogMismatch();
                        // UploadHook picks this up when the plugin later calls GenerateWorldMap to
                        // upload the generated result.
                        _pending = new PendingSave { Key = key, Size = __1, PixelSize = __2 };
                        return true;
                    }
                    // Marks the file as recently used for Trim; a failure here does not stop the
                    // load.
                    try { File.SetLastWriteTimeUtc(path, System.DateTime.UtcNow); }
                    catch (System.Exception) { }

                    Color32[] biome = __3, mask = __4;
                    Color[] heightColors = __5;
                    float[] heights = __6;
                    // The array parameters are copied into locals before the lambda captures them.
                    __result = Task.Run(() => Fill(file, lengths, decoder, biome, mask, heightColors, heights, path, watch));
                    return false;
                }
            }

            /// Saves the generated fill once Valheim uploads it, but only for the map the pending key was made
            /// for.
            [HarmonyPatch(typeof(Minimap), nameof(Minimap.GenerateWorldMap))]
            internal static class UploadHook
            {
                private static bool Prepare() => ExpandWorldSize.Resolve();

                /// <summary>
                /// Runs before the plugin's own GenerateWorldMap prefix, so the textures are read
                /// before that prefix can change them.
                /// </summary>
                [HarmonyPriority(Priority.First)]
                [HarmonyBefore(ExpandWorldSizeGuid)]
                private static void Prefix(Minimap __instance)
                {
                    PendingSave pending = ExpandWorldSize._pending;
                    // Acts only while DoFakeGenerate is true, which is the plugin's flag read here
                    // to tell an upload call from a plain generation call. The pending save is
                    // used at most once.
                    if (pending == null || !(bool)ExpandWorldSize._fakeGenerate.GetValue(null)) return;
                    ExpandWorldSize._pending = null;
                    try
                    {
                        Texture2D[] textures = Textures(__instance);
                        // Skips the save when the map's size or pixel size changed after the key
                        // was computed, so a file never holds textures of a different size than
                        // its key.
                        if (__instance.m_textureSize != pending.Size || __instance.m_pixelSize != pending.PixelSize
                            || System.Array.Exists(textures, texture => texture.width != pending.Size)) return;
                        Save(textures, pending.Key);
                    }
                    catch (Exception ex) { WarnOnce($"the map could not be saved for the next join. {ex.GetType().Name}: {ex.Message}"); }
                }
            }
        }

        /// Decodes the cached raw texture bytes into the colors and heights the fill produces. The channel layout
        /// of each color format is measured through a small probe texture on the running device; the height
        /// texture must be R16_SFloat. Any other layout returns no decoder and the map generates as usual.
        private sealed class PixelDecoder
        {
            /// <summary>
            /// Shift is the channel's lowest bit within a pixel's little-endian value, and Bits is
            /// its width, 4 or 8. Bits 0 marks a channel the format does not have.
            /// </summary>
            private struct Channel { internal int Shift, Bits; }

            private Channel[] _biome, _mask;
            private int _biomeBytes, _maskBytes;
            /// <summary>
            /// A 65536-entry table mapping every 16-bit half value to its float, so Decode uses a
            /// table lookup per height pixel.
            /// </summary>
            private float[] _halfToFloat;
            /// <summary>
            /// Caches one decoder for the last format set. A null result is cached as well, so the
            /// "cannot read back" message logs once per format set.
            /// </summary>
            private static int[] _builtFor;
            private static PixelDecoder _built;

            internal static PixelDecoder For(int[] formats)
            {
                if (_builtFor != null && SameFormats(formats, _builtFor)) return _built;
                _builtFor = formats;
                _built = Build(formats);
                if (_built == null) Logger.LogInfo($"{FixName}: the map's texture formats on this graphics device are not ones this fix can read back, so Expand World Size maps are not cached.");
                return _built;
            }

            private static bool SameFormats(int[] a, int[] b)
            {
                if (a.Length != b.Length) return false;
                for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
                return true;
            }

            private static PixelDecoder Build(int[] formats)
            {
                // Heights must be stored as 16-bit half floats, because Decode reads 2 bytes per
                // pixel and Fits expects size² × 2.
                if (formats[2] != (int)UnityEngine.Experimental.Rendering.GraphicsFormat.R16_SFloat) return null;
                var decoder = new PixelDecoder();
                decoder._biome = Layout((UnityEngine.Experimental.Rendering.GraphicsFormat)formats[0], out decoder._biomeBytes);
                decoder._mask = Layout((UnityEngine.Experimental.Rendering.GraphicsFormat)formats[1], out decoder._maskBytes);
                if (decoder._biome == null || decoder._mask == null) return null;
                decoder._halfToFloat = new float[0x10000];
                for (int i = 0; i < decoder._halfToFloat.Length; i++) decoder._halfToFloat[i] = Mathf.HalfToFloat((ushort)i);
                return decoder;
            }

            internal bool Fits(int[] lengths, int size) => lengths[0] == (long)size * size * _biomeBytes
                && lengths[1] == (long)size * size * _maskBytes && lengths[2] == (long)size * size * 2;

            /// <summary>
            /// Uses the graphics format directly when the device can sample it. Otherwise it falls
            /// back to the matching TextureFormat, linear unless the format is sRGB. Layout then
            /// rejects the probe if its reported format differs.
            /// </summary>
            private static Texture2D Create(UnityEngine.Experimental.Rendering.GraphicsFormat format)
            {
                if (SystemInfo.IsFormatSupported(format, UnityEngine.Experimental.Rendering.GraphicsFormatUsage.Sample))
                    return new Texture2D(4, 1, format, UnityEngine.Experimental.Rendering.TextureCreationFlags.None);
                TextureFormat textureFormat = UnityEngine.Experimental.Rendering.GraphicsFormatUtility.GetTextureFormat(format);
                return textureFormat == default ? null
                    : new Texture2D(4, 1, textureFormat, false, !UnityEngine.Experimental.Rendering.GraphicsFormatUtility.IsSRGBFormat(format));
            }

            /// <summary>
            /// Measures each channel's bit position by writing four pixels into a 4×1 probe: pure
            /// red, green, blue and alpha. Each pixel's raw value is then the mask of one channel.
            /// Formats wider than 4 bytes per pixel, without red, green or blue, or with channels
            /// other than 4 or 8 bits are rejected.
            /// </summary>
            private static Channel[] Layout(UnityEngine.Experimental.Rendering.GraphicsFormat format, out int bytesPerPixel)
            {
                bytesPerPixel = 0;
                Texture2D probe = Create(format);
                if (probe == null) return null;
                try
                {
                    if (probe.graphicsFormat != format) return null;
                    probe.SetPixels32(new[] { new Color32(0xff, 0, 0, 0), new Color32(0, 0xff, 0, 0), new Color32(0, 0, 0xff, 0), new Color32(0, 0, 0, 0xff) });
                    byte[] data = probe.GetRawTextureData();
                    bytesPerPixel = data.Length / 4;
                    if (data.Length % 4 != 0 || bytesPerPixel < 1 || bytesPerPixel > 4) return null;
                    var channels = new Channel[4];
                    for (int i = 0; i < 4; i++)
                    {
                        uint value = Read(data, i * bytesPerPixel, bytesPerPixel);
                        if (value == 0)
                        {
                            // 0 is the "no channel" marker only for alpha (opaque); r/g/b must be real lanes.
                            if (i != 3) return null;
                            channels[i] = new Channel { Bits = 0 };
                        }
                        else
                        {
                            int shift = 0;
                            // Worked example for a 4-byte RGBA layout: the green pixel reads
                            // 0x0000FF00. Eight zero bits are shifted out, giving shift 8, then
                            // eight one bits, giving bits 8, and value ends at 0. A mask that is
                            // not one contiguous run leaves value nonzero and is rejected.
                            while ((value & 1u) == 0) { value >>= 1; shift++; }
                            int bits = 0;
                            while ((value & 1u) == 1) { value >>= 1; bits++; }
                            if (value != 0 || bits != 4 && bits != 8) return null;
                            channels[i] = new Channel { Shift = shift, Bits = bits };
                        }
                    }
                    return channels;
                }
                finally { UnityEngine.Object.Destroy(probe); }
            }

            /// <summary>
            /// Assembles count bytes little-endian. For example, bytes {0x00, 0xFF} give 0xFF00.
            /// </summary>
            private static uint Read(byte[] data, int offset, int count)
            {
                uint value = 0;
                for (int i = 0; i < count; i++) value |= (uint)data[offset + i] << (8 * i);
                return value;
            }

            /// <summary>
            /// A 4-bit channel is scaled by 17, so 0xF becomes 255 and 0xA becomes 170. A missing
            /// channel (Bits 0) reads as 255, meaning opaque alpha.
            /// </summary>
            private static byte Expand(uint value, Channel channel)
            {
                if (channel.Bits == 0) return 255;
                uint bits = (value >> channel.Shift) & ((1u << channel.Bits) - 1);
                return (byte)(channel.Bits == 4 ? bits * 17 : bits);
            }

            /// <summary>
            /// Decode is called on the worker thread. Every output array must hold at least
            /// biome.Length pixels, and the byte arrays must match the lengths checked by Fits.
            /// </summary>
            internal void Decode(byte[][] data, Color32[] biome, Color32[] mask, Color[] heightColors, float[] heights)
            {
                byte[] biomeBytes = data[0], maskBytes = data[1], heightBytes = data[2];
                for (int i = 0; i < biome.Length; i++)
                {
                    uint b = Read(biomeBytes, i * _biomeBytes, _biomeBytes);
                    biome[i] = new Color32(Expand(b, _biome[0]), Expand(b, _biome[1]), Expand(b, _biome[2]), Expand(b, _biome[3]));
                    uint m = Read(maskBytes, i * _maskBytes, _maskBytes);
                    mask[i] = new Color32(Expand(m, _mask[0]), Expand(m, _mask[1]), Expand(m, _mask[2]), Expand(m, _mask[3]));
                    // The height is stored both as the float and as the red channel of
                    // heightColors, with green and blue set to 0.
                    float h = _halfToFloat[heightBytes[2 * i] | (heightBytes[2 * i + 1] << 8)]; heights[i] = h; heightColors[i] = new Color(h, 0f, 0f);
                }
            }
        }
    }
}
