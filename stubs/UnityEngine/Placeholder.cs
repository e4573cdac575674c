// Stand-in for Unity: filled in by the engine stand-in files.
namespace UnityEngine { }
