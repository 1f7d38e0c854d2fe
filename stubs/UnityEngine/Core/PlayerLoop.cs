// Stand-in for UnityEngine.LowLevel.PlayerLoop and the UnityEngine.PlayerLoop system types.
// The player walks the current loop every frame; engine systems are known by type, script-added
// systems run their updateDelegate.
using System;

namespace UnityEngine.LowLevel
{
    public partial struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public override string ToString() { return type != null ? type.Name : "null"; }
    }

    public static partial class PlayerLoop
    {
        static PlayerLoopSystem? sCurrent;

        static PlayerLoopSystem Stage(Type theType, params Type[] theSystems)
        {
            return new PlayerLoopSystem
            {
                type = theType,
                subSystemList = Array.ConvertAll(theSystems, t => new PlayerLoopSystem { type = t })
            };
        }

        public static PlayerLoopSystem GetDefaultPlayerLoop()
        {
            // The default loop holds only these stages and the six engine systems the player
            // knows. Unity's default loop has many more subsystems, so code that searches this one
            // for another system type will not find it.
            return new PlayerLoopSystem
            {
                subSystemList = new[]
                {
                    Stage(typeof(UnityEngine.PlayerLoop.Initialization)),
                    Stage(typeof(UnityEngine.PlayerLoop.EarlyUpdate), typeof(UnityEngine.PlayerLoop.EarlyUpdate.UpdateInputManager),
                        typeof(UnityEngine.PlayerLoop.EarlyUpdate.ScriptRunDelayedStartupFrame)),
                    Stage(typeof(UnityEngine.PlayerLoop.FixedUpdate)),
                    Stage(typeof(UnityEngine.PlayerLoop.PreUpdate)),
                    Stage(typeof(UnityEngine.PlayerLoop.Update), typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate),
                        typeof(UnityEngine.PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate)),
                    Stage(typeof(UnityEngine.PlayerLoop.PreLateUpdate), typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate)),
                    Stage(typeof(UnityEngine.PlayerLoop.PostLateUpdate), typeof(UnityEngine.PlayerLoop.PostLateUpdate.FinishFrameRendering))
                }
            };
        }

        public static PlayerLoopSystem GetCurrentPlayerLoop() { return sCurrent ?? GetDefaultPlayerLoop(); }
        public static void SetPlayerLoop(PlayerLoopSystem loop) { sCurrent = loop; }
        internal static void Reset() { sCurrent = null; }
    }
}

namespace UnityEngine.PlayerLoop
{
    public partial struct Initialization { }
    public partial struct EarlyUpdate
    {
        public partial struct UpdateInputManager { }
        public partial struct ScriptRunDelayedStartupFrame { }
    }
    public partial struct FixedUpdate { }
    public partial struct PreUpdate { }
    public partial struct Update
    {
        public partial struct ScriptRunBehaviourUpdate { }
        public partial struct ScriptRunDelayedDynamicFrameRate { }
    }
    public partial struct PreLateUpdate
    {
        public partial struct ScriptRunBehaviourLateUpdate { }
    }
    public partial struct PostLateUpdate
    {
        public partial struct FinishFrameRendering { }
    }
}
