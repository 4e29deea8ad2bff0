// Stand-in for the maker's Velvetra.Dordelin.Commons.Bootstrapper: the libraries' start-up, with nothing to set up here.
namespace Velvetra.Dordelin.Commons
{
    public static class Bootstrapper
    {
        public static void Initialize()
        {
        }
    }
}
