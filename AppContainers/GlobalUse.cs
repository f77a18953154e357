namespace AppContainers
{
    /// <summary>
    /// State shared by every window and page: the one ScProperty that the bindings watch.
    /// </summary>
    public class GlobalUse
    {
        public static ScProperty s_scProp = new ScProperty();
    }
}
