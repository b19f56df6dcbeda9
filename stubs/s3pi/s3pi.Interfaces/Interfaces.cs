// Stand-in for s3pi's s3pi.Interfaces: only the members that SimCityLanguagePatch calls.
using System;
using System.Collections.Generic;

namespace s3pi.Interfaces
{
    public interface IResourceIndexEntry
    {
        uint ResourceType { get; }
        ulong Instance { get; }
    }

    public interface IResource
    {
        byte[] AsBytes { get; }
    }

    public interface IPackage
    {
        List<IResourceIndexEntry> FindAll(Predicate<IResourceIndexEntry> Match);
        IResourceIndexEntry Find(Predicate<IResourceIndexEntry> Match);
        IResource GetResource(IResourceIndexEntry rie);
        void ReplaceResource(IResourceIndexEntry rc, IResource res);
        void SavePackage();
    }
}
