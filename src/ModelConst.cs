/// <summary>
/// Shared names for the timestamp field and the identifier field of a record.
/// </summary>
public static class ModelConst
{
    public const string TimeStampName = "记录时间";

    public const string IdName = "_id";
}
