/// <summary>
/// Creates a new package of the requested type on every call.
/// </summary>
public static class NetPackageManager
{
    public static T GetPackage<T>() where T : NetPackage, new() => new T();
}
