// The namespace MeshCentralRouter.Properties, which NativeGuestWindow.cs imports; nothing in it is used, so it is declared empty.
namespace MeshCentralRouter.Properties
{
}
