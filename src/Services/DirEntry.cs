/*
 * One child of the folder the disk analyzer measured. The list shows ToString, largest first.
 */
namespace QuanoNix.Services;

public sealed class DirEntry
{
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsDirectory { get; set; }
    public long Size { get; set; }
    public double Percent { get; set; }

    public override string ToString() =>
        $"{PathUtil.FormatSize(Size),10}  {Percent,5:0.0}%  {(IsDirectory ? "[folder] " : "")}{Name}";
}
