// Stand-in for the Unity player: the entry point; the helper fills in the commands.
namespace UnityPlayer
{
    public static class Program
    {
        public static int Main(string[] args) { return 0; }
    }
}
