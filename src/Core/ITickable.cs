/// <summary>A scene object that TTLifecycle.TickAll updates once a frame.</summary>
public interface ITickable
{
    void UpdateMethod();
}
