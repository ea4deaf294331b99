using System.Linq.Expressions;

namespace Elvavex.Contents;

/// <summary>
/// A file to store with a content: its data (Stream, or GetStream when Stream is null), its name,
/// and the content's string property that gets the file's url.
/// </summary>
public class ContentFile
{
    public Stream Stream { get; set; }
    public Func<Task<Stream>> GetStream { get; set; }
    public string FileName { get; set; }
    public LambdaExpression Property { get; set; }
}
