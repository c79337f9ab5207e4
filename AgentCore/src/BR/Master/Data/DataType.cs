namespace BR.Master.Data
{
    /// <summary>
    /// The kind of a Master data value, which is always held as text.
    /// </summary>
    public enum DataType
    {
        String,
        Number,
        Boolean,
        Date,
        Credential
    }
}
