// The project's own namespaces that files import but take nothing from; a namespace exists only
// with a type in it.
namespace PrisaVel.Contracts.Camera { static class CameraContracts { } }
namespace PrisaVel.Contracts.Animation { static class AnimationContracts { } }
namespace PrisaVel.Ndi.Core.Commands { static class NdiCommands { } }
namespace VelreNo.Localization { static class VelrenoLocalization { } }
