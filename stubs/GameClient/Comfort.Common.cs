// Stand-in for Comfort.Common's Singleton<T> (Comfort.dll): the one instance of a game service, such as the raid's
// GameWorld, which the game creates when a raid starts and releases when it ends.
namespace Comfort.Common
{
    public static class Singleton<T> where T : class
    {
        public static T Instance { get; private set; }

        public static bool Instantiated => Instance != null;

        public static void Create(T instance) => Instance = instance;

        public static void Release(T instance) => Instance = null;
    }
}
