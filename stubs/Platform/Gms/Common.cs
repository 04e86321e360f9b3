// Stand-in for Google Play services' Android.Gms.Common (not served here). The app imports the
// namespace and calls nothing in it.
namespace Android.Gms.Common
{
    public sealed class ConnectionResult
    {
        public const int Success = 0;
    }
}
