/*
 * Parses a small binary item record and reports which parts differ between a saved copy and a
 * reloaded one. Read walks a fixed sequence of fields, some gated by flag bits, and stores each
 * field's raw bytes under a name. Compare parses both buffers and lists the named fields that
 * differ. It also finds the first differing byte offset and joins everything into one diagnostic
 * text line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Beyond.Plugin.Integration {
    internal static class PrivateTargetDiagnostic {
        private const int MaximumBytes=262144;
        /// <summary>
        /// Count is the record's item count, and only 0 or 1 is accepted; Prefab stays 0 unless the
        /// prefab flag is set.
        /// </summary>
        internal sealed class Snapshot {
            internal int Count,Prefab;
            internal readonly Dictionary<string,byte[]> Fields=new Dictionary<string,byte[]>(StringComparer.Ordinal);
        }

        internal static Snapshot Read(byte[] bytes) {
            // Rejects buffers too short for the header and count, or larger than MaximumBytes.
            if(bytes.Length<6 || bytes.Length>MaximumBytes) return null;
            try {
                using(var stream=new MemoryStream(bytes,false))
                using(var read=new BinaryReader(stream)) {
                    // A fixed leading value must match, otherwise the buffer is not read as this
                    // record.
                    if(read.ReadInt32()!=110) return null;
                    var result=new Snapshot{Count=read.ReadUInt16()};
                    // An empty record is valid only if nothing follows the count.
                    if(result.Count==0) return stream.Position==stream.Length ? result : null;
                    if(result.Count!=1) return null;

                    // Field, Capture and Skip copy the bytes between a start offset and the
                    // current position, so each entry holds raw bytes, not decoded values. Skip
                    // throws EndOfStreamException past the end, which the IOException handler
                    // turns into null.
                    void Field(string name,int length) {
                        var start=stream.Position;Skip(length);Capture(name,start);
                    }
                    void Capture(string name,long start) {
                        var value=new byte[checked((int)(stream.Position-start))];
                        Buffer.BlockCopy(bytes,(int)start,value,0,value.Length);
                        result.Fields.Add(name,value);
                    }
                    void Skip(int length) {
                        if(length<0 || length>stream.Length-stream.Position) throw new EndOfStreamException();
                        stream.Position+=length;
                    }
                    // Skips a string with a 7-bit variable length prefix; the fifth byte may carry
                    // only four low bits. Prefix bytes 0x85 0x01 give length 5+128=133.
                    void Text() {
                        uint size=0;
                        for(int shift=0;shift<=28;shift+=7) {
                            var value=read.ReadByte();
                            if(shift==28 && (value&0xf0)!=0) throw new InvalidDataException();
                            size|=(uint)(value&0x7f)<<shift;
                            if((value&0x80)==0) {Skip(checked((int)size));return;}
                        }
                        throw new InvalidDataException();
                    }
                    Field("durability",4);Field("slot",2);Field("world-level",1);
                    // The flag byte is stored itself, so a flag change shows up even when the
                    // gated fields match.
                    byte flags=read.ReadByte();
                    result.Fields.Add("item-flags",new [] {flags});
                    if((flags&4)!=0)Field("quality",2);
                    if((flags&8)!=0)Field("stack",2);
                    if((flags&16)!=0)Field("variant",4);
                    // Crafter spans eight bytes plus a string, captured as one field.
                    if((flags&32)!=0){var start=stream.Position;Skip(8);Text();Capture("crafter",start);}
                    if((flags&64)!=0){var start=stream.Position;
                        result.Prefab=read.ReadInt32();Capture("prefab",start);}
                    if((flags&128)!=0){var start=stream.Position;
                        // The pair count takes one byte, or two when the high bit is set: 0x81
                        // 0x02 gives (1<<8)|2=258.
                        int pairs=read.ReadByte();if((pairs&128)!=0)pairs=((pairs&127)<<8)|read.ReadByte();
                        // Each pair needs at least two length bytes, so a larger count cannot fit
                        // and is rejected before looping.
                        if(pairs>(stream.Length-stream.Position)/2) return null;
                        for(int index=0;index<pairs;index++){Text();Text();}
                        Capture("custom-data",start);}
                    Field("cheat-flags",1);
                    // Trailing bytes make the record invalid.
                    return stream.Position==stream.Length ? result : null;
                }
            } catch(IOException) {
                return null;
            } catch(InvalidDataException) {
                return null;
            } catch(OverflowException) {
                return null;
            }
        }

        /// <summary>
        /// Field names are listed only when both buffers parse; records differing only in stack
        /// report changed=stack. With no named change, identical bytes give none and anything else
        /// gives unclassified. firstDifference is -1 when the bytes match or loaded is null, and
        /// the shorter length when one buffer is a prefix of the other.
        /// </summary>
        internal static string Compare(byte[] original,byte[] loaded) {
            var left=Read(original);
            var right=loaded==null ? null : Read(loaded);
            var changed=new List<string>();
            if(left!=null && right!=null) {
                if(left.Count!=right.Count) changed.Add("item-count");
                foreach(var pair in left.Fields)
                    if(!right.Fields.TryGetValue(pair.Key,out var value) || !Equal(pair.Value,value)) changed.Add(pair.Key);
                foreach(var name in right.Fields.Keys)
                    if(!left.Fields.ContainsKey(name)) changed.Add(name);
            }
            int first=-1;
            if(loaded!=null) {
                int length=Math.Min(original.Length,loaded.Length);
                for(int index=0;index<length;index++) if(original[index]!=loaded[index]) {first=index;break;}
                if(first<0 && original.Length!=loaded.Length) first=length;
            }
            return "savedBytes="+Number(original.Length)+"; loadedBytes="+(loaded==null?"unavailable":Number(loaded.Length))
                +"; savedCount="+(left==null?"unknown":Number(left.Count))+"; savedPrefab="+(left==null?"unknown":Number(left.Prefab))+"; changed="
                +(changed.Count>0?string.Join(",",changed):first<0&&loaded!=null?"none":"unclassified")+"; firstDifference="+Number(first);
        }

        private static string Number(int value)=>value.ToString(CultureInfo.InvariantCulture);
        private static bool Equal(byte[] left,byte[] right){
            if(left.Length!=right.Length)return false;
            for(int index=0;index<left.Length;index++)if(left[index]!=right[index])return false;
            return true;
        }
    }
}
