using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using static SettingsManager;

namespace Velreno.LWRPRendering
{
}
