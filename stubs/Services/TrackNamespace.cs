// Stand-in for the maker's library: the namespace VelraLixClass.Track, which src/ContactsService.cs names in a
// using and nothing more. It is compiled into the program (src/MacIosService.csproj), not into Stubs.dll, where
// a namespace of that name would hide the Track class from the stand-ins that live in VelraLixClass namespaces.
namespace VelraLixClass.Track { internal static class NamespaceMarker { } }
