// Stand-in for the maker's libraries: namespaces that src/ names in its usings before any of their members
// are called. Their types arrive with the issues that call them.
namespace MediaHelper.BackUp { internal static class NamespaceMarker { } }
namespace MediaHelper.Apps { internal static class NamespaceMarker { } }
namespace VelraLixClass.Transfer.MediaTrans { internal static class NamespaceMarker { } }
