// Stand-in for s3pi's s3pi.WrapperDealer: hands out an entry's resource as its plain bytes.
using s3pi.Interfaces;

namespace s3pi.WrapperDealer
{
    public static class WrapperDealer
    {
        public static IResource GetResource(int APIversion, IPackage pkg, IResourceIndexEntry rie)
        {
            return pkg.GetResource(rie);
        }
    }
}
