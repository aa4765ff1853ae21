// Stand-in for the maker's libraries: namespaces that src/ names in its usings but none of whose members it calls.
namespace MediaHelper.BackUp { internal static class NamespaceMarker { } }
namespace MediaHelper.Apps { internal static class NamespaceMarker { } }
namespace VelraLixClass.Common { internal static class NamespaceMarker { } }
namespace VelraLixClass.Parsers.Information.Backup { internal static class NamespaceMarker { } }
namespace VelraLixClass.IPodIO.Query { internal static class NamespaceMarker { } }
namespace VelraLixClass.NPlistUtil { internal static class NamespaceMarker { } }
namespace VelraLixClass.Parsers.iTunesCDB.Sync { internal static class NamespaceMarker { } }
namespace VelraLixClass.Parsers.Media { internal static class NamespaceMarker { } }
namespace VelraLixTools.ProJectDecode { internal static class NamespaceMarker { } }
namespace VelraLixClass.Utils { internal static class NamespaceMarker { } }
namespace VelraLix.Transfer.MediaTransfer { internal static class NamespaceMarker { } }
namespace VelraLixClass.Transfer.FileBackUp { internal static class NamespaceMarker { } }
namespace VelraLixClass.Parsers.iTunesCDB { internal static class NamespaceMarker { } }
