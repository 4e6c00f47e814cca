/*
 * Holds one folder's name, its source path, a relative restore location, a file count, a byte
 * total and a flag marking it as additional.
 */
namespace ZenlaNex;

public sealed class FolderInventory
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string RestoreRelativePath { get; set; } = "";
    public long Files { get; set; }
    public long Bytes { get; set; }
    public bool Additional { get; set; }
}
