namespace Elvavex.Contents.Events;

/// <summary>
/// Handler called for the content of one schema, in ascending Order.
/// </summary>
public interface IContentEvent
{
    string SchemaName { get; }
    int Order { get; }
    void OnEvent(object sender, ContentEventArgs e);
}
