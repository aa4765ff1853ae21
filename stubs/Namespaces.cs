// Stand-in for the maker's libraries: namespaces that src/ names in its usings but none of whose members it calls.
namespace MediaHelper.BackUp { internal static class NamespaceMarker { } }
namespace MediaHelper.Apps { internal static class NamespaceMarker { } }
