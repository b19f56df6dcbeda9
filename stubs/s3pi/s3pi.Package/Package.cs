// Stand-in for s3pi's s3pi.Package: opens a DBPF .package file, replaces resources (stored uncompressed)
// and saves it back to its own file. It does not decompress: a resource is handed on as it is stored.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using s3pi.Interfaces;

namespace s3pi.Package
{
    public class Package : IPackage
    {
        class Entry : IResourceIndexEntry
        {
            public uint[] Key = new uint[4]; // type, group, instance high, instance low
            public uint MemSize;
            public ushort Compressed, Committed;
            public byte[] Data;
            public uint ResourceType { get { return Key[0]; } }
            public ulong Instance { get { return (ulong)Key[2] << 32 | Key[3]; } }
        }

        class Resource : IResource
        {
            public byte[] AsBytes { get; set; }
        }

        string path;
        bool readwrite;
        byte[] header;
        uint indexType;
        uint[] constant = new uint[4];
        List<Entry> index = new List<Entry>();

        // The index type's bits 0 to 3: type, group, instance high, instance low are written once for all entries.
        bool IsConstant(int field)
        {
            return (indexType & (1 << field)) != 0;
        }

        public static IPackage OpenPackage(int APIversion, string PackagePath)
        {
            return OpenPackage(APIversion, PackagePath, false);
        }

        public static IPackage OpenPackage(int APIversion, string PackagePath, bool ReadWrite)
        {
            byte[] file = File.ReadAllBytes(PackagePath);
            Package p = new Package { path = PackagePath, readwrite = ReadWrite, header = new byte[96] };
            Array.Copy(file, p.header, 96);
            if (Encoding.ASCII.GetString(p.header, 0, 4) != "DBPF")
                throw new InvalidDataException("Not a DBPF package: " + PackagePath);

            BinaryReader r = new BinaryReader(new MemoryStream(file));
            r.BaseStream.Position = BitConverter.ToUInt32(p.header, 64);
            p.indexType = r.ReadUInt32();
            for (int i = 0; i < 4; i++)
                if (p.IsConstant(i)) p.constant[i] = r.ReadUInt32();

            for (int n = BitConverter.ToInt32(p.header, 36); n > 0; n--)
            {
                Entry e = new Entry();
                for (int i = 0; i < 4; i++)
                    e.Key[i] = p.IsConstant(i) ? p.constant[i] : r.ReadUInt32();
                uint position = r.ReadUInt32();
                e.Data = new byte[r.ReadUInt32() & 0x7FFFFFFF];
                e.MemSize = r.ReadUInt32();
                e.Compressed = r.ReadUInt16();
                e.Committed = r.ReadUInt16();
                Array.Copy(file, position, e.Data, 0, e.Data.Length);
                p.index.Add(e);
            }
            return p;
        }

        public List<IResourceIndexEntry> FindAll(Predicate<IResourceIndexEntry> Match)
        {
            return index.FindAll(e => Match(e)).ConvertAll(e => (IResourceIndexEntry)e);
        }

        public IResourceIndexEntry Find(Predicate<IResourceIndexEntry> Match)
        {
            return index.Find(e => Match(e));
        }

        public IResource GetResource(IResourceIndexEntry rie)
        {
            return new Resource { AsBytes = ((Entry)rie).Data };
        }

        public void ReplaceResource(IResourceIndexEntry rc, IResource res)
        {
            Entry e = (Entry)rc;
            e.Data = res.AsBytes;
            e.MemSize = (uint)e.Data.Length;
            e.Compressed = 0;
        }

        public void SavePackage()
        {
            if (!readwrite)
                throw new InvalidOperationException("Package not opened read-write: " + path);

            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(header);
            List<uint> positions = new List<uint>();
            foreach (Entry e in index)
            {
                positions.Add((uint)ms.Position);
                w.Write(e.Data);
            }

            uint indexPosition = (uint)ms.Position;
            w.Write(indexType);
            for (int i = 0; i < 4; i++)
                if (IsConstant(i)) w.Write(constant[i]);
            for (int n = 0; n < index.Count; n++)
            {
                Entry e = index[n];
                for (int i = 0; i < 4; i++)
                    if (!IsConstant(i)) w.Write(e.Key[i]);
                w.Write(positions[n]);
                w.Write((uint)e.Data.Length | 0x80000000);
                w.Write(e.MemSize);
                w.Write(e.Compressed);
                w.Write(e.Committed);
            }

            uint indexSize = (uint)ms.Position - indexPosition;
            ms.Position = 36; w.Write(index.Count);
            ms.Position = 44; w.Write(indexSize);
            ms.Position = 64; w.Write(indexPosition);
            File.WriteAllBytes(path, ms.ToArray());
        }
    }
}
