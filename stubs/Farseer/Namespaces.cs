// Part of the stand-in for Farseer Physics 2.x: namespaces that 002_Framework/src/Phys/CAnchor.cs
// imports but takes nothing from. Each needs a type to exist for the importing assembly.
namespace FarseerGames.FarseerPhysics.Dynamics.Springs
{
    internal static class NoSprings { }
}

namespace FarseerGames.DetailedDebugView
{
    internal static class NoDebugView { }
}
