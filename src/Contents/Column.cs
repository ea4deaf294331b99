/*
 * Defines the value kinds a column can hold and the Column of a schema's table: its name, kind,
 * nullability, length, order and system flag. The static fields are the predefined system columns,
 * each built by the private system helper, which sets IsSystemField on all of them.
 */
namespace Elvavex.Contents;

public enum DataType
{
    String,
    Int,
    Long,
    Decimal,
    Bool,
    DateTime
}

/// <summary>
/// A column of a schema's table.
/// </summary>
public class Column
{
    public string Name { get; set; }
    public DataType DataType { get; set; }
    public bool AllowNull { get; set; }
    public int Length { get; set; }
    public int Order { get; set; }
    public bool IsSystemField { get; set; }

    /// <summary>
    /// A shallow MemberwiseClone is a full copy here, since every property is a value type or an
    /// immutable string.
    /// </summary>
    public Column DeepClone() => (Column)MemberwiseClone();

    /// <summary>
    /// AllowNull is true for every name but UUID; Length stays 0 when omitted, as for the date,
    /// bool and Sequence columns.
    /// </summary>
    static Column system(string name, DataType dataType, int length = 0)
        => new Column { Name = name, DataType = dataType, Length = length, AllowNull = name != nameof(UUID), IsSystemField = true };

    /// <summary>
    /// These are shared static instances, so a change to one is seen everywhere; DeepClone gives a
    /// separate copy to modify.
    /// </summary>
    public static readonly Column UUID = system(nameof(UUID), DataType.String, 36);
    public static readonly Column Repository = system(nameof(Repository), DataType.String, 256);
    public static readonly Column SchemaName = system(nameof(SchemaName), DataType.String, 256);
    public static readonly Column FolderName = system(nameof(FolderName), DataType.String, 256);
    public static readonly Column UserId = system(nameof(UserId), DataType.String, 36);
    public static readonly Column UtcCreationDate = system(nameof(UtcCreationDate), DataType.DateTime);
    public static readonly Column UtcLastModificationDate = system(nameof(UtcLastModificationDate), DataType.DateTime);
    public static readonly Column Published = system(nameof(Published), DataType.Bool);
    public static readonly Column UserKey = system(nameof(UserKey), DataType.String, 256);
    public static readonly Column Sequence = system(nameof(Sequence), DataType.Int);
    public static readonly Column ParentFolder = system(nameof(ParentFolder), DataType.String, 256);
    public static readonly Column ParentUUID = system(nameof(ParentUUID), DataType.String, 36);
    public static readonly Column OriginalFolder = system(nameof(OriginalFolder), DataType.String, 256);
    public static readonly Column OriginalRepository = system(nameof(OriginalRepository), DataType.String, 256);
    public static readonly Column IsLocalized = system(nameof(IsLocalized), DataType.Bool);
}
