namespace MeshCentralRouter {
class MeshCentralServer {}
class MeshClass {}
class NodeClass {}
class MeshMapper {}
class FileViewer : System.Windows.Forms.Form {}
class PortMappingWindow : System.Windows.Controls.UserControl {}
class NativeRemoteWindow : System.Windows.Window {}
class AlmetiaUiAssets {}
class StartProcessArguments {}
class VersionParts {}
class RemoteTokenRecord {}
class ServerConnection {}
class RemoteAccessDeviceId {}
class NativeSessionConsent {}
}
namespace MeshCentralRouter.Properties { class PlaceholderX {} }
