namespace ScreenCopy
{
    /// <summary>
    /// Callback signature that passes on one string value.
    /// </summary>
    internal delegate void DataReceive(string strValue);
}
