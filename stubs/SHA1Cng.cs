// Stand-in for System.Security.Cryptography.SHA1Cng, a .NET Framework class that .NET 10 does not have; it hands on to SHA1.Create().
namespace System.Security.Cryptography
{
    internal sealed class SHA1Cng
    {
        public byte[] ComputeHash(byte[] buffer)
        {
            using (var sha1 = SHA1.Create())
                return sha1.ComputeHash(buffer);
        }
    }
}
