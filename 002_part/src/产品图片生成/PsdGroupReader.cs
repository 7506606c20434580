/*
 * Reads a PSD or PSB file's header and layer records through a FileStream, skipping pixel data,
 * and turns them into a tree of PsdLayer nodes. ReadLayerTree is the entry point: ReadInternal
 * walks the sections in file order, builds a flat list of layer records, then nests them using
 * their section-divider values. Walk is a pre-order traversal that the name collectors and
 * GroupBuckets build on, and GroupBuckets splits each group name through ParseGroupPlaceholder.
 * GroupBucketsOf and FirstBucketOf add a process-wide cache keyed by path and guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace 产品图片生成
{
    /// <summary>
    /// PSD 底层读取器(纯托管)。
    ///
    /// 直接解析 PSD 的 Layer and Mask Information 段落,拿到:
    ///   - 每个图层的名称 / kind(文本图层/普通图层/智能对象/组) / 可见性 / 边界
    ///   - 组图层的层级关系(Section Divider)
    /// 不依赖 Photoshop 进程是否在线。
    ///
    /// 只解析"图层记录 + 组结构",不解析图层像素数据。
    /// </summary>
    public static class PsdGroupReader
    {
        public const int KIND_NORMAL = 1;
        public const int KIND_TEXT = 2;
        public const int KIND_SMARTOBJECT = 17;
        public const int KIND_GROUP = -1;       // 本实现把组归一为 -1

        // Section Divider Setting lsct type
        public const int SD_OTHER = 0;
        public const int SD_OPEN_FOLDER = 1;           // 开启的组
        public const int SD_CLOSED_FOLDER = 2;         // 折叠的组
        public const int SD_BOUNDING_SECTION_DIVIDER = 3; // 组结束分隔符

        /// <summary>
        /// No exception escapes: any failure becomes meta.Error plus an empty list, so callers must
        /// check meta.Ok to tell a failed read from a file with no layers. PsdError messages are
        /// kept as they are, and other exceptions get their type name prefixed.
        /// </summary>
        public static List<PsdLayer> ReadLayerTree(string path, out PsdMeta meta)
        {
            meta = new PsdMeta();
            try
            {
                return ReadInternal(path, meta);
            }
            catch (PsdError ex)
            {
                meta.Error = ex.Message;
                return new List<PsdLayer>();
            }
            catch (Exception ex)
            {
                meta.Error = ex.GetType().Name + ": " + ex.Message;
                return new List<PsdLayer>();
            }
        }

        private static List<PsdLayer> ReadInternal(string path, PsdMeta meta)
        {
            List<PsdLayer> roots = new List<PsdLayer>();

            // FileShare.ReadWrite lets the file be opened while another process holds it open for
            // writing.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite))
            {
                // ---- File Header (26 bytes) ----
                byte[] sig = new byte[4];
                // The signature is compared byte by byte with ASCII characters; a file shorter
                // than four bytes fails the same check.
                if (Read(fs, sig) != 4 || sig[0] != '8' || sig[1] != 'B' || sig[2] != 'P' || sig[3] != 'S')
                {
                    throw new PsdError("不是 PSD 文件(缺 8BPS 签名)");
                }
                int version = ReadU16(fs);
                if (version != 1 && version != 2)
                {
                    throw new PsdError("不支持的 PSD 版本: " + version);
                }
                meta.Version = version;
                // After the version come 6 reserved bytes, channels (2), height (4), width (4),
                // depth (2) and color mode (2), 26 header bytes in all.
                Skip(fs, 6); // reserved
                meta.Channels = ReadU16(fs);
                meta.Height = (int)ReadU32(fs);
                meta.Width = (int)ReadU32(fs);
                meta.Depth = ReadU16(fs);
                meta.ColorMode = ReadU16(fs);

                // ---- Color Mode Data section ----
                long cmdLen = ReadU32(fs);
                // Color Mode Data and Image Resources each start with a 4-byte length in PSD and
                // PSB alike; only the lengths are read and the content is skipped.
                Skip(fs, cmdLen);

                // ---- Image Resources section ----
                long irLen = ReadU32(fs);
                Skip(fs, irLen);

                // ---- Layer and Mask Information section ----
                long layerSectionLen = ReadLen(fs, version == 2);
                // PSB (version 2) stores this length in 8 bytes, PSD in 4; infoEnd and each
                // extraEnd are clamped to this end offset.
                long layerSectionEnd = fs.Position + layerSectionLen;
                // A section too short to hold the 4- or 8-byte layer info length means there are no
                // layers. This is returned as success, not as an error.
                if (fs.Position + (version == 2 ? 8 : 4) > layerSectionEnd)
                {
                    meta.LayerCount = 0;
                    return roots;
                }

                // The layer info length also takes 8 bytes in PSB.
                long globalInfoLen = ReadLen(fs, version == 2);
                // Clamped so a layer info length larger than the section still stops the record
                // loop at the section end.
                long infoEnd = Math.Min(fs.Position + globalInfoLen, layerSectionEnd);

                // ---- Layer Info: layer count ----
                List<PsdLayer> layersFlat = new List<PsdLayer>();
                // A layer info block shorter than 2 bytes has no count, so the flat list stays
                // empty.
                if (globalInfoLen >= 2)
                {
                    // The count is a signed 16-bit value, hence the cast through short before
                    // taking its absolute value.
                    int layerCount = (short)ReadU16(fs);
                    // 负数表示第一个 alpha 通道数
                    layerCount = Math.Abs(layerCount);

                    for (int i = 0; i < layerCount; i++)
                    {
                        // Parsing stops when fewer than 34 bytes remain before infoEnd, keeping
                        // the layers read so far instead of throwing.
                        if (fs.Position + 18 + 16 > infoEnd) break;

                        // The rectangle is stored as top, left, bottom, right; ReadI32 keeps
                        // negative coordinates signed.
                        int top = ReadI32(fs);
                        int left = ReadI32(fs);
                        int bottom = ReadI32(fs);
                        int right = ReadI32(fs);
                        int channelCount = ReadU16(fs);
                        // 通道信息:每通道 6 字节(版本 2 为 10 字节)
                        Skip(fs, channelCount * (version == 2 ? 10L : 6L));
                        // 混合模式签名 + 混合模式键 + 不透明度 + 剪切 + 标志 + 填充
                        Skip(fs, 4);     // '8BIM'
                        Skip(fs, 4);     // 'norm'
                        ReadU8(fs);      // opacity
                        ReadU8(fs);      // clipping
                        int visibleFlag = ReadU8(fs); // bit1 = invisible
                        Skip(fs, 1);     // filler

                        // extraLen covers mask data, blending ranges, name and the additional
                        // blocks; extraEnd is where the next record starts, and the loop seeks
                        // there at the end whatever was parsed.
                        long extraLen = ReadU32(fs);
                        long extraEnd = Math.Min(fs.Position + extraLen, infoEnd);

                        // Layer Mask/Adjustment data
                        long maskLen = ReadU32(fs);
                        // Only the presence of mask data is kept; a zero length means no mask.
                        bool hasMask = maskLen > 0;
                        Skip(fs, maskLen);

                        // Layer Blending Ranges
                        long blendLen = ReadU32(fs);
                        Skip(fs, blendLen);

                        // Layer Name: Pascal string, padded to 4 bytes
                        int nameLen = ReadU8(fs);
                        string layerName = ReadString(fs, nameLen, LATIN1);
                        // The name and its length byte are padded to a multiple of 4: a
                        // 5-character name gives (1+5)%4 = 2, so 2 more bytes are skipped, while a
                        // 3-character name already fills 4 bytes and nothing is skipped.
                        int pad = (1 + nameLen) % 4;
                        if (pad != 0) Skip(fs, 4 - pad);

                        // ---- Additional Layer Information ----
                        string displayName = layerName;
                        // Defaults used when no additional block says otherwise: the Latin-1 name,
                        // no divider, a normal layer.
                        int sdType = SD_OTHER;
                        int kind = KIND_NORMAL;
                        List<string> keys = new List<string>();

                        // Each block needs at least 12 bytes for its signature, key and length; a
                        // shorter remainder is left for the final seek to extraEnd.
                        while (fs.Position + 12 <= extraEnd)
                        {
                            Skip(fs, 4); // '8BIM'
                            string key = ReadString(fs, 4, LATIN1);
                            long dataLen = ReadU32(fs);
                            // dataEnd marks where the block data starts; the seek after the key
                            // checks adds dataLen to it, so the next block is found even if
                            // ReadBytes returned fewer bytes.
                            long dataEnd = fs.Position;
                            byte[] data = ReadBytes(fs, dataLen);
                            // Every key seen is recorded in order, including repeats and keys not
                            // handled below.
                            keys.Add(key);

                            if (key == "luni")
                            {
                                // Unicode 图层名
                                if (data.Length >= 4)
                                {
                                    // The Unicode name begins with a character count, which is
                                    // capped at what the block holds: a 12-byte block allows
                                    // (12-4)/2 = 4 UTF-16 characters, so a larger stored count is
                                    // cut to 4.
                                    int uniLen = (int)Be32(data, 0);
                                    int maxChars = (data.Length - 4) / 2;
                                    if (uniLen > maxChars) uniLen = maxChars;
                                    if (uniLen > 0)
                                    {
                                        displayName = UTF16.GetString(
                                            data, 4, uniLen * 2);
                                    }
                                }
                            }
                            else if (key == "lsct")
                            {
                                // Section divider setting
                                if (data.Length >= 4)
                                {
                                    // Only the first 4 bytes are read; the value is matched
                                    // against the SD_* constants during tree assembly.
                                    sdType = (int)Be32(data, 0);
                                }
                            }
                            else if (key == "TySh")
                            {
                                kind = KIND_TEXT;
                            }
                            else if (key == "SoLd" || key == "PlLd" || key == "SmLd" ||
                                     key == "lnkD")
                            {
                                // Text wins in either key order: TySh after a smart-object key
                                // overwrites the kind, and a smart-object key after TySh leaves it
                                // as text.
                                if (kind != KIND_TEXT) kind = KIND_SMARTOBJECT;
                            }

                            // 跳到本条附加图层信息尾
                            fs.Position = dataEnd + dataLen;
                            // Block data of odd length is followed by one padding byte.
                            if (dataLen % 2 != 0) Skip(fs, 1); // 2 字节对齐
                        }
                        fs.Position = extraEnd;

                        // Index numbers records from 1 in file order, divider records included, so
                        // nested layers keep their record numbers.
                        var layer = new PsdLayer
                        {
                            Name = displayName,
                            Kind = kind,
                            Left = left,
                            Top = top,
                            Right = right,
                            Bottom = bottom,
                            Visible = (visibleFlag & 0x0002) == 0,
                            SdType = sdType,
                            HasMask = hasMask,
                            Keys = keys,
                            Index = i + 1,
                        };
                        layersFlat.Add(layer);
                    }
                }

                // ---- 把扁平图层列表组装为组树 ----
                // PSD 中图层顺序是底->顶:type=3 的分隔符开始收集组内图层,遇到 type=1/2 的组图层时收拢为一个组。
                List<List<PsdLayer>> stack = new List<List<PsdLayer>>();
                // stack holds one list per open group, with roots at the bottom; the top list
                // receives each ordinary layer.
                stack.Add(roots);
                foreach (var layer in layersFlat)
                {
                    // Example: records [divider, A, B, folder G, C] push a new list at the divider
                    // and put A and B in it. The folder pops that list as G's children and adds G
                    // to roots, then C goes to roots, giving [G{A, B}, C]. Divider records never
                    // become nodes.
                    if (layer.SdType == SD_BOUNDING_SECTION_DIVIDER)
                    {
                        stack.Add(new List<PsdLayer>());
                    }
                    else if (layer.SdType == SD_OPEN_FOLDER || layer.SdType == SD_CLOSED_FOLDER)
                    {
                        List<PsdLayer> bucket;
                        // A folder record with no open divider gets an empty child list instead of
                        // taking roots away.
                        if (stack.Count > 1)
                        {
                            bucket = stack[stack.Count - 1];
                            stack.RemoveAt(stack.Count - 1);
                        }
                        else
                        {
                            bucket = new List<PsdLayer>();
                        }
                        // The node copies the folder record's fields, but its Kind becomes
                        // KIND_GROUP whatever its additional blocks set.
                        var groupNode = new PsdLayer
                        {
                            Name = layer.Name,
                            Kind = KIND_GROUP,
                            Left = layer.Left,
                            Top = layer.Top,
                            Right = layer.Right,
                            Bottom = layer.Bottom,
                            SdType = layer.SdType,
                            Visible = layer.Visible,
                            Index = layer.Index,
                            HasMask = layer.HasMask,
                            Keys = layer.Keys,
                            Children = bucket,
                        };
                        stack[stack.Count - 1].Add(groupNode);
                    }
                    else
                    {
                        stack[stack.Count - 1].Add(layer);
                    }
                }
                // Layers of any list still open are appended straight to the parent list, with no
                // group node.
                while (stack.Count > 1)
                {
                    // 容错:没有闭合的 divider,把残留图层并入上层
                    var leftover = stack[stack.Count - 1];
                    stack.RemoveAt(stack.Count - 1);
                    stack[stack.Count - 1].AddRange(leftover);
                }

                // Counts every record read, divider and folder records included, not the number of
                // tree nodes.
                meta.LayerCount = layersFlat.Count;
            }

            return roots;
        }

        /// <summary>扁平化全部图层(含组内),按树的顺序返回 (depth, layer)。</summary>
        public static IEnumerable<KeyValuePair<int, PsdLayer>> Walk(List<PsdLayer> layers, int depth = 0)
        {
            // Lazy, recursive pre-order: each group is yielded before its children, which come at
            // depth + 1; nothing runs until the caller iterates.
            if (layers == null) yield break;
            foreach (var l in layers)
            {
                yield return new KeyValuePair<int, PsdLayer>(depth, l);
                if (l.Children != null && l.Children.Count > 0)
                {
                    foreach (var kv in Walk(l.Children, depth + 1)) yield return kv;
                }
            }
        }

        /// <summary>列出所有组图层名(深度优先)。</summary>
        public static List<string> GroupNames(List<PsdLayer> roots)
        {
            var r = new List<string>();
            foreach (var kv in Walk(roots))
            {
                // Names come in Walk order, and repeated names are kept.
                if (kv.Value.IsGroup) r.Add(kv.Value.Name);
            }
            return r;
        }

        /// <summary>
        /// 解析组图层命名里的占位符:
        ///   先剥掉可选的前缀,再按最后一个分隔符拆出槽位名(前半)与桶名(后半);
        ///   没有分隔符时整体作为桶名,槽位名为空。
        ///
        /// 名称为空时返回 null。
        /// </summary>
        public static GroupPlaceholder ParseGroupPlaceholder(string name)
        {
            // The name is trimmed first, so a name of only spaces also returns null.
            string raw = (name ?? "").Trim();
            if (raw.Length == 0) return null;

            // 1) 剥掉可选的前缀
            string body = raw;
            bool stripped = false;
            string placeholder = "";
            // Prefixes are matched case-sensitively in array order, and only the first match is
            // removed; "Pct" is not stripped.
            foreach (string p in LEGACY_PLACEHOLDERS)
            {
                if (body.StartsWith(p, StringComparison.Ordinal))
                {
                    body = body.Substring(p.Length);
                    stripped = true;
                    placeholder = p;
                    break;
                }
            }

            // 2) 按最后一个分隔符拆出槽位与桶名
            string slot = "";
            string bucket;
            // The last separator wins: "pctHero=>A" gives Placeholder "pct", Slot "Hero", Bucket
            // "A", HasPct true, and "a=>b=>c" gives Slot "a=>b", Bucket "c". The + 2 skips the
            // two-character ASSIGN.
            int eq = body.LastIndexOf(ASSIGN, StringComparison.Ordinal);
            if (eq >= 0)
            {
                slot = body.Substring(0, eq);
                bucket = body.Substring(eq + 2);
            }
            else
            {
                bucket = body;
            }

            return new GroupPlaceholder
            {
                Raw = raw,
                Placeholder = placeholder,
                Slot = slot.Trim(),
                Bucket = bucket.Trim(),
                HasPct = stripped,
            };
        }

        /// <summary>所有智能对象图层名(含组内)。</summary>
        public static List<string> CollectSmartObjectNames(List<PsdLayer> roots)
        {
            var r = new List<string>();
            // Names come in Walk order, and repeated names are kept.
            foreach (var kv in Walk(roots))
                if (kv.Value.IsSmartObject) r.Add(kv.Value.Name);
            return r;
        }

        /// <summary>所有文本图层名(含组内)。</summary>
        public static List<string> CollectTextNames(List<PsdLayer> roots)
        {
            var r = new List<string>();
            foreach (var kv in Walk(roots))
                if (kv.Value.IsText) r.Add(kv.Value.Name);
            return r;
        }

        /// <summary>
        /// 从组图层命名里收集"用图桶"列表(去重、保序),空桶名不计入。
        /// </summary>
        public static List<string> GroupBuckets(List<PsdLayer> roots)
        {
            var r = new List<string>();
            foreach (var kv in Walk(roots))
            {
                if (!kv.Value.IsGroup) continue;
                var gp = ParseGroupPlaceholder(kv.Value.Name);
                if (gp == null) continue;
                // Repeats are dropped with ordinal, case-sensitive comparison, and the first
                // occurrence in pre-order fixes the position.
                if (gp.Bucket.Length > 0 && !r.Contains(gp.Bucket)) r.Add(gp.Bucket);
            }
            return r;
        }

        /// <summary>扁平化全部图层(含组内),返回所有图层的名称列表。</summary>
        public static List<string> AllLayerNames(List<PsdLayer> roots)
        {
            var r = new List<string>();
            foreach (var kv in Walk(roots)) r.Add(kv.Value.Name);
            return r;
        }

        /// <summary>
        /// 一站式获取 PSD 文件的组图层桶名列表。
        /// 先查缓存（size + LastWriteTimeUtc），未命中再解析 PSD。
        /// 调用方无需自己缓存。
        /// </summary>
        public static List<string> GroupBucketsOf(string psdPath, out string error)
        {
            error = "";
            // Failures come back through error with an empty list, never as an exception.
            if (string.IsNullOrEmpty(psdPath)) { error = "psdPath 为空"; return new List<string>(); }

            FileInfo fi;
            // FileInfo throws for malformed paths, and that message becomes the error.
            try { fi = new FileInfo(psdPath); } catch (Exception ex) { error = ex.Message; return new List<string>(); }
            if (!fi.Exists) { error = "PSD 文件不存在"; return new List<string>(); }

            lock (_groupBucketsLock)
            {
                CacheEntry e;
                // The key ignores case, and an entry is reused only while file length and last
                // write time both match. The stored error is returned with it, so a failed parse
                // is not retried until the file changes.
                if (_groupBucketsCache.TryGetValue(psdPath, out e))
                {
                    if (e.Length == fi.Length && e.LastWriteUtc == fi.LastWriteTimeUtc)
                    {
                        error = e.Error;
                        // A copy is returned so callers cannot change the cached list.
                        return new List<string>(e.Buckets);
                    }
                }
            }

            PsdMeta meta;
            // Parsing runs outside the lock, so two threads that miss at once may both parse the
            // file; the later store replaces the earlier entry.
            List<PsdLayer> roots = ReadLayerTree(psdPath, out meta);
            List<string> buckets;
            if (!meta.Ok)
            {
                buckets = new List<string>();
                error = meta.Error;
            }
            else
            {
                buckets = GroupBuckets(roots);
            }

            lock (_groupBucketsLock)
            {
                // The stamp stored is the one read before parsing, so a write during parsing
                // leaves a mismatch and forces a reparse on the next call.
                _groupBucketsCache[psdPath] = new CacheEntry
                {
                    Length = fi.Length,
                    LastWriteUtc = fi.LastWriteTimeUtc,
                    Buckets = new List<string>(buckets),
                    Error = error,
                };
            }
            return buckets;
        }

        /// <summary>清空缓存。</summary>
        public static void ClearCache()
        {
            // Every later GroupBucketsOf call then reparses its file.
            lock (_groupBucketsLock) _groupBucketsCache.Clear();
        }

        /// <summary>
        /// 便捷包装:取给定 PSD 的第一个桶名(空字符串表示 PSD 没有带桶名的组)。
        /// </summary>
        public static string FirstBucketOf(string psdPath, out string error)
        {
            List<string> buckets = GroupBucketsOf(psdPath, out error);
            // An empty result also comes back on any error, so "" alone does not tell the two
            // apart; check error.
            if (buckets == null || buckets.Count == 0) return "";
            return buckets[0];
        }

        // ========== 内部 IO helpers ==========

        private const string ASSIGN = "=>";
        /// <summary>
        /// ParseGroupPlaceholder tries these prefixes in this order.
        /// </summary>
        private static readonly string[] LEGACY_PLACEHOLDERS = new[] { "pct", "PCT" };
        private static readonly Encoding LATIN1 = Encoding.GetEncoding("latin1");
        /// <summary>
        /// Big-endian UTF-16, matching the byte order of the luni block.
        /// </summary>
        private static readonly Encoding UTF16 = Encoding.BigEndianUnicode;

        private class CacheEntry
        {
            public long Length;
            public DateTime LastWriteUtc;
            public List<string> Buckets = new List<string>();
            public string Error = "";
        }
        /// <summary>
        /// Shared by all threads, and every access goes through _groupBucketsLock.
        /// </summary>
        private static readonly Dictionary<string, CacheEntry> _groupBucketsCache =
            new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _groupBucketsLock = new object();

        private static int ReadU8(Stream fs)
        {
            int v = fs.ReadByte();
            // End of stream becomes a PsdError, which ReadLayerTree turns into meta.Error.
            if (v < 0) throw new PsdError("文件读取越界");
            return v;
        }

        private static int ReadU16(Stream fs)
        {
            int hi = ReadU8(fs);
            int lo = ReadU8(fs);
            // Big-endian: bytes 0x01 0x02 give 0x0102 = 258.
            return (hi << 8) | lo;
        }

        private static int ReadI32(Stream fs)
        {
            return (int)ReadU32(fs);
        }

        private static long ReadLen(Stream fs, bool big)
        {
            // PSB lengths are 64-bit, read as a high and then a low 32-bit word.
            if (!big) return ReadU32(fs);
            long hi = ReadU32(fs);
            return (hi << 32) | ReadU32(fs);
        }

        private static long ReadU32(Stream fs)
        {
            long b0 = ReadU8(fs), b1 = ReadU8(fs), b2 = ReadU8(fs), b3 = ReadU8(fs);
            // Returned as long so values of 0x80000000 and above stay positive; ReadI32 casts back
            // to int to get the signed value.
            return (b0 << 24) | (b1 << 16) | (b2 << 8) | b3;
        }

        private static long Be32(byte[] d, int o)
        {
            return ((long)d[o] << 24) | ((long)d[o + 1] << 16) | ((long)d[o + 2] << 8) | d[o + 3];
        }

        private static void Skip(Stream fs, long n)
        {
            if (n <= 0) return;
            // Only moves the position; a seek past the end goes unnoticed here, and the next
            // ReadU8 then throws.
            fs.Position += n;
        }

        private static int Read(Stream fs, byte[] buf)
        {
            int total = 0;
            while (total < buf.Length)
            {
                int read = fs.Read(buf, total, buf.Length - total);
                // Stops at end of stream and returns the short count rather than throwing.
                if (read <= 0) break;
                total += read;
            }
            return total;
        }

        private static byte[] ReadBytes(Stream fs, long n)
        {
            if (n <= 0) return new byte[0];
            // Byte arrays are indexed by int, so larger lengths are rejected.
            if (n > int.MaxValue)
            {
                throw new PsdError("单段长度过大,疑似损坏: " + n);
            }
            var buf = new byte[n];
            int total = Read(fs, buf);
            // A short read at end of file yields a shorter array instead of an error.
            if (total < n) Array.Resize(ref buf, total);
            return buf;
        }

        private static string ReadString(Stream fs, int maxBytes, Encoding enc)
        {
            // A zero-length name yields an empty string without reading.
            if (maxBytes <= 0) return "";
            var buf = new byte[maxBytes];
            int total = Read(fs, buf);
            if (total < maxBytes) Array.Resize(ref buf, total);
            return enc.GetString(buf);
        }
    }
}
