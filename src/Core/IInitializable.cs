/// <summary>A scene object that TTLifecycle sets up once, after every Awake and before its Start.</summary>
public interface IInitializable
{
    void Initialize();
}
