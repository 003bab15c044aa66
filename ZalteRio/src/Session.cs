/*
 * Holds the signed-in user in a static field; while nobody is signed in, IsAdmin is false and Name
 * is empty.
 */
namespace ZalteRio
{
    public static class Session
    {
        public static User Current;

        public static bool IsAdmin { get { return Current != null && Current.IsAdmin; } }
        public static string Name { get { return Current == null ? "" : Current.Name; } }
    }
}
