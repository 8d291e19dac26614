// Namespaces that the room's files import without using anything from them.
namespace Ares.ChatRoom { }
namespace Ares.ConnectionLib { }
namespace Ares.LinkLib { }
namespace Ares.Protocols { }
namespace cb0tProtocol { }
