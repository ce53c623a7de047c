namespace PRIVITOR
{
    /// <summary>
    /// Format of a request body or of a response.
    /// </summary>
    public enum SerializedType
    {
        JSON,
        XML,
        RAW,
        Xml = XML
    }
}
